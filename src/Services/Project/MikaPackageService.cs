/*
 * Saves a karaoke project as a zip package with a project.json manifest, and loads it back. When
 * the destination ends in .mika, the song tracks and recorded takes are embedded; non-MP3 audio is
 * first encoded to MP3 in a per-save temporary folder. For any other extension, only the external
 * file paths go into the manifest. Saving builds the package in a .tmp file beside the destination
 * and moves it into place only after the manifest is written. Loading extracts embedded entries
 * into a fresh cache folder and otherwise falls back to external paths that still exist, so the
 * returned project refers only to files on disk.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using MiKara.Models;
using MiKara.Services.Tools;

namespace MiKara.Services.Project;

public sealed class MikaPackageService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// This is the shape of project.json. The *Entry properties name zip entries for embedded
    /// audio, and an empty or null entry means nothing was embedded. The External* properties keep
    /// the file paths used when audio was referenced instead.
    /// </summary>
    private sealed class Manifest
    {
        public string Format { get; set; } = "MiKara";
        public string Version { get; set; } = "0.1";
        public string Title { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string ReferenceLyricsText { get; set; } = string.Empty;
        public LyricsAcquisitionMode LyricsMode { get; set; }
        public List<LyricLine> Lines { get; set; } = new();
        public PlaybackSettings Playback { get; set; } = new();
        public MicrophoneSettings Microphone { get; set; } = new();
        public KaraokeDisplaySettings Display { get; set; } = new();
        public string OriginalAudioEntry { get; set; } = string.Empty;
        public string InstrumentalAudioEntry { get; set; } = string.Empty;
        public string VocalReferenceEntry { get; set; } = string.Empty;
        public string? ExternalOriginalPath { get; set; }
        public string? ExternalInstrumentalPath { get; set; }
        public string? ExternalVocalReferencePath { get; set; }
        public string RecordingOutputDirectory { get; set; } = string.Empty;
        public List<TakeManifest> Takes { get; set; } = new();
    }

    /// <summary>
    /// Describes one take. Depending on the save mode, either Entry and DryEntry (embedded) or
    /// ExternalPath and ExternalDryPath (referenced) are filled.
    /// </summary>
    private sealed class TakeManifest
    {
        public string Name { get; set; } = string.Empty;
        public string Entry { get; set; } = string.Empty;
        public string? ExternalPath { get; set; }
        public RecordingBackingMode BackingMode { get; set; } = RecordingBackingMode.VoiceOnly;
        public DateTime CreatedUtc { get; set; }
        public double SongStartPositionMs { get; set; }
        public double LatencyOffsetMs { get; set; }
        public string? DryEntry { get; set; }
        public string? ExternalDryPath { get; set; }
        public bool EffectsIncluded { get; set; }
    }

    public async Task SaveAsync(KaraokeProject project, string destination, CancellationToken token = default)
    {
        // Any leftover .tmp from an earlier failed save is removed first. The stream below opens
        // with FileMode.CreateNew, which fails if that file already exists.
        string tempPath = destination + ".tmp";
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        var manifest = new Manifest
        {
            Title = project.Title,
            Artist = project.Artist,
            ReferenceLyricsText = project.ReferenceLyricsText,
            LyricsMode = project.LyricsMode,
            Lines = project.Lines,
            Playback = project.Playback,
            Microphone = project.Microphone,
            Display = project.Display,
            RecordingOutputDirectory = project.RecordingOutputDirectory
        };

        // Only a .mika extension embeds audio, and its case is ignored. For example, "song.MIKA"
        // embeds the audio, while "song.zip" records external paths only.
        bool mergeTakeTracksIntoMp3 = string.Equals(Path.GetExtension(destination), ".mika", StringComparison.OrdinalIgnoreCase);
        string? transcodeDirectory = null;

        try
        {
            using (var fileStream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                81920,
                useAsync: true))
            using (var zip = new ZipArchive(fileStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                if (mergeTakeTracksIntoMp3)
                {
                    // Each save gets its own GUID-named folder for transcoded files, so separate
                    // saves never share temporary files. The finally block below deletes the
                    // folder.
                    transcodeDirectory = Path.Combine(Path.GetTempPath(), "MiKara", "MikaSave", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(transcodeDirectory);
                    // Lazy defers creating the media tool service until a non-MP3 source actually
                    // needs encoding. A project whose audio is all MP3 never constructs it.
                    var mediaTools = new Lazy<MediaToolService>(() => new MediaToolService());

                    // A blank or missing track returns null here. The load path treats a null
                    // entry name the same as an empty one.
                    manifest.OriginalAudioEntry = await AddAudioAsMp3Async(zip, project.OriginalAudioPath, "audio/original.mp3", transcodeDirectory, mediaTools, token);
                    manifest.InstrumentalAudioEntry = await AddAudioAsMp3Async(zip, project.InstrumentalAudioPath, "audio/instrumental.mp3", transcodeDirectory, mediaTools, token);
                    manifest.VocalReferenceEntry = await AddAudioAsMp3Async(zip, project.VocalReferencePath, "audio/vocals.mp3", transcodeDirectory, mediaTools, token);

                    int takeIndex = 1;
                    // Takes whose recorded file is gone are dropped. takeIndex counts only the
                    // kept takes, so entries are numbered take_001, take_002 and so on without
                    // gaps.
                    foreach (var take in project.VocalTakes.Where(t => File.Exists(t.FilePath)))
                    {
                        string? entry = await AddAudioAsMp3Async(zip, take.FilePath, $"recordings/take_{takeIndex:000}.mp3", transcodeDirectory, mediaTools, token);
                        string? dryEntry = null;
                        // The dry version is embedded only if it exists and is a different file
                        // from the main take (paths compared ignoring case). This avoids storing
                        // the same audio twice; otherwise DryEntry stays null.
                        if (!string.IsNullOrWhiteSpace(take.DryFilePath) &&
                            File.Exists(take.DryFilePath) &&
                            !string.Equals(take.DryFilePath, take.FilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            dryEntry = await AddAudioAsMp3Async(zip, take.DryFilePath, $"recordings/take_{takeIndex:000}_dry.mp3", transcodeDirectory, mediaTools, token);
                        }

                        // If encoding returned no entry, Entry becomes empty. ExternalPath is null
                        // here too, so on load such a take can be neither extracted nor found, and
                        // it is skipped.
                        manifest.Takes.Add(new TakeManifest
                        {
                            Name = take.Name,
                            Entry = entry ?? string.Empty,
                            ExternalPath = null,
                            DryEntry = dryEntry,
                            ExternalDryPath = null,
                            CreatedUtc = take.CreatedUtc,
                            SongStartPositionMs = take.SongStartPositionMs,
                            LatencyOffsetMs = take.LatencyOffsetMs,
                            BackingMode = take.BackingMode,
                            EffectsIncluded = take.EffectsIncluded
                        });
                        takeIndex++;
                    }
                }
                else
                {
                    // External paths are stored as given, even when null or pointing to a missing
                    // file. LoadAsync checks whether each file exists when the project is opened.
                    manifest.ExternalOriginalPath = project.OriginalAudioPath;
                    manifest.ExternalInstrumentalPath = project.InstrumentalAudioPath;
                    manifest.ExternalVocalReferencePath = project.VocalReferencePath;

                    int takeIndex = 1;
                    foreach (var take in project.VocalTakes.Where(t => File.Exists(t.FilePath)))
                    {
                        // ExternalDryPath is recorded as given, even when it is null, missing or
                        // the same as FilePath.
                        manifest.Takes.Add(new TakeManifest
                        {
                            Name = take.Name,
                            Entry = string.Empty,
                            ExternalPath = take.FilePath,
                            DryEntry = null,
                            ExternalDryPath = take.DryFilePath,
                            CreatedUtc = take.CreatedUtc,
                            SongStartPositionMs = take.SongStartPositionMs,
                            LatencyOffsetMs = take.LatencyOffsetMs,
                            BackingMode = take.BackingMode,
                            EffectsIncluded = take.EffectsIncluded
                        });
                        takeIndex++;
                    }
                }

                // The manifest is written last because the entry names it records are only known
                // once every audio entry has been added.
                var manifestEntry = zip.CreateEntry("project.json", CompressionLevel.Optimal);
                await using (var jsonStream = manifestEntry.Open())
                {
                    await JsonSerializer.SerializeAsync(jsonStream, manifest, JsonOptions, token);
                }
            }

            // This runs after the using blocks have disposed the zip, which writes its central
            // directory. Only a complete package ever replaces the destination.
            File.Move(tempPath, destination, overwrite: true);
        }
        catch
        {
            // On any failure the partial .tmp is removed and the original exception is rethrown.
            // An existing destination file is left unchanged.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Originalfehler nicht durch Cleanup-Fehler verdecken.
            }
            throw;
        }
        finally
        {
            // This runs on success and on failure. transcodeDirectory stays null for non-.mika
            // saves, so nothing is deleted in that case.
            if (!string.IsNullOrWhiteSpace(transcodeDirectory))
            {
                try
                {
                    if (Directory.Exists(transcodeDirectory))
                    {
                        Directory.Delete(transcodeDirectory, recursive: true);
                    }
                }
                catch
                {
                    // Temporäre MP3-Transcodate dürfen das gesicherte Projekt nicht verhindern.
                }
            }
        }
    }

    /// <summary>
    /// Every load extracts into a new GUID-named folder under the local application data cache. The
    /// returned project's audio paths point into that folder, so they remain usable after the zip
    /// is closed.
    /// </summary>
    public async Task<KaraokeProject> LoadAsync(string path, CancellationToken token = default)
    {
        string cache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MiKara", "Cache", "Projects", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cache);

        using var zip = ZipFile.OpenRead(path);
        var manifestEntry = zip.GetEntry("project.json")
            ?? throw new InvalidDataException("project.json fehlt in der .mika-Datei.");

        Manifest? manifest;
        await using (var stream = manifestEntry.Open())
        {
            manifest = await JsonSerializer.DeserializeAsync<Manifest>(stream, JsonOptions, token);
        }

        // The format name is compared ignoring case. A null manifest (JSON null) is rejected here
        // as well.
        if (manifest == null || !string.Equals(manifest.Format, "MiKara", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Ungültige MiKara-Projektdatei.");
        }

        // An embedded entry takes priority over an external path. The external path is used only
        // if that file still exists; otherwise the track is null.
        string? original = Extract(zip, manifest.OriginalAudioEntry, cache) ?? ExistingPath(manifest.ExternalOriginalPath);
        string? instrumental = Extract(zip, manifest.InstrumentalAudioEntry, cache) ?? ExistingPath(manifest.ExternalInstrumentalPath);
        string? vocalReference = Extract(zip, manifest.VocalReferenceEntry, cache) ?? ExistingPath(manifest.ExternalVocalReferencePath);

        // The ?? fallbacks cover manifests whose JSON sets these properties to null explicitly,
        // since deserialization passes such nulls through.
        var project = new KaraokeProject
        {
            Title = manifest.Title,
            Artist = manifest.Artist,
            ReferenceLyricsText = manifest.ReferenceLyricsText ?? string.Empty,
            LyricsMode = manifest.LyricsMode,
            SourcePath = path,
            OriginalAudioPath = original,
            InstrumentalAudioPath = instrumental,
            VocalReferencePath = vocalReference,
            Lines = manifest.Lines ?? new List<LyricLine>(),
            Playback = manifest.Playback ?? new PlaybackSettings(),
            Microphone = manifest.Microphone ?? new MicrophoneSettings(),
            Display = manifest.Display ?? new KaraokeDisplaySettings(),
            RecordingOutputDirectory = manifest.RecordingOutputDirectory ?? string.Empty
        };

        foreach (var takeInfo in manifest.Takes)
        {
            string? take = Extract(zip, takeInfo.Entry, cache) ?? ExistingPath(takeInfo.ExternalPath);
            string? dryTake = Extract(zip, takeInfo.DryEntry, cache) ?? ExistingPath(takeInfo.ExternalDryPath);
            // A take whose main audio can be neither extracted nor found is skipped. A missing dry
            // file only leaves DryFilePath null.
            if (take != null)
            {
                project.VocalTakes.Add(new VocalTake
                {
                    Name = takeInfo.Name,
                    FilePath = take,
                    DryFilePath = dryTake,
                    CreatedUtc = takeInfo.CreatedUtc,
                    SongStartPositionMs = takeInfo.SongStartPositionMs,
                    LatencyOffsetMs = takeInfo.LatencyOffsetMs,
                    BackingMode = takeInfo.BackingMode,
                    EffectsIncluded = takeInfo.EffectsIncluded
                });
            }
        }

        return project;
    }

    /// <summary>
    /// Returns the entry name on success, or null when the source path is blank or the file does
    /// not exist. MP3 sources are copied as they are; any other format is encoded to a temporary
    /// MP3 first. The entry is stored without compression, since MP3 data is already compressed.
    /// </summary>
    private static async Task<string?> AddAudioAsMp3Async(
        ZipArchive zip,
        string? sourcePath,
        string entryName,
        string transcodeDirectory,
        Lazy<MediaToolService> mediaTools,
        CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        string audioPath = sourcePath;
        bool createdTempFile = false;

        try
        {
            if (!string.Equals(Path.GetExtension(sourcePath), ".mp3", StringComparison.OrdinalIgnoreCase))
            {
                // The temporary name is the entry's file name with invalid characters replaced,
                // plus a GUID. For example, "audio/original.mp3" becomes "original_<guid>.mp3"
                // inside the transcode folder.
                string safeName = Path.GetFileNameWithoutExtension(entryName);
                foreach (char invalid in Path.GetInvalidFileNameChars())
                {
                    safeName = safeName.Replace(invalid, '_');
                }

                audioPath = Path.Combine(transcodeDirectory, $"{safeName}_{Guid.NewGuid():N}.mp3");
                await mediaTools.Value.EncodeMp3Async(sourcePath, audioPath, token: token);
                // createdTempFile is set only after encoding succeeds. If encoding throws, any
                // partial output is left for the transcode-folder deletion in SaveAsync.
                createdTempFile = true;
            }

            var zipEntry = zip.CreateEntry(entryName, CompressionLevel.NoCompression);
            await using (var input = new FileStream(
                audioPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                81920,
                useAsync: true))
            await using (var output = zipEntry.Open())
            {
                await input.CopyToAsync(output, 81920, token);
            }

            return entryName;
        }
        finally
        {
            // Only the transcoded copy is deleted here; the user's source file is never touched.
            if (createdTempFile)
            {
                try
                {
                    if (File.Exists(audioPath))
                    {
                        File.Delete(audioPath);
                    }
                }
                catch
                {
                    // Ein nicht löschbares temporäres MP3 darf das bereits erfolgreich
                    // geschriebene Projektpaket nicht nachträglich als fehlgeschlagen markieren.
                }
            }
        }
    }

    /// <summary>
    /// Returns the path only when it names an existing file, otherwise null.
    /// </summary>
    private static string? ExistingPath(string? path)
        => string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;

    /// <summary>
    /// Returns null for a blank or absent entry. Otherwise the file is extracted flat into the
    /// cache under its file name, overwriting any file there; for example,
    /// "recordings/take_001.mp3" becomes "&lt;cache&gt;/take_001.mp3".
    /// </summary>
    private static string? Extract(ZipArchive zip, string? entryName, string cache)
    {
        if (string.IsNullOrWhiteSpace(entryName))
        {
            return null;
        }

        var entry = zip.GetEntry(entryName);
        if (entry == null)
        {
            return null;
        }

        string fileName = Path.GetFileName(entryName);
        string destination = Path.Combine(cache, fileName);
        entry.ExtractToFile(destination, overwrite: true);
        return destination;
    }
}
