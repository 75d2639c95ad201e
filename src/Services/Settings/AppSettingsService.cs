/*
 * Stores user preferences as indented, camel-cased JSON in a settings file under the per-user
 * local application data folder. Load never throws: a missing, unreadable or malformed file, or a
 * file holding JSON null, returns fresh defaults. Save creates the folder if needed and writes
 * through a temporary file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiKara.Models;

namespace MiKara.Services.Settings;

/// <summary>
/// These initializers are the first-start defaults. They also fill any property missing from an
/// older settings file, because deserialization only overwrites the properties present in the JSON.
/// </summary>
public sealed class AppSettingsData
{
    public KaraokeDisplaySettings Display { get; set; } = new();
    public MicrophoneSettings Microphone { get; set; } = new();
    public double PlaybackVolume { get; set; } = 0.9;
    public RecordingBackingMode PreferredRecordingBackingMode { get; set; }
    public string RecordingOutputDirectory { get; set; } = string.Empty;
    public bool RecordingIncludeEffects { get; set; } = true;
    public string LanguageCode { get; set; } = "de";
}

public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _settingsPath;

    public AppSettingsService()
    {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiKara");
        _settingsPath = Path.Combine(directory, "settings.json");
    }

    public AppSettingsData Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new AppSettingsData();
            }

            string json = File.ReadAllText(_settingsPath);
            return JsonSerializer.Deserialize<AppSettingsData>(json, JsonOptions) ?? new AppSettingsData();
        }
        catch
        {
            return new AppSettingsData();
        }
    }

    public void Save(AppSettingsData settings)
    {
        string? directory = Path.GetDirectoryName(_settingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string tempPath = _settingsPath + ".tmp";
        string json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(tempPath, json);
        // The JSON is written to a sibling .tmp file first and then moved over the target. A crash
        // while writing therefore leaves the previous settings file intact rather than a truncated
        // one.
        File.Move(tempPath, _settingsPath, overwrite: true);
    }
}
