/*
 * One recorded take: the mixed file (or the dry one when mixing failed), the dry microphone file,
 * where in the song it started, and how it was made.
 */
namespace MiKara.Models;

public sealed class VocalTake
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string? DryFilePath { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public double SongStartPositionMs { get; set; }
    public double LatencyOffsetMs { get; set; }
    public RecordingBackingMode BackingMode { get; set; } = RecordingBackingMode.VoiceOnly;
    public bool EffectsIncluded { get; set; }
}
