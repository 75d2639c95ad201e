/*
 * Finds a Python environment with PyTorch and Demucs, prepares MiKara's private CUDA environment on
 * request, and splits a song into an instrumental and a vocal stem. The scan asks nvidia-smi for a
 * driver, then asks the private environment under the local application data folder and every
 * Python on PATH for torch, CUDA, Demucs and SoundFile; a CUDA environment with Demucs wins over
 * any other with PyTorch and Demucs. The separation feeds Demucs a clean 44.1 kHz stereo WAV made
 * by MediaToolService and checks both stems with ffprobe before it returns them.
 */
using System.ComponentModel;
using System.Text.Json;
using MiKara.Services.Tools;

namespace MiKara.Services.Stems;

public sealed class StemSeparationService
{
    /// <summary>
    /// PyTorch CUDA builds, newest first; the setup tries them in turn until CUDA is available.
    /// </summary>
    private static readonly string[] TorchCudaIndexes = { "cu128", "cu126", "cu124", "cu121", "cu118" };

    /// <summary>
    /// Prints one line "MIKARA_PROBE {json}" describing the interpreter's packages.
    /// </summary>
    private const string ProbeScript = """
import json
r = {"torch": None, "cuda": False, "cudaVersion": None, "device": None, "demucs": False, "soundfile": False}
try:
    import torch
    r["torch"] = str(torch.__version__)
    r["cudaVersion"] = torch.version.cuda
    r["cuda"] = bool(torch.cuda.is_available())
    if r["cuda"]:
        r["device"] = torch.cuda.get_device_name(0)
except Exception:
    pass
for name in ("demucs", "soundfile"):
    try:
        __import__(name)
        r[name] = True
    except Exception:
        pass
print("MIKARA_PROBE " + json.dumps(r))
""";

    private sealed record PythonProbe(string PythonPath, string? Torch, bool Cuda, string? CudaVersion, string? Device, bool Demucs, bool SoundFile);

    private CudaScanResult? _lastScan;

    /// <summary>
    /// The private environment lives under the local application data folder.
    /// </summary>
    private static string PrivateEnvironmentDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiKara", "PythonCuda");

    private static string PrivatePython
        => Path.Combine(PrivateEnvironmentDirectory, OperatingSystem.IsWindows() ? Path.Combine("Scripts", "python.exe") : Path.Combine("bin", "python"));

    public async Task<CudaScanResult> ScanCudaAsync(IProgress<string>? progress, CancellationToken token, bool installSupportPackageIfNeeded = false)
    {
        progress?.Report("CUDA-Scan: Suche NVIDIA-Treiber und Python/PyTorch-Umgebungen …");
        var driverFound = await HasNvidiaDriverAsync(token);

        var probes = new List<PythonProbe>();
        foreach (var python in FindPythonCandidates(includePrivate: true))
        {
            var probe = await ProbeAsync(python, token);
            if (probe is not null)
                probes.Add(probe);
        }

        var chosen = probes.FirstOrDefault(p => p.Cuda && p.Demucs)
            ?? probes.FirstOrDefault(p => p.Torch is not null && p.Demucs);
        if (chosen is null)
        {
            progress?.Report("CUDA-Scan: Keine verwendbare Python/PyTorch-Umgebung gefunden.");
            return _lastScan = new CudaScanResult(false, driverFound, string.Empty, string.Empty, string.Empty, null);
        }

        if (driverFound && !chosen.Cuda)
            progress?.Report("CUDA-Scan: NVIDIA-GPU gefunden, aber keine Python/PyTorch-Umgebung meldet torch.cuda.is_available() = True.");

        if (installSupportPackageIfNeeded)
        {
            if (!chosen.SoundFile)
                await RunPipAsync(chosen.PythonPath, new[] { "install", "SoundFile" }, progress, token);
            progress?.Report("Python/Demucs/SoundFile geprüft.");
        }

        return _lastScan = new CudaScanResult(
            chosen.Cuda,
            driverFound,
            chosen.Device ?? string.Empty,
            chosen.Torch ?? string.Empty,
            chosen.CudaVersion ?? string.Empty,
            chosen.PythonPath);
    }

