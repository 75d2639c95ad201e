/*
 * Job 3: .kfn files that the tests write, with the music embedded (plain or encrypted), beside the
 * file or missing, and files that are not KFN or are cut short.
 */
using System.Security.Cryptography;
using MiKara.Services.Kfn;

namespace MiKara.Tests;

/// <summary>
/// Builds KFN containers in memory with BuildKfn, writes them to temp folders and imports them with
/// KfnImporter. Every case uses the same two-line Song.ini; what varies is the header fields, the
/// music (embedded, beside the file or absent) and deliberately damaged bytes. The assertions cover
/// which title wins, how syllables join into timed words, where the audio ends up, the warnings and
/// the exact error messages.
/// </summary>
public class KfnImporterTests
{
    /// <summary>
    /// Slashes split words into syllables, and the Sync lists give one value per syllable, seven
    /// values for seven syllables. The expected word starts are these values times ten
    /// milliseconds; for example, Hal at 100 becomes 1000.
    /// </summary>
    private const string SongIni = "[General]\r\nTitle=Ini-Titel\r\nArtist=Ini-Band\r\nSource=1,I,song.wav\r\n[Eff1]\r\nID=51\r\nTextCount=2\r\n"
        + "Text0=Hal/lo schö/ne\r\nText1=Welt heu/te\r\nSyncCount=2\r\nSync0=100,130,160,190\r\nSync1=300,350,380\r\n";
    /// <summary>
    /// Used both as the FLID value in the header and as the AES-128 key for encrypted entries.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task EmbeddedMusicAndSyllablesBecomeTimedLines(bool encrypted)
    {
        var folder = TestEnvironment.NewTempDirectory("kfn");
        var music = File.ReadAllBytes(TestEnvironment.WriteWav(Path.Combine(folder, "source.wav"), 0.1, 2, (f, _) => TestEnvironment.Tone(f, 440)));
        var path = Path.Combine(folder, "lied.kfn");
        // The TITL and ARTS header fields are expected to win over Title and Artist in Song.ini.
        File.WriteAllBytes(path, BuildKfn(new[] { ("TITL", "Kopf-Titel"), ("ARTS", "Kopf-Band") }, files: new[] { ("Song.ini", 1, Encoding.UTF8.GetBytes(SongIni), false), ("song.wav", 2, music, encrypted) }));

        var result = await new KfnImporter().ImportAsync(path);
        var project = result.Project;

        Assert.Empty(result.Warnings);
        Assert.Equal("Kopf-Titel", project.Title);
        Assert.Equal("Kopf-Band", project.Artist);
        Assert.Equal(new[] { "Hallo schöne", "Welt heute" }, project.Lines.Select(l => l.Text));
        Assert.Equal("Hallo schöne" + Environment.NewLine + "Welt heute", project.ReferenceLyricsText);
        var words = project.Lines.SelectMany(l => l.Words).ToList();
        // Starts come from each word's first syllable. For the ends: schöne's last syllable at
        // 1900 plus one second gives 2900, which is before Welt at 3000, while heute is the last
        // word and gets 3800 plus 1000.
        Assert.Equal(new double[] { 1000, 1600, 3000, 3500 }, words.Select(w => w.StartMs));
        // Each word ends at the next word's start, but at most a second after its last syllable.
        Assert.Equal(new double[] { 1600, 2900, 3500, 4800 }, words.Select(w => w.EndMs));
        Assert.True(project.HasOriginal);
        // Encrypted content may carry padding, so this byte equality shows the extracted copy
        // keeps only the original length recorded in the file table.
        Assert.Equal(music, File.ReadAllBytes(project.OriginalAudioPath!));
        Assert.StartsWith(TestEnvironment.DataHome, project.OriginalAudioPath);
    }

    [Fact]
    public async Task MusicBesideTheFileIsUsedAndMissingMusicIsReported()
    {
        var folder = TestEnvironment.NewTempDirectory("kfnext");
        var path = Path.Combine(folder, "lied.kfn");
        File.WriteAllBytes(path, BuildKfn(files: new[] { ("Song.ini", 1, Encoding.UTF8.GetBytes(SongIni), false) }));
        var beside = TestEnvironment.WriteWav(Path.Combine(folder, "song.wav"), 0.1, 2, (f, _) => 0);

        var withBeside = await new KfnImporter().ImportAsync(path);
        Assert.Equal("Ini-Titel", withBeside.Project.Title);
        Assert.Equal(beside, withBeside.Project.OriginalAudioPath);
        Assert.Contains(withBeside.Warnings, w => w.Contains("keine eingebettete Audiodatei"));

        File.Delete(beside);
        var without = await new KfnImporter().ImportAsync(path);
        Assert.False(without.Project.HasOriginal);
        Assert.Null(without.Project.OriginalAudioPath);
        Assert.Contains(without.Warnings, w => w.Contains("keine eingebettete Audiodatei"));
        // Even with no music at all, both lyric lines are still imported.
        Assert.Equal(2, without.Project.Lines.Count);
    }

