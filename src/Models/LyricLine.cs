/*
 * One lyric line (a timeline block): its index, its text, its timed words and the voice that sings
 * it. The line's start and end are taken from its words, so moving words moves the line.
 */
using System.Text.Json.Serialization;

namespace MiKara.Models;

public sealed class LyricLine
{
    public int Index { get; set; }
    public string Text { get; set; } = string.Empty;
    public List<LyricWord> Words { get; set; } = new();
    public VocalRole Voice { get; set; } = VocalRole.Mixed;

    /// <summary>The earliest word start in ms, or 0 for a line without words.</summary>
    [JsonIgnore]
    public double StartMs => Words.Count == 0 ? 0 : Words.Min(w => w.StartMs);

    /// <summary>The latest word end in ms, or 0 for a line without words.</summary>
    [JsonIgnore]
    public double EndMs => Words.Count == 0 ? 0 : Words.Max(w => w.EndMs);
}