    /// <summary>
    /// Makes (or reuses) the private venv, upgrades pip, installs PyTorch CUDA builds in turn until
    /// one reports CUDA, then Demucs and SoundFile, and scans again for the result. torch and
    /// torchaudio stay below 2.9: from 2.9 on torchaudio saves through TorchCodec, which Demucs's
    /// torchaudio.save does not bring.
    /// </summary>
    public async Task<CudaScanResult> PreparePrivateCudaEnvironmentAsync(IProgress<string>? progress, CancellationToken token)
    {
        var python = PrivatePython;
        if (File.Exists(python))
        {
            progress?.Report("CUDA-Setup: Private MiKara-Python-Umgebung gefunden.");
        }
        else
        {
            string? basePython = null;
            foreach (var candidate in FindPythonCandidates(includePrivate: false))
            {
                if (await IsPython3Async(candidate, token))
                {
                    basePython = candidate;
                    break;
                }
            }
            if (basePython is null)
                throw new InvalidOperationException("Für die MiKara-CUDA-Umgebung wurde kein verwendbares Python 3 gefunden.");

            progress?.Report("CUDA-Setup: Erzeuge private MiKara-Python-Umgebung …");
            var created = await MediaToolService.RunProcessAsync(basePython, new[] { "-m", "venv", PrivateEnvironmentDirectory }, line => progress?.Report(line), token);
            if (created.ExitCode != 0 || !File.Exists(python))
                throw new InvalidOperationException(MediaToolService.WithDetails("Die private MiKara-Python-Umgebung konnte nicht erstellt werden.", created.Output));
        }

        progress?.Report("CUDA-Setup: Aktualisiere pip …");
        if (!await RunPipAsync(python, new[] { "install", "--upgrade", "pip" }, progress, token))
            throw new InvalidOperationException("pip konnte in der privaten MiKara-Umgebung nicht aktualisiert werden.");

        foreach (var index in TorchCudaIndexes)
        {
            progress?.Report($"CUDA-Setup: Versuche PyTorch {index} …");
            if (!await RunPipAsync(python, new[] { "install", "--upgrade", "torch<2.9", "torchaudio<2.9", "--index-url", $"https://download.pytorch.org/whl/{index}" }, progress, token))
                continue;
            var probe = await ProbeAsync(python, token);
            if (probe?.Cuda == true)
            {
                progress?.Report($"CUDA-Setup: PyTorch-CUDA aktiv ({index}).");
                break;
            }
            // pip --upgrade keeps a newer local build such as +cu128 over the next index's +cu126, so
            // the build goes first; the last one stays, so that Demucs does not pull in unpinned torch.
            if (index != TorchCudaIndexes[^1])
                await RunPipAsync(python, new[] { "uninstall", "-y", "torch", "torchaudio" }, progress, token);
        }

        progress?.Report("CUDA-Setup: Installiere Demucs + SoundFile in der privaten Umgebung …");
        if (!await RunPipAsync(python, new[] { "install", "demucs", "SoundFile" }, progress, token))
            throw new InvalidOperationException("Demucs/SoundFile konnten in der privaten MiKara-CUDA-Umgebung nicht installiert werden.");

        return await ScanCudaAsync(progress, token);
    }

