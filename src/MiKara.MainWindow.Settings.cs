/*
 * Keeps the lyric display settings of the current project in step with the text-settings popup and
 * the language buttons. LoadDisplaySettingsToControls copies project values into the controls
 * under _applyingDisplaySettings, so the change handlers do not write back.
 * ApplyDisplaySettingsFromControls copies them the other way, clamps each to its slider's range,
 * and pushes the project to the lyrics renderer. Per-voice text colours (male, female and mixed,
 * each pending, active and sung) are stored as #AARRGGBB strings. Missing ones are derived from
 * the older single voice colour and brightness values. Switching language rebuilds the localized
 * combo entries and refreshes every text the code sets itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiKara.Models;
using MiKara.Services.Settings;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace MiKara;

public partial class MainWindow
{
    /// <summary>
    /// Returns a new array on each call so the labels follow the current language; the array order
    /// is the combo order.
    /// </summary>
    private BackgroundItem[] BuildBackgroundItems() => new[]
    {
        new BackgroundItem(KaraokeBackgroundMode.Solid, LocalizationService.Get("Background.Solid")),
        new BackgroundItem(KaraokeBackgroundMode.ColorFlow, LocalizationService.Get("Background.ColorFlow")),
        new BackgroundItem(KaraokeBackgroundMode.Plasma, LocalizationService.Get("Background.Plasma")),
        new BackgroundItem(KaraokeBackgroundMode.Spectrum, LocalizationService.Get("Background.Spectrum")),
        new BackgroundItem(KaraokeBackgroundMode.Aurora, LocalizationService.Get("Background.Aurora")),
        new BackgroundItem(KaraokeBackgroundMode.Starfield, LocalizationService.Get("Background.Starfield")),
        new BackgroundItem(KaraokeBackgroundMode.NeonTunnel, LocalizationService.Get("Background.NeonTunnel")),
        new BackgroundItem(KaraokeBackgroundMode.SoftWaves, LocalizationService.Get("Background.SoftWaves")),
        new BackgroundItem(KaraokeBackgroundMode.Nebula, LocalizationService.Get("Background.Nebula")),
        new BackgroundItem(KaraokeBackgroundMode.Bokeh, LocalizationService.Get("Background.Bokeh")),
        new BackgroundItem(KaraokeBackgroundMode.EqualizerBars, LocalizationService.Get("Background.EqualizerBars")),
        new BackgroundItem(KaraokeBackgroundMode.BeatGrid, LocalizationService.Get("Background.BeatGrid")),
        new BackgroundItem(KaraokeBackgroundMode.PulseRings, LocalizationService.Get("Background.PulseRings")),
        new BackgroundItem(KaraokeBackgroundMode.WaveTunnel, LocalizationService.Get("Background.WaveTunnel")),
        new BackgroundItem(KaraokeBackgroundMode.DiscoDots, LocalizationService.Get("Background.DiscoDots")),
        new BackgroundItem(KaraokeBackgroundMode.SparkShower, LocalizationService.Get("Background.SparkShower")),
        new BackgroundItem(KaraokeBackgroundMode.PolygonMesh, LocalizationService.Get("Background.PolygonMesh")),
        new BackgroundItem(KaraokeBackgroundMode.MoonlightMist, LocalizationService.Get("Background.MoonlightMist")),
        new BackgroundItem(KaraokeBackgroundMode.VerticalLightBeams, LocalizationService.Get("Background.VerticalLightBeams")),
        new BackgroundItem(KaraokeBackgroundMode.ColorPulse, LocalizationService.Get("Background.ColorPulse")),
        new BackgroundItem(KaraokeBackgroundMode.LaserSweep, LocalizationService.Get("Background.LaserSweep")),
        new BackgroundItem(KaraokeBackgroundMode.SpectrumRibbon, LocalizationService.Get("Background.SpectrumRibbon")),
        new BackgroundItem(KaraokeBackgroundMode.FireGlow, LocalizationService.Get("Background.FireGlow")),
        new BackgroundItem(KaraokeBackgroundMode.IceCrystal, LocalizationService.Get("Background.IceCrystal")),
        new BackgroundItem(KaraokeBackgroundMode.ElectricStorm, LocalizationService.Get("Background.ElectricStorm")),
        new BackgroundItem(KaraokeBackgroundMode.AuroraFlow2, LocalizationService.Get("Background.AuroraFlow2")),
        new BackgroundItem(KaraokeBackgroundMode.GalaxyDrift, LocalizationService.Get("Background.GalaxyDrift"))
    };

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var about = new AboutWindow { Owner = this };
        about.ShowDialog();
    }

    private void GermanLanguageButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchLanguage("de");
    }

    private void EnglishLanguageButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchLanguage("en");
    }

    /// <summary>
    /// Does nothing when the language is already active; otherwise it updates the preferences,
    /// refreshes the UI and saves straight away.
    /// </summary>
    private void SwitchLanguage(string languageCode)
    {
        if (string.Equals(LocalizationService.CurrentLanguage, languageCode, StringComparison.OrdinalIgnoreCase))
            return;

        LocalizationService.SetLanguage(languageCode);
        _preferences.LanguageCode = LocalizationService.CurrentLanguage;

        RefreshLocalizedDynamicUi();
        UpdateLanguageButtons();
        PersistApplicationSettings();

        AppendLog(LocalizationService.IsEnglish
            ? "Language switched to English."
            : "Sprache auf Deutsch umgestellt.");
    }

    /// <summary>
    /// Rebuilding ItemsSource clears the selection. The project's background mode is therefore
    /// reselected under the guard, falling back to the first entry, so the change handler does not
    /// write a mode back.
    /// </summary>
    private void RefreshLocalizedDynamicUi()
    {
        if (!IsLoaded)
            return;

        _applyingDisplaySettings = true;
        try
        {
            BackgroundModeCombo.ItemsSource = BuildBackgroundItems();
            if (BackgroundModeCombo.ItemsSource is IEnumerable<BackgroundItem> backgroundItems)
            {
                BackgroundModeCombo.SelectedItem = backgroundItems.FirstOrDefault(x => x.Mode == _project.Display.BackgroundMode)
                    ?? backgroundItems.FirstOrDefault();
            }
        }
        finally
        {
            _applyingDisplaySettings = false;
        }

        // Texts set from code are not covered by the XAML and are rebuilt here in the new
        // language.
        ProjectTitleText.Text = GetDisplayProjectTitle();
        ProjectInfoText.Text = _project.Lines.Count > 0
            ? LocalizationService.Format("Main.ProjectInfo", _project.Lines.Count, _project.Lines.Sum(l => l.Words.Count))
            : _project.HasOriginal ? Path.GetFileName(_project.OriginalAudioPath) : LocalizationService.Get("Main.NoFileLoaded");
        TakeInfoText.Text = LocalizationService.Format(_project.VocalTakes.Count == 1 ? "Main.TakeCountOne" : "Main.TakeCountMany", _project.VocalTakes.Count);
        AudioSourceButton.Content = _instrumentalActive ? LocalizationService.Get("Main.Instrumental") : LocalizationService.Get("Common.Original");
        MicStartButton.Content = _microphone.IsRunning ? LocalizationService.Get("Main.MicStop") : LocalizationService.Get("Main.MicStart");
        StemButton.Content = _stemCts is not null ? LocalizationService.Get("Main.SeparationCancel") : LocalizationService.Get("Main.CreateKaraoke");
        if (_renderingTake)
            RecordButton.Content = LocalizationService.Get("Main.RecordSaving");
        else if (_microphone.IsRecording)
            RecordButton.Content = LocalizationService.Get("Main.RecordStop");
        else
            RecordButton.Content = LocalizationService.Get("Main.Record");
        _timelineGpu.SetProject(_project);
    }

    /// <summary>
    /// The active language button is fully opaque with the AccentYellow border; the other is dimmed
    /// to 0.62 with NeonBorder.
    /// </summary>
    private void UpdateLanguageButtons()
    {
        if (GermanLanguageButton is null || EnglishLanguageButton is null)
            return;

        var isEnglish = LocalizationService.IsEnglish;
        var yellow = (System.Windows.Media.Brush)FindResource("AccentYellow");
        var border = (System.Windows.Media.Brush)FindResource("NeonBorder");
        GermanLanguageButton.Opacity = isEnglish ? 0.62 : 1.0;
        EnglishLanguageButton.Opacity = isEnglish ? 1.0 : 0.62;
        GermanLanguageButton.BorderBrush = isEnglish ? border : yellow;
        EnglishLanguageButton.BorderBrush = isEnglish ? yellow : border;
    }

    /// <summary>
    /// Fills the font list, sorted by name, and the background list once under the guard, then
    /// selects the project's values.
    /// </summary>
    private void InitializeTextDisplayControls()
    {
        _applyingDisplaySettings = true;
        try
        {
            FontFamilyCombo.ItemsSource = Fonts.SystemFontFamilies.OrderBy(f => f.Source).ToList();
            BackgroundModeCombo.ItemsSource = BuildBackgroundItems();
        }
        finally { _applyingDisplaySettings = false; }
        LoadDisplaySettingsToControls();
    }

    /// <summary>
    /// Every value is clamped to its slider's XAML range before it is shown, so a stored
    /// out-of-range value cannot push a slider past its limits, and the label shows the clamped
    /// value. An unknown font falls back to Segoe UI, and to no selection if that is missing too.
    /// </summary>
    private void LoadDisplaySettingsToControls()
    {
        if (FontFamilyCombo is null)
            return;

        _applyingDisplaySettings = true;
        try
        {
            var fonts = FontFamilyCombo.ItemsSource?.Cast<FontFamily>().ToList() ?? new List<FontFamily>();
            FontFamilyCombo.SelectedItem = fonts.FirstOrDefault(f => string.Equals(f.Source, _project.Display.FontFamily, StringComparison.OrdinalIgnoreCase))
                ?? fonts.FirstOrDefault(f => string.Equals(f.Source, "Segoe UI", StringComparison.OrdinalIgnoreCase));

            TextSizeSlider.Value = Math.Clamp(_project.Display.TextSize, 22.0, 72.0);
            TextSizeValueText.Text = $"{TextSizeSlider.Value:0}";
            FocusZoomSlider.Value = Math.Clamp(_project.Display.FocusZoom, 0.0, 0.45);
            FocusZoomValueText.Text = $"{FocusZoomSlider.Value * 100:0} %";
            VisibleLinesSlider.Value = Math.Clamp(_project.Display.VisibleLineCount, 1, 7);
            VisibleLinesValueText.Text = $"{VisibleLinesSlider.Value:0}";
            ScrollDurationSlider.Value = Math.Clamp(_project.Display.ScrollDurationMs, 120.0, 800.0);
            ScrollDurationValueText.Text = $"{ScrollDurationSlider.Value:0} ms";

            // Missing per-voice colours are filled in first, so each swatch shows the stored
            // value; the RGB literals apply only when a stored string cannot be parsed.
            EnsureVoiceTextColors();
            MalePendingColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.MalePendingTextColor, System.Windows.Media.Color.FromRgb(79, 231, 255)));
            MaleActiveColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.MaleActiveTextColor, System.Windows.Media.Color.FromRgb(142, 243, 255)));
            MaleSungColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.MaleSungTextColor, System.Windows.Media.Color.FromRgb(45, 137, 154)));
            FemalePendingColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.FemalePendingTextColor, System.Windows.Media.Color.FromRgb(255, 79, 163)));
            FemaleActiveColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.FemaleActiveTextColor, System.Windows.Media.Color.FromRgb(255, 141, 193)));
            FemaleSungColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.FemaleSungTextColor, System.Windows.Media.Color.FromRgb(165, 46, 105)));
            MixedPendingColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.MixedPendingTextColor, System.Windows.Media.Color.FromRgb(181, 111, 255)));
            MixedActiveColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.MixedActiveTextColor, System.Windows.Media.Color.FromRgb(211, 162, 255)));
            MixedSungColorButton.Background = new System.Windows.Media.SolidColorBrush(ParseDisplayColorOrFallback(_project.Display.MixedSungTextColor, System.Windows.Media.Color.FromRgb(117, 68, 168)));
            var bg = ParseDisplayColorOrFallback(_project.Display.BackgroundColor, System.Windows.Media.Color.FromRgb(16, 16, 34));
            BackgroundColorPreview.Background = new System.Windows.Media.SolidColorBrush(bg);
            BackgroundBrightnessSlider.Value = Math.Clamp(_project.Display.BackgroundBrightness, 0.35, 1.6);
            BackgroundBrightnessValueText.Text = $"{BackgroundBrightnessSlider.Value * 100:0} %";
            BackgroundSpeedSlider.Value = Math.Clamp(_project.Display.BackgroundSpeed, 0.25, 2.0);
            BackgroundSpeedValueText.Text = $"{BackgroundSpeedSlider.Value * 100:0} %";
            BackgroundIntensitySlider.Value = Math.Clamp(_project.Display.BackgroundIntensity, 0.4, 1.8);
            BackgroundIntensityValueText.Text = $"{BackgroundIntensitySlider.Value * 100:0} %";

            MusicReactiveBackgroundCheck.IsChecked = _project.Display.MusicReactiveBackground;
            BackgroundMusicSensitivitySlider.Value = Math.Clamp(_project.Display.BackgroundMusicSensitivity, 0.0, 2.0);
            BackgroundMusicSensitivityValueText.Text = $"{BackgroundMusicSensitivitySlider.Value * 100:0} %";
            BackgroundMusicSensitivitySlider.IsEnabled = _project.Display.MusicReactiveBackground;
            if (BackgroundModeCombo.ItemsSource is IEnumerable<BackgroundItem> backgroundItems)
                BackgroundModeCombo.SelectedItem = backgroundItems.FirstOrDefault(x => x.Mode == _project.Display.BackgroundMode) ?? backgroundItems.FirstOrDefault();
        }
        finally { _applyingDisplaySettings = false; }

        // Ends by handing the project to the lyrics renderer with fastRestart set.
        _lyricsGpu.SetProject(_project, fastRestart: true);
    }

    /// <summary>
    /// Opening the popup reloads the controls so they show the current project, which may have
    /// changed since the popup was last open.
    /// </summary>
    private void TextSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        TextSettingsPopup.IsOpen = !TextSettingsPopup.IsOpen;
        if (TextSettingsPopup.IsOpen)
            LoadDisplaySettingsToControls();
    }

    /// <summary>
    /// Two overloads serve the combo and slider events in XAML; both ignore programmatic changes
    /// and events raised before Loaded.
    /// </summary>
    private void TextDisplaySettingChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_applyingDisplaySettings && IsLoaded)
            ApplyDisplaySettingsFromControls();
    }

    private void TextDisplaySettingChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_applyingDisplaySettings && IsLoaded)
            ApplyDisplaySettingsFromControls();
    }

    private void BackgroundModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_applyingDisplaySettings || !IsLoaded)
            return;
        ApplyDisplaySettingsFromControls();
    }

    private void BackgroundReactiveChanged(object sender, RoutedEventArgs e)
    {
        if (_applyingDisplaySettings || !IsLoaded)
            return;
        // The sensitivity slider is enabled only while music reaction is on.
        BackgroundMusicSensitivitySlider.IsEnabled = MusicReactiveBackgroundCheck.IsChecked == true;
        ApplyDisplaySettingsFromControls();
    }

    /// <summary>
    /// The button's Tag names which of the nine colours it edits; each case captures the current
    /// value, a dialog title and a setter, and unknown tags do nothing. A picked colour updates the
    /// project, the swatch, both renderers and the saved preferences.
    /// </summary>
    private void VoiceTextColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string target)
            return;

        EnsureVoiceTextColors();
        string currentColor;
        string title;
        Action<string> applyColor;
        switch (target)
        {
            case "MalePending":
                currentColor = _project.Display.MalePendingTextColor;
                title = LocalizationService.Get("ColorPicker.MalePending");
                applyColor = value => _project.Display.MalePendingTextColor = value;
                break;
            case "MaleActive":
                currentColor = _project.Display.MaleActiveTextColor;
                title = LocalizationService.Get("ColorPicker.MaleActive");
                applyColor = value => _project.Display.MaleActiveTextColor = value;
                break;
            case "MaleSung":
                currentColor = _project.Display.MaleSungTextColor;
                title = LocalizationService.Get("ColorPicker.MaleSung");
                applyColor = value => _project.Display.MaleSungTextColor = value;
                break;
            case "FemalePending":
                currentColor = _project.Display.FemalePendingTextColor;
                title = LocalizationService.Get("ColorPicker.FemalePending");
                applyColor = value => _project.Display.FemalePendingTextColor = value;
                break;
            case "FemaleActive":
                currentColor = _project.Display.FemaleActiveTextColor;
                title = LocalizationService.Get("ColorPicker.FemaleActive");
                applyColor = value => _project.Display.FemaleActiveTextColor = value;
                break;
            case "FemaleSung":
                currentColor = _project.Display.FemaleSungTextColor;
                title = LocalizationService.Get("ColorPicker.FemaleSung");
                applyColor = value => _project.Display.FemaleSungTextColor = value;
                break;
            case "MixedPending":
                currentColor = _project.Display.MixedPendingTextColor;
                title = LocalizationService.Get("ColorPicker.MixedPending");
                applyColor = value => _project.Display.MixedPendingTextColor = value;
                break;
            case "MixedActive":
                currentColor = _project.Display.MixedActiveTextColor;
                title = LocalizationService.Get("ColorPicker.MixedActive");
                applyColor = value => _project.Display.MixedActiveTextColor = value;
                break;
            case "MixedSung":
                currentColor = _project.Display.MixedSungTextColor;
                title = LocalizationService.Get("ColorPicker.MixedSung");
                applyColor = value => _project.Display.MixedSungTextColor = value;
                break;
            default:
                return;
        }

        // An unparseable current value opens the picker on white.
        var initial = ParseDisplayColorOrFallback(currentColor, System.Windows.Media.Colors.White);
        if (!TryPickColor(initial, title, out var selected))
            return;

        var hex = ToColorString(selected);
        applyColor(hex);
        button.Background = new System.Windows.Media.SolidColorBrush(selected);
        _lyricsGpu.SetProject(_project, fastRestart: false);
        _timelineGpu.SetProject(_project);
        PersistApplicationSettings();
    }

    /// <summary>
    /// Fills any empty pending, active or sung colour of each voice from that voice's legacy colour
    /// and brightness; colours already set are left as they are.
    /// </summary>
    private void EnsureVoiceTextColors()
    {
        (_project.Display.MalePendingTextColor, _project.Display.MaleActiveTextColor, _project.Display.MaleSungTextColor) = BuildVoiceTextColorsIfMissing(
            _project.Display.MalePendingTextColor,
            _project.Display.MaleActiveTextColor,
            _project.Display.MaleSungTextColor,
            _project.Display.MaleVoiceColor,
            _project.Display.MaleVoiceBrightness);

        (_project.Display.FemalePendingTextColor, _project.Display.FemaleActiveTextColor, _project.Display.FemaleSungTextColor) = BuildVoiceTextColorsIfMissing(
            _project.Display.FemalePendingTextColor,
            _project.Display.FemaleActiveTextColor,
            _project.Display.FemaleSungTextColor,
            _project.Display.FemaleVoiceColor,
            _project.Display.FemaleVoiceBrightness);

        (_project.Display.MixedPendingTextColor, _project.Display.MixedActiveTextColor, _project.Display.MixedSungTextColor) = BuildVoiceTextColorsIfMissing(
            _project.Display.MixedPendingTextColor,
            _project.Display.MixedActiveTextColor,
            _project.Display.MixedSungTextColor,
            _project.Display.MixedVoiceColor,
            _project.Display.MixedVoiceBrightness);
    }

    /// <summary>
    /// When all three strings are present, they are returned unchanged. Otherwise the legacy colour
    /// (white if unparseable) is scaled by TextBrightness times the voice brightness, each clamped
    /// to 0.35–1.6. Pending uses that colour, active blends it 34 % toward white, and sung scales
    /// it to 62 %. Example: (100, 50, 200) at brightness 1 gives active (153, 120, 219) and sung
    /// (62, 31, 124).
    /// </summary>
    private (string Pending, string Active, string Sung) BuildVoiceTextColorsIfMissing(string pending, string active, string sung, string legacyVoiceColor, double legacyBrightness)
    {
        if (!string.IsNullOrWhiteSpace(pending) && !string.IsNullOrWhiteSpace(active) && !string.IsNullOrWhiteSpace(sung))
            return (pending, active, sung);

        var color = ParseDisplayColorOrFallback(legacyVoiceColor, System.Windows.Media.Colors.White);
        var brightness = Math.Clamp(_project.Display.TextBrightness, 0.35, 1.6) * Math.Clamp(legacyBrightness, 0.35, 1.6);
        color = ScaleColor(color, brightness);

        if (string.IsNullOrWhiteSpace(pending))
            pending = ToColorString(color);
        if (string.IsNullOrWhiteSpace(active))
            active = ToColorString(BlendDisplayColors(color, System.Windows.Media.Colors.White, 0.34));
        if (string.IsNullOrWhiteSpace(sung))
            sung = ToColorString(ScaleColor(color, 0.62));

        return (pending, active, sung);
    }

    private static System.Windows.Media.Color ScaleColor(System.Windows.Media.Color color, double factor)
    {
        // The factor is capped at 2 and each channel at 255. Example: (200, 100, 50) × 1.5 gives
        // (255, 150, 75). The brightness product above can reach 2.56 and is cut to 2 here.
        factor = Math.Clamp(factor, 0.0, 2.0);
        return System.Windows.Media.Color.FromRgb(
            (byte)Math.Clamp((int)Math.Round(color.R * factor), 0, 255),
            (byte)Math.Clamp((int)Math.Round(color.G * factor), 0, 255),
            (byte)Math.Clamp((int)Math.Round(color.B * factor), 0, 255));
    }

    /// <summary>
    /// Linear interpolation per channel, with amount clamped to 0–1 so the results stay within byte
    /// range.
    /// </summary>
    private static System.Windows.Media.Color BlendDisplayColors(System.Windows.Media.Color from, System.Windows.Media.Color to, double amount)
    {
        amount = Math.Clamp(amount, 0.0, 1.0);
        return System.Windows.Media.Color.FromRgb(
            (byte)Math.Round(from.R + ((to.R - from.R) * amount)),
            (byte)Math.Round(from.G + ((to.G - from.G) * amount)),
            (byte)Math.Round(from.B + ((to.B - from.B) * amount)));
    }

    /// <summary>
    /// The background colour defaults to (16, 16, 34) when the stored value cannot be parsed.
    /// </summary>
    private void BackgroundColorButton_Click(object sender, RoutedEventArgs e)
    {
        var initial = ParseDisplayColorOrFallback(_project.Display.BackgroundColor, System.Windows.Media.Color.FromRgb(16, 16, 34));
        if (!TryPickColor(initial, LocalizationService.Get("ColorPicker.Background"), out var selected))
            return;
        _project.Display.BackgroundColor = ToColorString(selected);
        BackgroundColorPreview.Background = new System.Windows.Media.SolidColorBrush(selected);
        _lyricsGpu.SetProject(_project, fastRestart: false);
    }

    /// <summary>
    /// Modal RGB picker. On cancel, selected holds the initial colour and the method returns false.
    /// </summary>
    private bool TryPickColor(System.Windows.Media.Color initial, string title, out System.Windows.Media.Color selected)
    {
        var picker = new RgbColorPickerWindow(initial, title) { Owner = this };
        if (picker.ShowDialog() == true)
        {
            selected = picker.SelectedColor;
            return true;
        }

        selected = initial;
        return false;
    }

    /// <summary>
    /// Reads every popup control into _project.Display, clamps each value to its slider range, and
    /// refreshes the value labels. The lyrics renderer restarts with fastRestart only when the font
    /// family or the size changed by more than 0.01. CaptureUiSettings also calls this before
    /// saving.
    /// </summary>
    private void ApplyDisplaySettingsFromControls()
    {
        if (_applyingDisplaySettings || TextSizeSlider is null)
            return;

        var oldFont = _project.Display.FontFamily;
        var oldSize = _project.Display.TextSize;

        // A font is taken only from a real selection; with none, the stored font stays.
        if (FontFamilyCombo.SelectedItem is FontFamily ff)
            _project.Display.FontFamily = ff.Source;
        _project.Display.TextSize = Math.Clamp(TextSizeSlider.Value, 22.0, 72.0);
        _project.Display.FocusZoom = Math.Clamp(FocusZoomSlider.Value, 0.0, 0.45);
        _project.Display.VisibleLineCount = Math.Clamp((int)Math.Round(VisibleLinesSlider.Value), 1, 7);
        _project.Display.ScrollDurationMs = Math.Clamp(ScrollDurationSlider.Value, 120.0, 800.0);
        _project.Display.BackgroundBrightness = Math.Clamp(BackgroundBrightnessSlider.Value, 0.35, 1.6);
        _project.Display.BackgroundSpeed = Math.Clamp(BackgroundSpeedSlider.Value, 0.25, 2.0);
        _project.Display.BackgroundIntensity = Math.Clamp(BackgroundIntensitySlider.Value, 0.4, 1.8);
        _project.Display.MusicReactiveBackground = MusicReactiveBackgroundCheck.IsChecked == true;
        _project.Display.BackgroundMusicSensitivity = Math.Clamp(BackgroundMusicSensitivitySlider.Value, 0.0, 2.0);

        TextSizeValueText.Text = $"{_project.Display.TextSize:0}";
        FocusZoomValueText.Text = $"{_project.Display.FocusZoom * 100:0} %";
        VisibleLinesValueText.Text = $"{_project.Display.VisibleLineCount}";
        ScrollDurationValueText.Text = $"{_project.Display.ScrollDurationMs:0} ms";
        BackgroundBrightnessValueText.Text = $"{_project.Display.BackgroundBrightness * 100:0} %";
        BackgroundSpeedValueText.Text = $"{_project.Display.BackgroundSpeed * 100:0} %";
        BackgroundIntensityValueText.Text = $"{_project.Display.BackgroundIntensity * 100:0} %";
        BackgroundMusicSensitivityValueText.Text = $"{_project.Display.BackgroundMusicSensitivity * 100:0} %";
        BackgroundMusicSensitivitySlider.IsEnabled = _project.Display.MusicReactiveBackground;
        // The background mode is kept when no item is selected.
        if (BackgroundModeCombo.SelectedItem is BackgroundItem backgroundItem)
            _project.Display.BackgroundMode = backgroundItem.Mode;

        var fontChanged = !string.Equals(oldFont, _project.Display.FontFamily, StringComparison.OrdinalIgnoreCase) || Math.Abs(oldSize - _project.Display.TextSize) > 0.01;
        _lyricsGpu.SetProject(_project, fastRestart: fontChanged);
    }

    /// <summary>
    /// Always opaque: #FF followed by RGB in upper-case hex, e.g. (16, 16, 34) gives #FF101022.
    /// </summary>
    private static string ToColorString(System.Windows.Media.Color color)
        => $"#FF{color.R:X2}{color.G:X2}{color.B:X2}";

    private static System.Windows.Media.Color ParseDisplayColorOrFallback(string value, System.Windows.Media.Color fallback)
    {
        return TryParseDisplayColor(value, out var color) ? color : fallback;
    }

    /// <summary>
    /// Accepts strings with or without a leading #, as parsed by WPF's ColorConverter. Blank or
    /// rejected strings return false with white in color, and converter exceptions are swallowed.
    /// </summary>
    private static bool TryParseDisplayColor(string value, out System.Windows.Media.Color color)
    {
        color = System.Windows.Media.Colors.White;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim();
        if (!normalized.StartsWith("#", StringComparison.Ordinal))
            normalized = "#" + normalized;

        try
        {
            if (System.Windows.Media.ColorConverter.ConvertFromString(normalized) is System.Windows.Media.Color parsed)
            {
                color = parsed;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}
