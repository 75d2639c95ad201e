/*
 * Asks how a take is recorded: the backing (instrumental, original or the voice alone), the output
 * folder and whether the microphone effects are rendered into the take. A backing whose track is
 * missing is disabled, and a preferred one that is missing falls back to one that exists. An
 * empty folder starts at a MiKara folder in the user's music folder.
 */
using System.Windows;
using MiKara.Models;
using Microsoft.Win32;

namespace MiKara;

public partial class RecordingOptionsWindow : Window
{
    public RecordingBackingMode SelectedBackingMode { get; private set; }
    public string SelectedOutputDirectory { get; private set; } = string.Empty;
    public bool IncludeEffects { get; private set; }

    public RecordingOptionsWindow(bool hasInstrumental, bool hasOriginal, MicrophoneSettings microphone, string outputDirectory, RecordingBackingMode preferredBackingMode, bool includeEffects)
    {
        InitializeComponent();
        InstrumentalRadio.IsEnabled = hasInstrumental;
        OriginalRadio.IsEnabled = hasOriginal;

        var backing = preferredBackingMode switch
        {
            RecordingBackingMode.Instrumental when hasInstrumental => RecordingBackingMode.Instrumental,
            RecordingBackingMode.Original when hasOriginal => RecordingBackingMode.Original,
            RecordingBackingMode.VoiceOnly => RecordingBackingMode.VoiceOnly,
            _ => hasInstrumental ? RecordingBackingMode.Instrumental : hasOriginal ? RecordingBackingMode.Original : RecordingBackingMode.VoiceOnly
        };
        InstrumentalRadio.IsChecked = backing == RecordingBackingMode.Instrumental;
        OriginalRadio.IsChecked = backing == RecordingBackingMode.Original;
        VoiceOnlyRadio.IsChecked = backing == RecordingBackingMode.VoiceOnly;

        OutputDirectoryBox.Text = string.IsNullOrWhiteSpace(outputDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "MiKara")
            : outputDirectory;

        IncludeEffectsCheck.IsChecked = includeEffects;
        var active = new List<string>();
        if (microphone.ReverbEnabled)
            active.Add(LocalizationService.Get("RecordingOptions.Reverb"));
        if (microphone.ChorusEnabled)
            active.Add("Chorus");
        if (microphone.EchoEnabled)
            active.Add("Echo");
        ActiveEffectsText.Text = active.Count > 0
            ? LocalizationService.Format("RecordingOptions.ActiveEffects", string.Join(", ", active))
            : LocalizationService.Get("RecordingOptions.NoEffects");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (Directory.Exists(OutputDirectoryBox.Text))
            dialog.InitialDirectory = OutputDirectoryBox.Text;
        if (dialog.ShowDialog(this) == true)
            OutputDirectoryBox.Text = dialog.FolderName;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(OutputDirectoryBox.Text))
            return;
        SelectedBackingMode = InstrumentalRadio.IsChecked == true ? RecordingBackingMode.Instrumental
            : OriginalRadio.IsChecked == true ? RecordingBackingMode.Original
            : RecordingBackingMode.VoiceOnly;
        SelectedOutputDirectory = OutputDirectoryBox.Text.Trim();
        IncludeEffects = IncludeEffectsCheck.IsChecked == true;
        DialogResult = true;
    }
}
