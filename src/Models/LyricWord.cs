/*
 * One timed lyric word. Times are in ms of lyric time. Locked marks a time taken directly from a
 * recognised word rather than spread between neighbours; GlobalIndex counts words across all lines.
 */
namespace MiKara.Models;

public sealed class LyricWord
{
    public string Text { get; set; } = string.Empty;
    public double StartMs { get; set; }
    public double EndMs { get; set; }
    public bool Locked { get; set; }
    public int GlobalIndex { get; set; }
}
