/*
 * Imports a KaraFun .kfn container as a KaraokeProject. The container starts with "KFNB", then
 * tagged header fields up to ENDH, then a file table whose entries point into the data that
 * follows it; entries flagged as encrypted are AES-128 in ECB mode under the 16-byte FLID key.
 * Song.ini inside it holds the title, the artist, the music source and the lyric block: TextN
 * lines with words split by spaces and syllables by '/', and SyncN lines with one running list of
 * syllable start times in hundredths of a second. Embedded music is written into the local
 * application data cache; without it, a file of the source's name beside the .kfn is used.
 */
using System.Security.Cryptography;
using MiKara.Models;

namespace MiKara.Services.Kfn;

public sealed record KfnImportResult(KaraokeProject Project, IReadOnlyList<string> Warnings);

public sealed class KfnImporter
{
    private const int MusicFileType = 2;
    private const int EncryptedFlag = 1;
    /// <summary>
    /// A word ends when the next word starts, but at most this long after its last syllable starts,
    /// so a word before a pause does not stretch over the pause.
    /// </summary>
    private const double MaxLastSyllableMs = 1000;

    private sealed record KfnEntry(string Name, int Type, int Length, int Offset, int StoredLength, int Flags);

    public async Task<KfnImportResult> ImportAsync(string path, CancellationToken token = default)
    {
        var data = await File.ReadAllBytesAsync(path, token);
        var warnings = new List<string>();
        var reader = new KfnReader(data);

        if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "KFNB")
            throw new InvalidDataException("Die Datei besitzt keinen KFNB-Dateikopf.");
        reader.Position = 4;

