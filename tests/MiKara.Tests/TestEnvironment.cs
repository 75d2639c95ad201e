/*
 * Prepares the process once before any test runs: the local application data folder points at a
 * fresh temporary folder (XDG_DATA_HOME on Linux), and the Python stand-ins in stubs/python come
 * first on PYTHONPATH. Also writes the small WAV files the tests feed to the services.
 */
using System.Runtime.CompilerServices;

namespace MiKara.Tests;

internal static class TestEnvironment
{
    public static string RepositoryRoot { get; private set; } = string.Empty;
    public static string DataHome { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent;
        RepositoryRoot = directory?.FullName ?? throw new InvalidOperationException("stubs/ not found above the test output.");

        DataHome = NewTempDirectory("data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        var pythonPath = Environment.GetEnvironmentVariable("PYTHONPATH");
        var stubs = Path.Combine(RepositoryRoot, "stubs", "python");
        Environment.SetEnvironmentVariable("PYTHONPATH", string.IsNullOrEmpty(pythonPath) ? stubs : stubs + Path.PathSeparator + pythonPath);
    }

    public static string NewTempDirectory(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), "MiKaraTests", name + "_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Writes a 16-bit 44.1 kHz WAV; sample(frame, channel) gives values in -1..1.
    /// </summary>
    public static string WriteWav(string path, double seconds, int channels, Func<int, int, double> sample)
    {
        const int rate = 44100;
        var frames = (int)(seconds * rate);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8.ToArray());
        writer.Write(36 + frames * channels * 2);
        writer.Write("WAVEfmt "u8.ToArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)channels);
        writer.Write(rate);
        writer.Write(rate * channels * 2);
        writer.Write((short)(channels * 2));
        writer.Write((short)16);
        writer.Write("data"u8.ToArray());
        writer.Write(frames * channels * 2);
        for (var frame = 0; frame < frames; frame++)
        {
            for (var channel = 0; channel < channels; channel++)
                writer.Write((short)Math.Round(Math.Clamp(sample(frame, channel), -1, 1) * 32000));
        }
        return path;
    }

    /// <summary>
    /// A sine tone of the given frequency at half volume.
    /// </summary>
    public static double Tone(int frame, double frequency) => 0.5 * Math.Sin(2 * Math.PI * frequency * frame / 44100.0);
}