    /// <summary>
    /// Runs Demucs (two stems, htdemucs) on the song in the scanned environment, on CUDA when it
    /// has it. The stems are workDir/htdemucs/&lt;name&gt;/no_vocals.wav and vocals.wav.
    /// </summary>
    public async Task<StemSeparationResult> SeparateVocalsAsync(string originalPath, string workDir, IProgress<string>? progress, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath))
            throw new FileNotFoundException("Quelldatei fehlt.", originalPath);

        var media = new MediaToolService();
        progress?.Report("Quelle: " + Path.GetFileName(originalPath));
        var scan = _lastScan?.PythonPath is not null ? _lastScan : await ScanCudaAsync(progress, token, installSupportPackageIfNeeded: true);
        if (scan.PythonPath is null)
            throw new InvalidOperationException("Keine verwendbare Python/PyTorch-Umgebung gefunden.");

        Directory.CreateDirectory(workDir);
        const string stemName = "mikara_input";
        var analysisWav = Path.Combine(workDir, stemName + ".wav");
        await media.CreateAnalysisWavAsync(originalPath, analysisWav, progress, token);
        progress?.Report("Analyse-WAV bereit: " + analysisWav);

        var device = scan.CudaAvailable ? "cuda" : "cpu";
        progress?.Report("Demucs-Gerät: " + device);
        progress?.Report("Demucs: Trenne Gesang und Instrumental …");
        var run = await MediaToolService.RunProcessAsync(
            scan.PythonPath,
            new[] { "-m", "demucs", "--two-stems", "vocals", "-n", "htdemucs", "-d", device, "-o", workDir, analysisWav },
            line => progress?.Report(line),
            token,
            media.ToolsFirstOnPath());
        if (run.ExitCode != 0)
            throw new InvalidOperationException(MediaToolService.WithDetails("Demucs-Trennung fehlgeschlagen.", run.Output));

        var stemDirectory = Path.Combine(workDir, "htdemucs", stemName);
        var instrumental = Path.Combine(stemDirectory, "no_vocals.wav");
        var vocals = Path.Combine(stemDirectory, "vocals.wav");
        if (!File.Exists(instrumental) || !File.Exists(vocals))
            throw new FileNotFoundException("Demucs-Ausgabedateien wurden nicht gefunden.", stemDirectory);

        var instrumentalInfo = await media.ProbeAudioAsync(instrumental, token);
        progress?.Report($"Instrumental geprüft: {instrumentalInfo.Duration:mm\\:ss} · {instrumentalInfo.Channels} Kanäle");
        var vocalInfo = await media.ProbeAudioAsync(vocals, token);
        progress?.Report($"Vocal-Referenz geprüft: {vocalInfo.Duration:mm\\:ss} · {vocalInfo.Channels} Kanäle");
        return new StemSeparationResult(instrumental, vocals, scan.CudaAvailable);
    }

    private static async Task<bool> HasNvidiaDriverAsync(CancellationToken token)
    {
        try
        {
            var result = await MediaToolService.RunProcessAsync("nvidia-smi", new[] { "--query-gpu=name", "--format=csv,noheader" }, null, token);
            return result.ExitCode == 0 && result.Output.Any(line => !string.IsNullOrWhiteSpace(line));
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The private environment's interpreter first (when asked for and present), then each python
    /// executable found on PATH, without duplicates.
    /// </summary>
    private static List<string> FindPythonCandidates(bool includePrivate)
    {
        var candidates = new List<string>();
        if (includePrivate && File.Exists(PrivatePython))
            candidates.Add(PrivatePython);

        var names = OperatingSystem.IsWindows() ? new[] { "python.exe", "python3.exe" } : new[] { "python3", "python" };
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var name in names)
            {
                var path = Path.Combine(directory.Trim('"'), name);
                if (File.Exists(path) && !candidates.Contains(path, StringComparer.OrdinalIgnoreCase))
                    candidates.Add(path);
            }
        }
        return candidates;
    }

    /// <summary>
    /// Null when the interpreter does not start or prints no probe line.
    /// </summary>
    private static async Task<PythonProbe?> ProbeAsync(string python, CancellationToken token)
    {
        try
        {
            var result = await MediaToolService.RunProcessAsync(python, new[] { "-c", ProbeScript }, null, token);
            var line = result.Output.LastOrDefault(l => l.StartsWith("MIKARA_PROBE ", StringComparison.Ordinal));
            if (result.ExitCode != 0 || line is null)
                return null;
            using var json = JsonDocument.Parse(line["MIKARA_PROBE ".Length..]);
            var root = json.RootElement;
            string? Text(string name) => root.GetProperty(name).ValueKind == JsonValueKind.String ? root.GetProperty(name).GetString() : null;
            return new PythonProbe(python, Text("torch"), root.GetProperty("cuda").GetBoolean(), Text("cudaVersion"), Text("device"),
                root.GetProperty("demucs").GetBoolean(), root.GetProperty("soundfile").GetBoolean());
        }
        catch (Exception ex) when (ex is Win32Exception or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private static async Task<bool> IsPython3Async(string python, CancellationToken token)
    {
        try
        {
            var result = await MediaToolService.RunProcessAsync(python, new[] { "-c", "import sys; print(sys.version_info[0])" }, null, token);
            return result.ExitCode == 0 && result.Output.Any(line => line.Trim() == "3");
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs pip in the interpreter's environment with its output lines going to the progress.
    /// </summary>
    internal static async Task<bool> RunPipAsync(string python, IEnumerable<string> arguments, IProgress<string>? progress, CancellationToken token)
    {
        var result = await MediaToolService.RunProcessAsync(
            python,
            new[] { "-m", "pip" }.Concat(arguments).Concat(new[] { "--disable-pip-version-check" }),
            line => progress?.Report(line),
            token);
        return result.ExitCode == 0;
    }
}
