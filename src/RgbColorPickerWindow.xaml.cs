/*
 * Modal RGB picker for the lyric colours: three sliders from 0 to 255 with their values and a
 * swatch of the mixed colour. Accepting returns the opaque colour through SelectedColor.
 */
using System.Windows;
using System.Windows.Media;

namespace MiKara;

public partial class RgbColorPickerWindow : Window
{
    public Color SelectedColor { get; private set; }

    public RgbColorPickerWindow(Color initial, string title)
    {
        InitializeComponent();
        Title = title;
        SelectedColor = Color.FromRgb(initial.R, initial.G, initial.B);
        RedSlider.Value = initial.R;
        GreenSlider.Value = initial.G;
        BlueSlider.Value = initial.B;
        UpdatePreview();
    }

    private void Channel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Raised while InitializeComponent sets up the sliders, before all of them exist.
        if (BlueValueText is not null)
            UpdatePreview();
    }

    private void UpdatePreview()
    {
        SelectedColor = Color.FromRgb((byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
        RedValueText.Text = $"{SelectedColor.R}";
        GreenValueText.Text = $"{SelectedColor.G}";
        BlueValueText.Text = $"{SelectedColor.B}";
        Swatch.Background = new SolidColorBrush(SelectedColor);
    }

    private void Accept_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
