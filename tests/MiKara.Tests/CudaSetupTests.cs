/*
 * Job 17's setup path on stand-ins: nvidia-smi from stubs/bin answers like a driver, pip reads the
 * wheels that stubs/make_wheels.py packs (PIP_NO_INDEX, PIP_FIND_LINKS), and the Python on PATH is a
 * venv of the test's own with the CPU build of torch, so that the startup scan finds the driver but
 * only CPU PyTorch; the setup then runs for real against the wheels. Without the driver, every
 * CUDA attempt fails and is replaced by the next. These tests change the process environment, so
 * they run alone.
 */
using MiKara.Services.Lyrics;
using MiKara.Services.Stems;
using MiKara.Services.Tools;

namespace MiKara.Tests;

[CollectionDefinition(nameof(ProcessEnvironmentCollection), DisableParallelization = true)]
public class ProcessEnvironmentCollection
{
}

[Collection(nameof(ProcessEnvironmentCollection))]
public class CudaSetupTests
{
    private static string StubBin => Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "bin");

    [Fact]
    public async Task SetupMakesThePrivateCudaEnvironmentThatSeparationThenUses()
    {
        var root = TestEnvironment.NewTempDirectory("cuda");
        var wheels = Path.Combine(root, "wheels");
        var basePython = Path.Combine(root, "python");
        var dataHome = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        using var environment = new ScopedEnvironment(("PYTHONPATH", null), ("PIP_NO_INDEX", "1"), ("PIP_FIND_LINKS", wheels), ("XDG_DATA_HOME", dataHome));
        await RunChecked("python3", Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "make_wheels.py"), wheels);
        await RunChecked("python3", "-m", "venv", basePython);
        await RunChecked(Path.Combine(basePython, "bin", "python"), "-m", "pip", "install", "--disable-pip-version-check",
            Directory.GetFiles(Path.Combine(wheels, "cpu")).Single(), "demucs", "SoundFile");
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, StubBin, Path.Combine(basePython, "bin"), environment.Original("PATH")));

        var startup = await new StemSeparationService().ScanCudaAsync(null, CancellationToken.None, installSupportPackageIfNeeded: true);
        Assert.True(startup.NvidiaDriverFound);
        Assert.False(startup.CudaAvailable);
        Assert.Equal("2.5.1+cpu", startup.TorchVersion);

        var messages = new List<string>();
        var setup = await new StemSeparationService().PreparePrivateCudaEnvironmentAsync(new SyncProgress(messages), CancellationToken.None);
        Assert.True(setup.CudaAvailable);
        Assert.Equal("NVIDIA GeForce RTX 4060 (stand-in)", setup.DeviceName);
        Assert.Equal("12.8", setup.TorchCudaVersion);
        Assert.StartsWith(Path.Combine(dataHome, "MiKara"), setup.PythonPath);
        Assert.Contains(messages, m => m.Contains("PyTorch-CUDA aktiv"));

        var stems = new StemSeparationService();
        var again = await stems.ScanCudaAsync(null, CancellationToken.None, installSupportPackageIfNeeded: true);
        Assert.Equal(setup.PythonPath, again.PythonPath);
        var song = TestEnvironment.WriteWav(Path.Combine(root, "song.wav"), 0.5, 2, (f, _) => TestEnvironment.Tone(f, 440));
        var separated = await stems.SeparateVocalsAsync(song, Path.Combine(root, "work"), null, CancellationToken.None);
        Assert.True(separated.UsedCuda);

        // Whisper is not in the private environment yet: the recognition installs it there once.
        var lyrics = await new LyricsRecognitionService().RecognizeAsync(separated.VocalPath, null, null, CancellationToken.None);
        Assert.True(lyrics.UsedCuda);
        Assert.Single(lyrics.Lines);
    }

    [Fact]
    public async Task WithoutCudaEachIndexInstallsAfreshAndTheLastBuildStays()
    {
        var root = TestEnvironment.NewTempDirectory("nocuda");
        var wheels = Path.Combine(root, "wheels");
        var dataHome = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        using var environment = new ScopedEnvironment(("PYTHONPATH", null), ("PIP_NO_INDEX", "1"), ("PIP_FIND_LINKS", wheels), ("XDG_DATA_HOME", dataHome));
        await RunChecked("python3", Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "make_wheels.py"), wheels);

        // No nvidia-smi on PATH: the CUDA build installs from every index but never reports CUDA.
        var messages = new List<string>();
        var setup = await new StemSeparationService().PreparePrivateCudaEnvironmentAsync(new SyncProgress(messages), CancellationToken.None);

        // A build left in place would satisfy every later index, which then installs nothing.
        Assert.Equal(5, messages.Count(m => m.StartsWith("Successfully installed torch-2.5.1+cu128")));
        Assert.False(setup.CudaAvailable);
        Assert.Equal("2.5.1+cu128", setup.TorchVersion);
        Assert.StartsWith(Path.Combine(dataHome, "MiKara"), setup.PythonPath);
    }

    [Fact]
    public async Task SetupWithoutPython3Fails()
    {
        using var environment = new ScopedEnvironment(("PATH", StubBin), ("XDG_DATA_HOME", TestEnvironment.NewTempDirectory("nopython")));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new StemSeparationService().PreparePrivateCudaEnvironmentAsync(null, CancellationToken.None));
        Assert.Equal("Für die MiKara-CUDA-Umgebung wurde kein verwendbares Python 3 gefunden.", error.Message);
    }

    private static async Task RunChecked(string program, params string[] arguments)
    {
        var result = await MediaToolService.RunProcessAsync(program, arguments, null, CancellationToken.None);
        Assert.True(result.ExitCode == 0, string.Join(Environment.NewLine, result.Output));
    }

    /// <summary>
    /// Sets environment variables (null removes one) and puts the old values back on Dispose.
    /// </summary>
    private sealed class ScopedEnvironment : IDisposable
    {
        private readonly Dictionary<string, string?> _saved = new();

        public ScopedEnvironment(params (string Name, string? Value)[] variables)
        {
            foreach (var name in variables.Select(v => v.Name).Append("PATH"))
                _saved[name] = Environment.GetEnvironmentVariable(name);
            foreach (var (name, value) in variables)
                Environment.SetEnvironmentVariable(name, value);
        }

        public string? Original(string name) => _saved[name];

        public void Dispose()
        {
            foreach (var (name, value) in _saved)
                Environment.SetEnvironmentVariable(name, value);
        }
    }
}
