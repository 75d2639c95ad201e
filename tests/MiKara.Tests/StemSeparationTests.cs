/*
 * Jobs 6 and 17 on the Python stand-ins (CPU torch, demucs, soundfile on PYTHONPATH) and without
 * an NVIDIA driver: the startup scan reports CUDA unavailable, a separation yields an instrumental
 * and a vocal stem as long as the song, and a missing original fails with its message.
 */
using MiKara.Services.Stems;
using MiKara.Services.Tools;

namespace MiKara.Tests;

public class StemSeparationTests
{
    [Fact]
    public async Task ScanFindsCpuTorchAndSeparationWritesBothStems()
    {
        var stems = new StemSeparationService();
        var messages = new List<string>();
        var progress = new SyncProgress(messages);

        var scan = await stems.ScanCudaAsync(progress, CancellationToken.None, installSupportPackageIfNeeded: true);
        Assert.False(scan.CudaAvailable);
        Assert.False(scan.NvidiaDriverFound);
        Assert.Equal("2.5.1+cpu", scan.TorchVersion);
        Assert.NotNull(scan.PythonPath);

        var folder = TestEnvironment.NewTempDirectory("stems");
        // Left holds voice and music, right music only: the centre carries half the voice.
        var song = TestEnvironment.WriteWav(Path.Combine(folder, "song.wav"), 1.5, 2,
            (f, c) => c == 0 ? TestEnvironment.Tone(f, 440) * 0.5 + TestEnvironment.Tone(f, 110) * 0.5 : TestEnvironment.Tone(f, 110) * 0.5);
        var result = await stems.SeparateVocalsAsync(song, Path.Combine(folder, "work"), progress, CancellationToken.None);

        Assert.False(result.UsedCuda);
        Assert.Equal(Path.Combine(folder, "work", "htdemucs", "mikara_input", "no_vocals.wav"), result.InstrumentalPath);
        var media = new MediaToolService();
        foreach (var stem in new[] { result.InstrumentalPath, result.VocalPath })
        {
            var probe = await media.ProbeAudioAsync(stem, CancellationToken.None);
            Assert.Equal(2, probe.Channels);
            Assert.Equal(1.5, probe.Duration.TotalSeconds, 2);
        }
        Assert.Contains(messages, m => m.StartsWith("Demucs-Gerät: cpu"));
    }

    [Fact]
    public async Task MissingOriginalFails()
    {
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            new StemSeparationService().SeparateVocalsAsync(Path.Combine(TestEnvironment.NewTempDirectory("stems"), "gone.wav"), TestEnvironment.NewTempDirectory("work"), null, CancellationToken.None));
        Assert.Equal("Quelldatei fehlt.", error.Message);
    }
}

/// <summary>
/// Collects progress reports at once, unlike Progress&lt;T&gt;, which posts them later.
/// </summary>
internal sealed class SyncProgress : IProgress<string>
{
    private readonly List<string> _messages;

    public SyncProgress(List<string> messages) => _messages = messages;

    public void Report(string value)
    {
        lock (_messages)
            _messages.Add(value);
    }
}
