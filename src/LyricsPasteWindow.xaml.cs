/*
 * Lets the user paste their own lyrics after a separation. The box starts with the project's
 * reference text; accepting returns the box's text through LyricsText.
 */
using System.Windows;

namespace MiKara;

public partial class LyricsPasteWindow : Window
{
    public string LyricsText { get; private set; } = string.Empty;

    public LyricsPasteWindow(string initialText)
    {
        InitializeComponent();
        LyricsBox.Text = initialText ?? string.Empty;
        LyricsBox.Focus();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        LyricsText = LyricsBox.Text;
        DialogResult = true;
    }
}
