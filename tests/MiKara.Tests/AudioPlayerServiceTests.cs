/*
 * Jobs 2 and 9: the player as MainWindow drives it, on WAV files the test writes; no output device
 * is opened because nothing starts playback.
 */
using MiKara.Services.Audio;

namespace MiKara.Tests;

/// <summary>
/// Drives one AudioPlayerService through a sequence of calls without ever starting playback: load
/// the 2-second tone, seek inside and past both ends, reload the 1-second tone, then fail a load
/// and check that the second file is still the current one.
/// </summary>
public class AudioPlayerServiceTests
{
    [Fact]
    public void LoadSeekAndReloadFollowTheFile()
    {
        var folder = TestEnvironment.NewTempDirectory("player");
        var first = TestEnvironment.WriteWav(Path.Combine(folder, "first.wav"), 2.0, 2, (f, _) => TestEnvironment.Tone(f, 440));
        var second = TestEnvironment.WriteWav(Path.Combine(folder, "second.wav"), 1.0, 2, (f, _) => TestEnvironment.Tone(f, 330));
        using var player = new AudioPlayerService();
        // The spectrum snapshot already holds its 64 values before any file is loaded.
        Assert.Equal(64, player.GetSpectrumSnapshot().Length);

        player.Volume = 0.3f;
        player.Load(first, autoPlay: false);
        Assert.True(player.IsLoaded);
        Assert.False(player.IsPlaying);
        Assert.Equal(2.0, player.TotalTime.TotalSeconds, 2);

        player.Seek(TimeSpan.FromSeconds(1.5));
        Assert.Equal(1.5, player.CurrentTime.TotalSeconds, 2);
        // Seeking past the 2-second end clamps to TotalTime, and the negative seek below clamps to
        // zero.
        player.Seek(TimeSpan.FromSeconds(9));
        Assert.Equal(player.TotalTime, player.CurrentTime);
        player.Seek(TimeSpan.FromSeconds(-1));
        Assert.Equal(TimeSpan.Zero, player.CurrentTime);

        player.Load(second, autoPlay: false);
        Assert.Equal(second, player.CurrentPath);
        Assert.Equal(1.0, player.TotalTime.TotalSeconds, 2);
        // The volume set before the first load is still 0.3 after the reload.
        Assert.Equal(0.3f, player.Volume);

        // A missing file throws an IOException or a subtype, and CurrentPath still names the
        // second file.
        Assert.ThrowsAny<IOException>(() => player.Load(Path.Combine(folder, "missing.wav"), autoPlay: false));
        Assert.Equal(second, player.CurrentPath);
    }
}
