/*
 * Times lyrics against the isolated vocal stem with OpenAI Whisper. It runs in the Python
 * environment that StemSeparationService's scan picks (CUDA when there is one, else the CPU with a
 * smaller model) and installs Whisper there once if it is missing. A small script of its own loads
 * the model, transcribes with word timestamps and writes the result as JSON. Without reference
 * text each Whisper segment becomes a line; with it, the reference lines are the lines and each of
 * their words takes the time of the recognised word it matches, the rest spread between matches.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using MiKara.Models;
using MiKara.Services.Stems;
using MiKara.Services.Tools;

namespace MiKara.Services.Lyrics;

public sealed class LyricsRecognitionService
{
    private const string CudaModel = "medium";
    private const string CpuModel = "base";
    /// <summary>
    /// How many recognised words past the last match a reference word may match, so that one word
    /// the singer left out cannot pull the rest of the alignment far ahead.
    /// </summary>
    private const int MatchLookahead = 8;

    /// <summary>
    /// Arguments: output JSON, audio, model name, device, prompt file (may be empty).
    /// </summary>
    private const string TranscribeScript = """
import json, sys
out_path, audio_path, model_name, device, prompt_path = sys.argv[1:6]
prompt = None
if prompt_path:
    with open(prompt_path, encoding="utf-8") as handle:
        prompt = handle.read().strip() or None
print("MIKARA_MODEL_LOADING", flush=True)
import whisper
model = whisper.load_model(model_name, device=device)
print("MIKARA_TRANSCRIBING", flush=True)
result = model.transcribe(audio_path, word_timestamps=True, initial_prompt=prompt, fp16=(device == "cuda"), verbose=None)
segments = [{"text": s.get("text", ""), "words": [{"word": w["word"], "start": float(w["start"]), "end": float(w["end"])} for w in s.get("words", [])]} for s in result.get("segments", [])]
with open(out_path, "w", encoding="utf-8") as handle:
    json.dump({"language": result.get("language") or "", "text": result.get("text") or "", "segments": segments}, handle, ensure_ascii=False)
""";

    private readonly StemSeparationService _stems = new();
    private bool _whisperInstallAttempted;

    private sealed record WhisperWord(string Text, double StartMs, double EndMs);

    public async Task<LyricsRecognitionResult> RecognizeAsync(string vocalPath, string? referenceText, IProgress<string>? progress, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(vocalPath) || !File.Exists(vocalPath))
            throw new FileNotFoundException("Die isolierte Gesangsspur wurde nicht gefunden.", vocalPath);

        var scan = await _stems.ScanCudaAsync(progress, token);
        if (scan.PythonPath is null)
            throw new InvalidOperationException("MiKara konnte keine verwendbare Python-/PyTorch-Umgebung für die Texterkennung finden.");
        if (!scan.CudaAvailable)
            progress?.Report("Texterkennung: keine CUDA-Python-Umgebung gefunden – CPU-Fallback.");

        await EnsureWhisperAsync(scan.PythonPath, progress, token);

        var model = scan.CudaAvailable ? CudaModel : CpuModel;
        var work = Path.Combine(Path.GetTempPath(), "MiKara", "Whisper", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var scriptPath = Path.Combine(work, "mikara_whisper.py");
            var outputPath = Path.Combine(work, "result.json");
            var promptPath = string.Empty;
            await File.WriteAllTextAsync(scriptPath, TranscribeScript, token);
            if (!string.IsNullOrWhiteSpace(referenceText))
            {
                promptPath = Path.Combine(work, "prompt.txt");
                await File.WriteAllTextAsync(promptPath, referenceText, token);
            }

            progress?.Report("Beim ersten Start wird das Sprachmodell einmalig heruntergeladen. Danach bleibt es lokal gespeichert.");
            progress?.Report($"Texterkennung: Whisper-Modell {model} wird vorbereitet …");
            (int ExitCode, List<string> Output) run;
            try
            {
                run = await MediaToolService.RunProcessAsync(
                    scan.PythonPath,
                    new[] { scriptPath, outputPath, vocalPath, model, scan.CudaAvailable ? "cuda" : "cpu", promptPath },
                    line => progress?.Report(line),
                    token,
                    new MediaToolService().ToolsFirstOnPath());
            }
            catch (Win32Exception)
            {
                throw new InvalidOperationException("Python konnte für die Texterkennung nicht gestartet werden.");
            }
            if (run.ExitCode != 0)
                throw new InvalidOperationException(MediaToolService.WithDetails("Whisper konnte die Gesangsspur nicht auswerten.", run.Output));

            var (language, transcript, segments) = ReadResult(outputPath);
            var recognized = segments.SelectMany(s => s).ToList();
            if (recognized.Count == 0)
                throw new InvalidDataException("Whisper hat in der Gesangsspur keine Wörter mit Zeitmarken erkannt.");

            List<LyricLine> lines;
            var referenceWords = 0;
            var matched = 0;
            if (string.IsNullOrWhiteSpace(referenceText))
            {
                progress?.Report("Automatische Erkennung: Textzeilen werden aus den erkannten Wortzeiten aufgebaut …");
                lines = segments
                    .Where(segment => segment.Count > 0)
                    .Select(segment => BuildLine(segment.Select(w => new LyricWord { Text = w.Text, StartMs = w.StartMs, EndMs = w.EndMs })))
                    .ToList();
            }
            else
            {
                progress?.Report("Originaltext: erkannte Wortzeiten werden gegen den eingefügten Text ausgerichtet …");
                (lines, referenceWords, matched) = AlignReference(referenceText, recognized);
            }

            var global = 0;
            for (var i = 0; i < lines.Count; i++)
            {
                lines[i].Index = i;
                foreach (var word in lines[i].Words)
                    word.GlobalIndex = global++;
            }

            progress?.Report($"Texterkennung fertig: {lines.Count} Zeilen · {global} Wörter · Sprache {language}");
            return new LyricsRecognitionResult(lines, language, transcript, scan.CudaAvailable, model, recognized.Count, referenceWords, matched);
        }
        finally
        {
            try
            {
                Directory.Delete(work, recursive: true);
            }
            catch
            {
                // Temporäre Whisper-Dateien dürfen das Ergebnis nicht verhindern.
            }
        }
    }

    /// <summary>
    /// Installs openai-whisper into the environment when `import whisper` fails there, at most once
    /// per service.
    /// </summary>
    private async Task EnsureWhisperAsync(string python, IProgress<string>? progress, CancellationToken token)
    {
        if (await CanImportWhisperAsync(python, token))
        {
            progress?.Report("Texterkennung: OpenAI Whisper ist installiert.");
            return;
        }
        if (_whisperInstallAttempted)
            throw new InvalidOperationException("OpenAI Whisper konnte nicht installiert werden.");

        _whisperInstallAttempted = true;
        progress?.Report("Texterkennung: OpenAI Whisper wird einmalig installiert …");
        if (!await StemSeparationService.RunPipAsync(python, new[] { "install", "openai-whisper" }, progress, token))
            throw new InvalidOperationException("OpenAI Whisper konnte nicht installiert werden.");
        if (!await CanImportWhisperAsync(python, token))
            throw new InvalidOperationException("OpenAI Whisper wurde installiert, kann aber nicht geladen werden.");
    }

    private static async Task<bool> CanImportWhisperAsync(string python, CancellationToken token)
    {
        try
        {
            return (await MediaToolService.RunProcessAsync(python, new[] { "-c", "import whisper" }, null, token)).ExitCode == 0;
        }
        catch (Win32Exception)
        {
            throw new InvalidOperationException("Python konnte für die Texterkennung nicht gestartet werden.");
        }
    }

    /// <summary>
    /// Reads the script's JSON: language, transcript and the timed words of each segment (times in
    /// ms, blank words dropped, spaces trimmed).
    /// </summary>
    private static (string Language, string Transcript, List<List<WhisperWord>> Segments) ReadResult(string path)
    {
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var root = json.RootElement;
            var segments = root.GetProperty("segments").EnumerateArray()
                .Select(segment => segment.GetProperty("words").EnumerateArray()
                    .Select(word => new WhisperWord(
                        word.GetProperty("word").GetString()?.Trim() ?? string.Empty,
                        word.GetProperty("start").GetDouble() * 1000.0,
                        word.GetProperty("end").GetDouble() * 1000.0))
                    .Where(word => word.Text.Length > 0)
                    .ToList())
                .ToList();
            return (root.GetProperty("language").GetString() ?? string.Empty, (root.GetProperty("text").GetString() ?? string.Empty).Trim(), segments);
        }
        catch (Exception ex) when (ex is JsonException or IOException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("Whisper hat kein gültiges Ergebnis geliefert.");
        }
    }

    /// <summary>
    /// Each reference word is looked for in order among the next recognised words; a match takes
    /// that word's times and is Locked. Unmatched words are spread evenly between their nearest
    /// matched neighbours, and before the first or after the last match over the rest of the
    /// recognised span.
    /// </summary>
    private static (List<LyricLine> Lines, int ReferenceWords, int Matched) AlignReference(string referenceText, List<WhisperWord> recognized)
    {
        var referenceLines = referenceText
            .Replace("\r\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(text => new LyricWord { Text = text }).ToList())
            .Where(words => words.Count > 0)
            .ToList();
        var words = referenceLines.SelectMany(w => w).ToList();
        var normalizedRecognized = recognized.Select(w => Normalize(w.Text)).ToList();

        var next = 0;
        var matched = 0;
        foreach (var word in words)
        {
            var key = Normalize(word.Text);
            if (key.Length == 0)
                continue;
            for (var j = next; j < Math.Min(recognized.Count, next + MatchLookahead); j++)
            {
                if (normalizedRecognized[j] != key)
                    continue;
                word.StartMs = recognized[j].StartMs;
                word.EndMs = recognized[j].EndMs;
                word.Locked = true;
                matched++;
                next = j + 1;
                break;
            }
        }

        var spanStart = recognized.Min(w => w.StartMs);
        var spanEnd = recognized.Max(w => w.EndMs);
        for (var i = 0; i < words.Count;)
        {
            if (words[i].Locked)
            {
                i++;
                continue;
            }
            var runEnd = i;
            while (runEnd < words.Count && !words[runEnd].Locked)
                runEnd++;
            var from = i > 0 ? words[i - 1].EndMs : spanStart;
            var to = runEnd < words.Count ? words[runEnd].StartMs : spanEnd;
            var slot = Math.Max(0, to - from) / (runEnd - i);
            for (var k = i; k < runEnd; k++)
            {
                words[k].StartMs = from + slot * (k - i);
                words[k].EndMs = words[k].StartMs + slot;
            }
            i = runEnd;
        }

        return (referenceLines.Select(BuildLine).ToList(), words.Count, matched);
    }

    private static LyricLine BuildLine(IEnumerable<LyricWord> words)
    {
        var line = new LyricLine { Voice = VocalRole.Mixed, Words = words.ToList() };
        line.Text = string.Join(" ", line.Words.Select(w => w.Text));
        return line;
    }

    /// <summary>
    /// Lower case letters and digits only, accents removed: "Schöne," gives "schone".
    /// </summary>
    private static string Normalize(string text)
    {
        var builder = new StringBuilder();
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (char.IsLetterOrDigit(c))
                builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }
}
