/*
 * The settings a project carries and the preferences keep: playback, microphone with its effects,
 * and the lyric display. The defaults are the main window's initial control values and the colours
 * the renderers fall back to. Mixes and the echo feedback are 0–1; the gain is a factor 0–4.
 */
namespace MiKara.Models;

public sealed class PlaybackSettings
{
    public double Volume { get; set; } = 0.8;
    /// <summary>Added to the player position to give lyric time, in ms.</summary>
    public double GlobalLyricOffsetMs { get; set; }
    public bool PreferInstrumental { get; set; }
}

public sealed class MicrophoneSettings
{
    public int DeviceNumber { get; set; }
    public double InputGain { get; set; } = 1.0;
    public bool Monitoring { get; set; }
    public bool ReverbEnabled { get; set; }
    public double ReverbMix { get; set; } = 0.30;
    public bool ChorusEnabled { get; set; }
    public double ChorusMix { get; set; } = 0.30;
    public bool EchoEnabled { get; set; }
    public double EchoMix { get; set; } = 0.25;
    public double EchoDelayMs { get; set; } = 320;
    public double EchoFeedback { get; set; } = 0.30;
    /// <summary>Shifts the dry take against the song when a take is mixed, in ms.</summary>
    public double LatencyOffsetMs { get; set; }
}

/// <summary>
/// Colours are #AARRGGBB strings. The per-voice pending, active and sung colours win; the older
/// single voice colour and brightness fill in only where one of them is blank.
/// </summary>
public sealed class KaraokeDisplaySettings
{
    public double TextSize { get; set; } = 44;
    public string FontFamily { get; set; } = "Segoe UI";
    public string TextColor { get; set; } = string.Empty;
    public string ActiveTextColor { get; set; } = string.Empty;
    public string SungTextColor { get; set; } = string.Empty;
    public double TextBrightness { get; set; } = 1.0;
    public string MaleVoiceColor { get; set; } = "#FF4FE7FF";
    public double MaleVoiceBrightness { get; set; } = 1.0;
    public string FemaleVoiceColor { get; set; } = "#FFFF4FA3";
    public double FemaleVoiceBrightness { get; set; } = 1.0;
    public string MixedVoiceColor { get; set; } = "#FFB56FFF";
    public double MixedVoiceBrightness { get; set; } = 1.0;
    public string MalePendingTextColor { get; set; } = "#FF4FE7FF";
    public string MaleActiveTextColor { get; set; } = "#FF8EF3FF";
    public string MaleSungTextColor { get; set; } = "#FF2D899A";
    public string FemalePendingTextColor { get; set; } = "#FFFF4FA3";
    public string FemaleActiveTextColor { get; set; } = "#FFFF8DC1";
    public string FemaleSungTextColor { get; set; } = "#FFA52E69";
    public string MixedPendingTextColor { get; set; } = "#FFB56FFF";
    public string MixedActiveTextColor { get; set; } = "#FFD3A2FF";
    public string MixedSungTextColor { get; set; } = "#FF7544A8";
    public KaraokeBackgroundMode BackgroundMode { get; set; }
    public string BackgroundColor { get; set; } = "#FF101022";
    public double BackgroundBrightness { get; set; } = 1.0;
    public double BackgroundSpeed { get; set; } = 1.0;
    public double BackgroundIntensity { get; set; } = 1.0;
    public bool MusicReactiveBackground { get; set; }
    public double BackgroundMusicSensitivity { get; set; } = 1.0;
    public int VisibleLineCount { get; set; } = 3;
    public double ScrollDurationMs { get; set; } = 350;
    public double FocusZoom { get; set; } = 0.1;
}
