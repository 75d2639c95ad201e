/*
 * Jobs 4, 5 and 14 through ffmpeg (the Tools stand-ins hand on to Debian's ffmpeg): a .mika
 * archive embeds its WAV original as MP3 and its MP3 take, and opens again; a dry take is mixed
 * over a backing with reverb into an MP3 that keeps the effect tail; a missing Tools folder or
 * ffmpeg.exe fails with its message.
 */
using MiKara.Models;
using MiKara.Services.Audio;
using MiKara.Services.Project;
using MiKara.Services.Tools;

namespace MiKara.Tests;

/// <summary>
/// Each test runs the real services against ffmpeg and works in its own folder from
/// TestEnvironment.NewTempDirectory, so the tests share no files and can run in any order.
/// </summary>
public class MediaToolTests
{
    [Fact]
    public async Task ArchiveEmbedsAudioAsMp3AndOpensAgain()
    {
        var folder = TestEnvironment.NewTempDirectory("mika");
        // The original is a 1.0 s stereo 440 Hz tone and the take a 0.5 s mono 220 Hz tone, so the
        // probe below can tell the original apart by its two channels and its length.
        var original = TestEnvironment.WriteWav(Path.Combine(folder, "song.wav"), 1.0, 2, (f, _) => TestEnvironment.Tone(f, 440));
        var takeWav = TestEnvironment.WriteWav(Path.Combine(folder, "take.wav"), 0.5, 1, (f, _) => TestEnvironment.Tone(f, 220));
        var takeMp3 = Path.Combine(folder, "take.mp3");
        // The take is encoded to MP3 before saving, so the archive is given an MP3 take to carry
        // alongside the WAV original.
        await new MediaToolService().EncodeMp3Async(takeWav, takeMp3);
        // A fixed UTC value lets the check after loading compare the timestamp exactly instead of
        // against a clock reading.
        var created = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var project = new KaraokeProject { Title = "Archiv", OriginalAudioPath = original };
        project.VocalTakes.Add(new VocalTake { Name = "Take 1", FilePath = takeMp3, CreatedUtc = created, SongStartPositionMs = 1200, LatencyOffsetMs = 30, EffectsIncluded = true });
        var destination = Path.Combine(folder, "archiv.mika");

        await new MikaPackageService().SaveAsync(project, destination);
        // Deleting both source files after saving means the loaded project can only find its audio
        // inside the archive, not at the old paths.
        File.Delete(original);
        File.Delete(takeMp3);
        var loaded = await new MikaPackageService().LoadAsync(destination);

        Assert.True(loaded.HasOriginal);
        // The WAV original comes back with an .mp3 path, so the archive stored it converted rather
        // than as the WAV file.
        Assert.EndsWith(".mp3", loaded.OriginalAudioPath);
        var probe = await new MediaToolService().ProbeAudioAsync(loaded.OriginalAudioPath!, CancellationToken.None);
        Assert.Equal(2, probe.Channels);
        // The 0.95 to 1.2 s window lets the MP3 duration run slightly past the 1.0 s source.
        Assert.InRange(probe.Duration.TotalSeconds, 0.95, 1.2);
        var take = Assert.Single(loaded.VocalTakes);
        Assert.Equal("Take 1", take.Name);
        // take.mp3 was deleted above, so this file can only be one that loading unpacked from the
        // archive.
        Assert.True(File.Exists(take.FilePath));
        Assert.Equal(created, take.CreatedUtc);
        Assert.Equal(1200, take.SongStartPositionMs);
        Assert.Equal(30, take.LatencyOffsetMs);
        Assert.True(take.EffectsIncluded);
    }

    [Fact]
    public async Task TakeIsMixedOverBackingWithTheEffectTail()
    {
        var folder = TestEnvironment.NewTempDirectory("mix");
        var dry = TestEnvironment.WriteWav(Path.Combine(folder, "dry.wav"), 1.0, 1, (f, _) => TestEnvironment.Tone(f, 300));
        // The 4.0 s stereo backing plays 200 Hz on the left and 250 Hz on the right, so its two
        // channels differ.
        var backing = TestEnvironment.WriteWav(Path.Combine(folder, "backing.wav"), 4.0, 2, (f, c) => TestEnvironment.Tone(f, c == 0 ? 200 : 250));
        var destination = Path.Combine(folder, "take.mp3");
        // Reverb is switched on at mix 0.4 so that the render has an effect tail to keep.
        var microphone = new MicrophoneSettings { ReverbEnabled = true, ReverbMix = 0.4 };

        await new RecordingMixService().RenderAsync(dry, destination, backing, RecordingBackingMode.Instrumental, includeEffects: true, microphone, 500, 0.8);

        var probe = await new MediaToolService().ProbeAudioAsync(destination, CancellationToken.None);
        // The dry take is mono, so two output channels show that the stereo backing is in the mix.
        Assert.Equal(2, probe.Channels);
        // The 1.9 to 2.2 s window is longer than the 1.0 s dry take but far shorter than the 4.0 s
        // backing, so the output does not end with the dry signal or run the full backing.
        Assert.InRange(probe.Duration.TotalSeconds, 1.9, 2.2);
    }

    [Fact]
    public async Task MissingToolsFailWithTheirMessages()
    {
        // A real 0.1 s silent source means that only the folder and tool checks can fail in the
        // first two cases.
        var source = TestEnvironment.WriteWav(Path.Combine(TestEnvironment.NewTempDirectory("tools"), "a.wav"), 0.1, 1, (f, _) => 0);
        // This Tools path sits inside a fresh temporary folder and is never created.
        var noFolder = new MediaToolService(Path.Combine(TestEnvironment.NewTempDirectory("tools"), "Tools"));
        var folderError = await Assert.ThrowsAsync<DirectoryNotFoundException>(() => noFolder.EncodeMp3Async(source, source + ".mp3"));
        Assert.Equal("MiKara konnte den Tools-Ordner nicht finden.", folderError.Message);

        // The folder exists but is empty, so the folder check passes and the ffmpeg.exe lookup
        // fails.
        var emptyFolder = new MediaToolService(TestEnvironment.NewTempDirectory("tools"));
        var toolError = await Assert.ThrowsAsync<FileNotFoundException>(() => emptyFolder.EncodeMp3Async(source, source + ".mp3"));
        Assert.Equal("ffmpeg.exe wurde im MiKara-Tools-Ordner nicht gefunden.", toolError.Message);

        // The default constructor finds the tools, so the only fault left is the missing source.
        // All three messages are compared word for word.
        var missingSource = await Assert.ThrowsAsync<FileNotFoundException>(() => new MediaToolService().EncodeMp3Async(source + ".gone", source + ".mp3"));
        Assert.Equal("Die zu konvertierende Audiodatei wurde nicht gefunden.", missingSource.Message);
    }
}