        var textFields = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            while (true)
            {
                var tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var type = reader.ReadByte();
                if (type == 1)
                    reader.ReadInt32();
                else if (type == 2)
                    textFields[tag] = reader.ReadBytes(reader.ReadInt32());
                else
                    throw new EndOfStreamException();
                if (tag == "ENDH")
                    break;
            }
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("KFN-Headerende (ENDH) nicht gefunden.");
        }

        var entries = new List<KfnEntry>();
        try
        {
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0
                    || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new InvalidDataException("Ungültiger Dateiname in der KFN-Dateitabelle.");
                }
                entries.Add(new KfnEntry(name, reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
            }

            var dataStart = reader.Position;
            textFields.TryGetValue("FLID", out var key);
            byte[] ReadEntry(KfnEntry entry) => ExtractEntry(data, dataStart, entry, key);
            string HeaderText(string tag) => DecodeText(textFields.GetValueOrDefault(tag) ?? Array.Empty<byte>());

            var iniEntry = entries.FirstOrDefault(e => string.Equals(e.Name, "Song.ini", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("Song.ini wurde im KFN-Container nicht gefunden.");
            var ini = ParseIni(DecodeText(ReadEntry(iniEntry)));
            var sourceName = SourceFileName(Lookup(ini, "General", "Source") ?? HeaderText("SORC"));
            var musicEntry = entries.FirstOrDefault(e => e.Type == MusicFileType && string.Equals(e.Name, sourceName, StringComparison.OrdinalIgnoreCase))
                ?? entries.FirstOrDefault(e => e.Type == MusicFileType);

            var project = new KaraokeProject
            {
                Title = FirstNonBlank(HeaderText("TITL"), Lookup(ini, "General", "Title"), Path.GetFileNameWithoutExtension(path)),
                Artist = FirstNonBlank(HeaderText("ARTS"), Lookup(ini, "General", "Artist"), string.Empty),
                SourcePath = path,
                Lines = BuildLines(ini, warnings)
            };
            project.ReferenceLyricsText = string.Join(Environment.NewLine, project.Lines.Select(l => l.Text));

            if (musicEntry is not null)
            {
                var music = ReadEntry(musicEntry);
                var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiKara", "Cache", "Kfn", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(cache);
                project.OriginalAudioPath = Path.Combine(cache, musicEntry.Name);
                await File.WriteAllBytesAsync(project.OriginalAudioPath, music, token);
            }
            else
            {
                warnings.Add("Die KFN-Datei enthält keine eingebettete Audiodatei.");
                var external = string.IsNullOrWhiteSpace(sourceName) ? null : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty, sourceName);
                if (external is not null && File.Exists(external))
                    project.OriginalAudioPath = external;
            }

            return new KfnImportResult(project, warnings);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("Unerwartetes KFN-Dateiende.");
        }
    }

    /// <summary>
    /// Cuts an entry out of the data block and decrypts it when its flags say so; the decrypted
    /// block is padded to 16 bytes, so only its first Length bytes are the file.
    /// </summary>
    private static byte[] ExtractEntry(byte[] data, int dataStart, KfnEntry entry, byte[]? key)
    {
        var start = (long)dataStart + entry.Offset;
        if (entry.Offset < 0 || entry.StoredLength < 0 || entry.Length < 0 || start + entry.StoredLength > data.Length)
            throw new EndOfStreamException();
        var stored = data.AsSpan((int)start, entry.StoredLength).ToArray();
        if ((entry.Flags & EncryptedFlag) == 0)
            return stored;

        using var aes = Aes.Create();
        aes.Key = key ?? throw new EndOfStreamException();
        var plain = aes.DecryptEcb(stored, PaddingMode.None);
        if (entry.Length > plain.Length)
            throw new EndOfStreamException();
        return plain.AsSpan(0, entry.Length).ToArray();
    }

    /// <summary>
    /// Takes the lyric block (the first section with TextN keys): each non-blank text line becomes
    /// a line, each word takes the time of its first syllable from the running SyncN list.
    /// </summary>
    private static List<LyricLine> BuildLines(Dictionary<string, Dictionary<string, string>> ini, List<string> warnings)
    {
        var block = ini.Values.FirstOrDefault(section => section.Keys.Any(IsTextKey));
        var lines = new List<LyricLine>();
        if (block is null)
            return lines;

        var texts = block.Where(pair => IsTextKey(pair.Key)).OrderBy(pair => KeyNumber(pair.Key)).Select(pair => pair.Value);
        var times = block.Where(pair => pair.Key.StartsWith("Sync", StringComparison.OrdinalIgnoreCase) && KeyNumber(pair.Key) >= 0)
            .OrderBy(pair => KeyNumber(pair.Key))
            .SelectMany(pair => pair.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(value => int.TryParse(value, out var hundredths) ? hundredths * 10.0 : double.NaN)
            .Where(value => !double.IsNaN(value))
            .ToList();

        // Each word keeps the start of its first syllable and of its last one, which bounds its end.
        var timed = new List<(LyricLine Line, LyricWord Word, double LastSyllableMs)>();
        var syllable = 0;
        var untimedWords = 0;
        foreach (var text in texts)
        {
            var line = new LyricLine { Index = lines.Count, Voice = VocalRole.Mixed };
            foreach (var token in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var syllables = token.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (syllables.Length == 0)
                    continue;
                if (syllable + syllables.Length > times.Count)
                {
                    untimedWords++;
                    syllable += syllables.Length;
                    continue;
                }
                var word = new LyricWord { Text = string.Concat(syllables), StartMs = times[syllable] };
                timed.Add((line, word, times[syllable + syllables.Length - 1]));
                line.Words.Add(word);
                syllable += syllables.Length;
            }
            if (line.Words.Count == 0)
                continue;
            line.Text = string.Join(" ", line.Words.Select(w => w.Text));
            lines.Add(line);
        }

        for (var i = 0; i < timed.Count; i++)
        {
            var limit = timed[i].LastSyllableMs + MaxLastSyllableMs;
            var next = i + 1 < timed.Count ? timed[i + 1].Word.StartMs : double.MaxValue;
            timed[i].Word.EndMs = Math.Max(timed[i].Word.StartMs, Math.Min(limit, next));
        }

        var global = 0;
        foreach (var word in lines.SelectMany(l => l.Words))
            word.GlobalIndex = global++;
        if (untimedWords > 0)
            warnings.Add($"Song.ini: Wörter ohne Zeitmarken wurden ausgelassen: {untimedWords}");
        return lines;
    }

    private static bool IsTextKey(string key) => key.StartsWith("Text", StringComparison.OrdinalIgnoreCase) && KeyNumber(key) >= 0;

    /// <summary>
    /// The number after the four-letter prefix of TextN or SyncN, or -1 when there is none.
    /// </summary>
    private static int KeyNumber(string key) => key.Length > 4 && int.TryParse(key.AsSpan(4), out var number) ? number : -1;

    /// <summary>
    /// "1,I,song.mp3" names song.mp3: the part after the last comma.
    /// </summary>
    private static string SourceFileName(string source)
        => source.Split(',').Last().Trim().Replace('\\', '/').Split('/').Last();

    private static Dictionary<string, Dictionary<string, string>> ParseIni(string text)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        sections[string.Empty] = current;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var trimmed = line.Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                var name = trimmed[1..^1];
                if (!sections.TryGetValue(name, out current!))
                    sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            var separator = line.IndexOf('=');
            if (separator > 0)
                current[line[..separator].Trim()] = line[(separator + 1)..];
        }
        return sections;
    }

    private static string? Lookup(Dictionary<string, Dictionary<string, string>> ini, string section, string key)
        => ini.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value.Trim() : null;

    private static string FirstNonBlank(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

    /// <summary>
    /// UTF-8 (with or without BOM) where the bytes are valid UTF-8, otherwise Windows Latin-1.
    /// </summary>
    private static string DecodeText(byte[] bytes)
    {
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Little-endian reads that throw EndOfStreamException past the end of the data.
    /// </summary>
    private sealed class KfnReader
    {
        private readonly byte[] _data;

        public KfnReader(byte[] data) => _data = data;

        public int Position { get; set; }

        public byte[] ReadBytes(int count)
        {
            if (count < 0 || Position + (long)count > _data.Length)
                throw new EndOfStreamException();
            var bytes = _data.AsSpan(Position, count).ToArray();
            Position += count;
            return bytes;
        }

        public byte ReadByte() => ReadBytes(1)[0];

        public int ReadInt32() => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(ReadBytes(4));
    }
}
