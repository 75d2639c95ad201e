/*
 * Results of the stem service: what the CUDA scan found (driver, the chosen Python environment and
 * its PyTorch), and the two files a vocal separation produced.
 */
namespace MiKara.Services.Stems;

/// <summary>
/// PythonPath is the interpreter the scan chose, or null when no environment has PyTorch and
/// Demucs; the lyric recognition runs in the same one.
/// </summary>
public sealed record CudaScanResult(
    bool CudaAvailable,
    bool NvidiaDriverFound,
    string DeviceName,
    string TorchVersion,
    string TorchCudaVersion,
    string? PythonPath);

public sealed record StemSeparationResult(string InstrumentalPath, string VocalPath, bool UsedCuda);
