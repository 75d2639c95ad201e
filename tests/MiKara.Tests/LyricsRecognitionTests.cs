/*
 * Job 7 on the Whisper stand-in, with a vocal WAV of five tone bursts (a pause after the second):
 * without reference the segments become lines timed at the bursts; with a reference its lines are
 * the lines, matched words take the burst times and the unmatched one lies between its
 * neighbours; a missing vocal file fails.
 */
using MiKara.Services.Lyrics;

namespace MiKara.Tests;

public class LyricsRecognitionTests
{
    private static readonly (double Start, double End)[] Bursts = { (0.5, 0.9), (1.2, 1.6), (3.0, 3.4), (3.7, 4.1), (4.4, 4.8) };

    private static string WriteVocals()
    {
        var path = Path.Combine(TestEnvironment.NewTempDirectory("vocals"), "vocals.wav");
        return TestEnvironment.WriteWav(path, 5.2, 2, (f, _) =>
            Bursts.Any(b => f >= b.Start * 44100 && f < b.End * 44100) ? TestEnvironment.Tone(f, 330) : 0);
    }

    /// <summary>
    /// The stand-in times words on 10 ms frames of the resampled audio.
    /// </summary>
    private static void Near(double expectedMs, double actualMs) => Assert.InRange(actualMs, expectedMs - 40, expectedMs + 40);

    [Fact]
    public async Task SegmentsBecomeLinesTimedAtTheBursts()
    {
        var result = await new LyricsRecognitionService().RecognizeAsync(WriteVocals(), null, null, CancellationToken.None);

        Assert.Equal(new[] { "la la", "la la la" }, result.Lines.Select(l => l.Text));
        var words = result.Lines.SelectMany(l => l.Words).ToList();
        for (var i = 0; i < Bursts.Length; i++)
        {
            Near(Bursts[i].Start * 1000, words[i].StartMs);
            Near(Bursts[i].End * 1000, words[i].EndMs);
        }
        Assert.All(result.Lines, l => Assert.Equal(MiKara.Models.VocalRole.Mixed, l.Voice));
        Assert.Equal(5, result.RecognizedWordCount);
        Assert.Equal(0, result.ReferenceWordCount);
        Assert.False(result.UsedCuda);
        Assert.Equal("de", result.Language);
    }

    [Fact]
    public async Task ReferenceLinesTakeTheMatchedTimes()
    {
        var result = await new LyricsRecognitionService().RecognizeAsync(WriteVocals(), "Eins – zwei\ndrei, Vier!", null, CancellationToken.None);

        Assert.Equal(new[] { "Eins – zwei", "drei, Vier!" }, result.Lines.Select(l => l.Text));
        Assert.Equal(5, result.ReferenceWordCount);
        Assert.Equal(4, result.DirectlyMatchedReferenceWords);
        var words = result.Lines.SelectMany(l => l.Words).ToList();
        foreach (var (word, burst) in new[] { (0, 0), (2, 2), (3, 3), (4, 4) })
        {
            Assert.True(words[word].Locked);
            Near(Bursts[burst].Start * 1000, words[word].StartMs);
        }
        // The dash matches nothing and fills the gap between "Eins" and "zwei".
        Assert.False(words[1].Locked);
        Assert.Equal(words[0].EndMs, words[1].StartMs);
        Assert.Equal(words[2].StartMs, words[1].EndMs, 1);
    }

    [Fact]
    public async Task MissingVocalFileFails()
    {
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            new LyricsRecognitionService().RecognizeAsync(Path.Combine(TestEnvironment.NewTempDirectory("vocals"), "gone.wav"), null, null, CancellationToken.None));
        Assert.Equal("Die isolierte Gesangsspur wurde nicht gefunden.", error.Message);
    }
}
