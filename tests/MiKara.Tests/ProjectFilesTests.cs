/*
 * Jobs 4, 5 and 18 without MP3: preferences saved and loaded back, a malformed settings file read
 * as defaults, a .mik work file saved and opened with its lines, settings and external paths, and
 * a package without project.json rejected.
 */
using System.IO.Compression;
using MiKara.Models;
using MiKara.Services.Project;
using MiKara.Services.Settings;

namespace MiKara.Tests;

/// <summary>
/// These tests need no ffmpeg: settings go to the data folder that TestEnvironment sets, and .mik
/// files keep their audio outside the package.
/// </summary>
public class ProjectFilesTests
{
    /// <summary>
    /// The test relies on the settings service reading this file under DataHome, which
    /// TestEnvironment sets as XDG_DATA_HOME.
    /// </summary>
    private static string SettingsPath => Path.Combine(TestEnvironment.DataHome, "MiKara", "settings.json");

    [Fact]
    public void PreferencesRoundTripAndMalformedFileGivesDefaults()
    {
        var service = new AppSettingsService();
        // Each value differs from the defaults checked below, for example "en" against "de" and
        // 0.4 against 0.9, so the round trip cannot pass by falling back to defaults.
        var saved = new AppSettingsData
        {
            LanguageCode = "en",
            PlaybackVolume = 0.4,
            PreferredRecordingBackingMode = RecordingBackingMode.Original,
            RecordingOutputDirectory = "/takes"
        };
        // The nested Display and Microphone objects are set too, so the round trip covers them as
        // well as the top-level fields.
        saved.Display.BackgroundMode = KaraokeBackgroundMode.GalaxyDrift;
        saved.Display.MalePendingTextColor = "#FF010203";
        saved.Microphone.EchoEnabled = true;
        service.Save(saved);

        // A fresh service instance reads from the file, so nothing held by the instance that saved
        // can make the check pass.
        var loaded = new AppSettingsService().Load();
        Assert.Equal("en", loaded.LanguageCode);
        Assert.Equal(0.4, loaded.PlaybackVolume);
        Assert.Equal(RecordingBackingMode.Original, loaded.PreferredRecordingBackingMode);
        Assert.Equal("/takes", loaded.RecordingOutputDirectory);
        Assert.Equal(KaraokeBackgroundMode.GalaxyDrift, loaded.Display.BackgroundMode);
        Assert.Equal("#FF010203", loaded.Display.MalePendingTextColor);
        Assert.True(loaded.Microphone.EchoEnabled);

        // Writing invalid JSON over the saved file means Load must give defaults instead of
        // throwing.
        File.WriteAllText(SettingsPath, "{ not json");
        var defaults = new AppSettingsService().Load();
        Assert.Equal("de", defaults.LanguageCode);
        Assert.Equal(0.9, defaults.PlaybackVolume);
        // The expected defaults are "de", 0.9 and a text size of 44.
        Assert.Equal(44, defaults.Display.TextSize);
    }

    [Fact]
    public async Task WorkFileKeepsLinesSettingsAndExistingPaths()
    {
        var folder = TestEnvironment.NewTempDirectory("mik");
        var original = TestEnvironment.WriteWav(Path.Combine(folder, "song.wav"), 0.2, 2, (f, _) => TestEnvironment.Tone(f, 440));
        var take = TestEnvironment.WriteWav(Path.Combine(folder, "take.wav"), 0.2, 1, (f, _) => TestEnvironment.Tone(f, 220));
        // InstrumentalAudioPath names a file that is never written, and after loading it is
        // expected to be null, while the existing original keeps its path.
        var project = new KaraokeProject
        {
            Title = "Lied",
            Artist = "Band",
            OriginalAudioPath = original,
            InstrumentalAudioPath = Path.Combine(folder, "gone.wav"),
            ReferenceLyricsText = "Hallo Welt",
            LyricsMode = LyricsAcquisitionMode.SuppliedText
        };
        // The line sets no times of its own, yet after loading it starts at 1000 and ends at 2100,
        // the first word's start and the last word's end.
        project.Lines.Add(new LyricLine
        {
            Text = "Hallo Welt",
            Voice = VocalRole.Female,
            Words = { new LyricWord { Text = "Hallo", StartMs = 1000, EndMs = 1400, Locked = true }, new LyricWord { Text = "Welt", StartMs = 1500, EndMs = 2100 } }
        });
        project.Playback.GlobalLyricOffsetMs = 250;
        project.Display.FontFamily = "Arial";
        project.Microphone.ReverbEnabled = true;
        project.VocalTakes.Add(new VocalTake { Name = "Take 1", FilePath = take, SongStartPositionMs = 500, BackingMode = RecordingBackingMode.Instrumental });
        // The .mik extension is expected to keep external paths unchanged, unlike the .mika
        // archive, which carries its own audio.
        var destination = Path.Combine(folder, "projekt.mik");

        var mika = new MikaPackageService();
        await mika.SaveAsync(project, destination);
        var loaded = await mika.LoadAsync(destination);

        Assert.Equal("Lied", loaded.Title);
        Assert.Equal("Band", loaded.Artist);
        // The original keeps its exact path, so no copy or MP3 conversion took place.
        Assert.Equal(original, loaded.OriginalAudioPath);
        Assert.Null(loaded.InstrumentalAudioPath);
        Assert.Equal(LyricsAcquisitionMode.SuppliedText, loaded.LyricsMode);
        var line = Assert.Single(loaded.Lines);
        Assert.Equal(VocalRole.Female, line.Voice);
        Assert.Equal(new[] { "Hallo", "Welt" }, line.Words.Select(w => w.Text));
        Assert.Equal(1000, line.StartMs);
        Assert.Equal(2100, line.EndMs);
        // Only the first word was locked, so this checks that the flag stays on that word.
        Assert.True(line.Words[0].Locked);
        Assert.Equal(250, loaded.Playback.GlobalLyricOffsetMs);
        Assert.Equal("Arial", loaded.Display.FontFamily);
        Assert.True(loaded.Microphone.ReverbEnabled);
        var loadedTake = Assert.Single(loaded.VocalTakes);
        // The take keeps its given path as well, along with its start position and backing mode.
        Assert.Equal(take, loadedTake.FilePath);
        Assert.Equal(500, loadedTake.SongStartPositionMs);
        Assert.Equal(RecordingBackingMode.Instrumental, loadedTake.BackingMode);
    }

    [Fact]
    public async Task PackageWithoutManifestIsRejected()
    {
        var path = Path.Combine(TestEnvironment.NewTempDirectory("nomanifest"), "leer.mika");
        // The archive holds a single empty audio entry and no project.json.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            zip.CreateEntry("audio/original.mp3");

        // Loading must fail with InvalidDataException and this exact message, not with an error
        // about the missing audio.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new MikaPackageService().LoadAsync(path));
        Assert.Equal("project.json fehlt in der .mika-Datei.", error.Message);
    }
}
