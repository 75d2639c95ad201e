/*
 * Asks how the lyrics should be obtained and exposes the answer through SelectedMode after
 * ShowDialog returns. Both acquisition buttons set DialogResult to true, which closes the dialog.
 */
using System.Windows;

namespace MiKara;

public partial class LyricsSourceChoiceWindow : Window
{
    public MiKara.Models.LyricsAcquisitionMode SelectedMode { get; private set; }

    public LyricsSourceChoiceWindow()
    {
        InitializeComponent();
    }

    private void SuppliedText_Click(object sender, RoutedEventArgs e)
    {
        SelectedMode = MiKara.Models.LyricsAcquisitionMode.SuppliedText;
        DialogResult = true;
    }

    private void Automatic_Click(object sender, RoutedEventArgs e)
    {
        SelectedMode = MiKara.Models.LyricsAcquisitionMode.AutomaticRecognition;
        DialogResult = true;
    }

    /// <summary>
    /// The Cancel button also runs this handler when Escape is pressed. Closing the window from the
    /// title bar skips it and leaves SelectedMode at its default.
    /// </summary>
    private void Later_Click(object sender, RoutedEventArgs e)
    {
        SelectedMode = MiKara.Models.LyricsAcquisitionMode.None;
        DialogResult = false;
    }
}