    [Fact]
    public async Task BrokenFilesFailWithTheirMessages()
    {
        var folder = TestEnvironment.NewTempDirectory("kfnbad");
        var complete = BuildKfn(files: new[] { ("Song.ini", 1, Encoding.UTF8.GetBytes(SongIni), false) });

        async Task<string> ImportFailure(byte[] content)
        {
            var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".kfn");
            File.WriteAllBytes(path, content);
            return (await Assert.ThrowsAsync<InvalidDataException>(() => new KfnImporter().ImportAsync(path))).Message;
        }

        Assert.Equal("Die Datei besitzt keinen KFNB-Dateikopf.", await ImportFailure(Encoding.ASCII.GetBytes("RIFF0000WAVE")));
        // Twenty bytes end inside the FLID value: 4 signature bytes, 4 tag bytes, 1 type byte, 4
        // length bytes, then 7 of the 16 key bytes. ENDH is therefore never reached.
        Assert.Equal("KFN-Headerende (ENDH) nicht gefunden.", await ImportFailure(complete[..20]));
        // Dropping the last ten bytes cuts into the Song.ini data, which is stored at the very
        // end.
        Assert.Equal("Unerwartetes KFN-Dateiende.", await ImportFailure(complete[..^10]));
        Assert.Equal("Song.ini wurde im KFN-Container nicht gefunden.", await ImportFailure(BuildKfn(files: new[] { ("song.wav", 2, new byte[8], false) })));
        // A name with a parent-folder step is rejected, even though its content is a valid
        // Song.ini.
        Assert.Equal("Ungültiger Dateiname in der KFN-Dateitabelle.", await ImportFailure(BuildKfn(files: new[] { ("../Song.ini", 1, Encoding.UTF8.GetBytes(SongIni), false) })));
    }

    /// <summary>
    /// Signature, the given text fields plus FLID, ENDH, the file table, then the data; an
    /// encrypted file is padded to 16 bytes and AES-128-ECB encrypted under FLID.
    /// </summary>
    private static byte[] BuildKfn((string Tag, string Value)[]? fields = null, (string Name, int Type, byte[] Data, bool Encrypted)[]? files = null)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("KFNB"u8.ToArray());
        foreach (var (tag, value) in (fields ?? Array.Empty<(string, string)>()).Append(("FLID", "")))
        {
            // FLID is appended after the given fields and carries Key instead of its empty value.
            var bytes = tag == "FLID" ? Key : Encoding.UTF8.GetBytes(value);
            writer.Write(Encoding.ASCII.GetBytes(tag));
            writer.Write((byte)2);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        writer.Write("ENDH"u8.ToArray());
        writer.Write((byte)1);
        // ENDH is followed by a type byte 1 and the int -1, with no value bytes, unlike the fields
        // above.
        writer.Write(-1);

        var stored = new List<byte[]>();
        writer.Write((files ?? Array.Empty<(string, int, byte[], bool)>()).Length);
        // Offsets count from the start of the data area, which follows the whole file table.
        var offset = 0;
        foreach (var (name, type, data, encrypted) in files ?? Array.Empty<(string, int, byte[], bool)>())
        {
            var content = data;
            if (encrypted)
            {
                using var aes = Aes.Create();
                aes.Key = Key;
                // Rounds up to whole AES blocks (17 bytes become 32) and fills the rest with
                // zeros, so ECB can run with PaddingMode.None.
                var padded = new byte[(data.Length + 15) / 16 * 16];
                data.CopyTo(padded, 0);
                content = aes.EncryptEcb(padded, PaddingMode.None);
            }
            var nameBytes = Encoding.UTF8.GetBytes(name);
            writer.Write(nameBytes.Length);
            writer.Write(nameBytes);
            writer.Write(type);
            // Both the unpadded length and the stored length are recorded, which lets a reader
            // drop the padding after decrypting.
            writer.Write(data.Length);
            writer.Write(offset);
            writer.Write(content.Length);
            writer.Write(encrypted ? 1 : 0);
            stored.Add(content);
            // Advances by the stored, possibly padded, length so that the next entry's offset
            // points past this one.
            offset += content.Length;
        }
        foreach (var content in stored)
            writer.Write(content);
        writer.Flush();
        return stream.ToArray();
    }
}
