/*
 * Moves settings between the current project and the saved preferences. ApplyPreferencesToProject
 * copies the preferences into a project, and PersistApplicationSettings copies the project back
 * and saves. Both go through field-by-field clones, so project and preferences never share a
 * settings object. Any new property on the display or microphone settings must therefore be added
 * to the clone methods, or it is lost on the way.
 */
using System;
using System.IO;
using MiKara.Models;
using MiKara.Services.Settings;
using System.Windows;

namespace MiKara;

public partial class MainWindow
{
    private void ApplyPreferencesToProject(KaraokeProject project)
    {
        project.Display = CloneDisplaySettings(_preferences.Display);
        project.Microphone = CloneMicrophoneSettings(_preferences.Microphone);
        // Volume is clamped to 0–1 in both directions.
        project.Playback.Volume = Math.Clamp(_preferences.PlaybackVolume, 0.0, 1.0);
        project.RecordingOutputDirectory = _preferences.RecordingOutputDirectory ?? string.Empty;
    }

    private void PersistApplicationSettings()
    {
        // At save time, the device selected in the combo wins over the project value.
        if (MicDeviceCombo?.SelectedItem is MicDeviceItem selectedDevice)
            _project.Microphone.DeviceNumber = selectedDevice.DeviceNumber;

        _preferences.Display = CloneDisplaySettings(_project.Display);
        _preferences.Microphone = CloneMicrophoneSettings(_project.Microphone);
        _preferences.PlaybackVolume = Math.Clamp(_project.Playback.Volume, 0.0, 1.0);
        _preferences.RecordingOutputDirectory = _project.RecordingOutputDirectory ?? string.Empty;
        _preferences.LanguageCode = LocalizationService.CurrentLanguage;
        _appSettings.Save(_preferences);
    }

    private static KaraokeDisplaySettings CloneDisplaySettings(KaraokeDisplaySettings source)
    {
        return new KaraokeDisplaySettings
        {
            TextSize = source.TextSize,
            FontFamily = source.FontFamily,
            TextColor = source.TextColor,
            ActiveTextColor = source.ActiveTextColor,
            SungTextColor = source.SungTextColor,
            TextBrightness = source.TextBrightness,
            MaleVoiceColor = source.MaleVoiceColor,
            MaleVoiceBrightness = source.MaleVoiceBrightness,
            FemaleVoiceColor = source.FemaleVoiceColor,
            FemaleVoiceBrightness = source.FemaleVoiceBrightness,
            MixedVoiceColor = source.MixedVoiceColor,
            MixedVoiceBrightness = source.MixedVoiceBrightness,
            MalePendingTextColor = source.MalePendingTextColor,
            MaleActiveTextColor = source.MaleActiveTextColor,
            MaleSungTextColor = source.MaleSungTextColor,
            FemalePendingTextColor = source.FemalePendingTextColor,
            FemaleActiveTextColor = source.FemaleActiveTextColor,
            FemaleSungTextColor = source.FemaleSungTextColor,
            MixedPendingTextColor = source.MixedPendingTextColor,
            MixedActiveTextColor = source.MixedActiveTextColor,
            MixedSungTextColor = source.MixedSungTextColor,
            BackgroundMode = source.BackgroundMode,
            BackgroundColor = source.BackgroundColor,
            BackgroundBrightness = source.BackgroundBrightness,
            BackgroundSpeed = source.BackgroundSpeed,
            BackgroundIntensity = source.BackgroundIntensity,
            MusicReactiveBackground = source.MusicReactiveBackground,
            BackgroundMusicSensitivity = source.BackgroundMusicSensitivity,
            VisibleLineCount = source.VisibleLineCount,
            ScrollDurationMs = source.ScrollDurationMs,
            FocusZoom = source.FocusZoom
        };
    }

    /// <summary>
    /// Tries name.ext, then name_2 up to name_999, then a GUID suffix. Example: with Take.mp3 and
    /// Take_2.mp3 present, Take_3.mp3 is returned.
    /// </summary>
    private static string BuildUniqueFilePath(string directory, string fileNameWithoutExtension, string extension)
    {
        var candidate = Path.Combine(directory, fileNameWithoutExtension + extension);
        if (!File.Exists(candidate))
            return candidate;

        for (var number = 2; number < 1000; number++)
        {
            candidate = Path.Combine(directory, $"{fileNameWithoutExtension}_{number}{extension}");
            if (!File.Exists(candidate))
                return candidate;
        }

        return Path.Combine(directory, fileNameWithoutExtension + "_" + Guid.NewGuid().ToString("N") + extension);
    }

    private static MicrophoneSettings CloneMicrophoneSettings(MicrophoneSettings source)
    {
        return new MicrophoneSettings
        {
            DeviceNumber = source.DeviceNumber,
            InputGain = source.InputGain,
            Monitoring = source.Monitoring,
            ReverbEnabled = source.ReverbEnabled,
            ReverbMix = source.ReverbMix,
            ChorusEnabled = source.ChorusEnabled,
            ChorusMix = source.ChorusMix,
            EchoEnabled = source.EchoEnabled,
            EchoMix = source.EchoMix,
            EchoDelayMs = source.EchoDelayMs,
            EchoFeedback = source.EchoFeedback,
            LatencyOffsetMs = source.LatencyOffsetMs
        };
    }

    /// <summary>
    /// Any mode other than Instrumental or Original is described as voice only.
    /// </summary>
    private static string DescribeRecordingMode(RecordingBackingMode mode, bool effects)
    {
        var backing = mode switch
        {
            RecordingBackingMode.Instrumental => LocalizationService.Get("Recording.ModeInstrumental"),
            RecordingBackingMode.Original => LocalizationService.Get("Recording.ModeOriginal"),
            _ => LocalizationService.Get("Recording.ModeVoiceOnly")
        };
        return backing + (effects ? " · " + LocalizationService.Get("Recording.WithFx") : " · " + LocalizationService.Get("Recording.WithoutFx"));
    }

}
