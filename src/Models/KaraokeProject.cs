/*
 * The karaoke project as the windows and services share it: title and artist, the song's audio
 * files (original, instrumental and isolated vocals), the lyric lines with their reference text,
 * the playback, microphone and display settings, and the recorded takes. HasOriginal and
 * HasInstrumental look at the disk, so a path to a file that is gone counts as missing.
 */
using System.IO;

namespace MiKara.Models;

public sealed class KaraokeProject
{
    /// <summary>
    /// The stock title; MainWindow shows the localized new-project name while it is unchanged.
    /// </summary>
    public string Title { get; set; } = "Neues Karaoke-Projekt";
    public string Artist { get; set; } = string.Empty;
    /// <summary>The file the project was opened, imported or last saved from.</summary>
    public string? SourcePath { get; set; }
    public string? OriginalAudioPath { get; set; }
    public string? InstrumentalAudioPath { get; set; }
    /// <summary>The isolated vocal stem that lyric recognition listens to.</summary>
    public string? VocalReferencePath { get; set; }
    /// <summary>Plain lyric text, one line per row, that a synchronisation aligns against.</summary>
    public string ReferenceLyricsText { get; set; } = string.Empty;
    public LyricsAcquisitionMode LyricsMode { get; set; }
    public List<LyricLine> Lines { get; set; } = new();
    public PlaybackSettings Playback { get; set; } = new();
    public MicrophoneSettings Microphone { get; set; } = new();
    public KaraokeDisplaySettings Display { get; set; } = new();
    public string RecordingOutputDirectory { get; set; } = string.Empty;
    public List<VocalTake> VocalTakes { get; set; } = new();

    public bool HasOriginal => FileExists(OriginalAudioPath);
    public bool HasInstrumental => FileExists(InstrumentalAudioPath);

    private static bool FileExists(string? path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path);
}
