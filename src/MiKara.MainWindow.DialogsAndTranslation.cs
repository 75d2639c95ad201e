/*
 * Handles the four file entry points: importing a KaraFun file, opening a bare audio file, and
 * saving or opening a MiKara project. Before the current project is replaced, the UI state is
 * captured and written to the preferences. Imported and audio-only projects therefore start from
 * the user's last display and microphone settings via ApplyPreferencesToProject, while an opened
 * project keeps the settings stored in it. Each path then resets or derives the instrumental flag,
 * refreshes the UI and loads the preferred audio.
 */
using System;
using System.IO;
using System.Linq;
using MiKara.Models;
using MiKara.Services.Localization;
using MiKara.Services.Lyrics;
using MiKara.Services.Settings;
using Microsoft.Win32;
using System.Windows;

namespace MiKara;

public partial class MainWindow
{
    private async void ImportKfn_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = LocalizationService.Get("Dialogs.KfnImportTitle"), Filter = "KaraFun KFN|*.kfn|" + LocalizationService.Get("Common.AllFiles") + "|*.*" };
        if (dlg.ShowDialog(this) != true)
            return;

        try
        {
            // Runs before _project is replaced, so the outgoing project's settings reach the
            // preferences that ApplyPreferencesToProject later copies into the imported one.
            CaptureUiSettings();
            PersistApplicationSettings();
            AppendLog("KFN wird analysiert …");
            var result = await _kfn.ImportAsync(dlg.FileName);
            _project = result.Project;
            _currentProjectFilePath = null;

            // When there is no embedded or resolvable audio, the user may pick a file. Declining
            // keeps the text and timing but leaves the project with no playable audio.
            if (!_project.HasOriginal)
            {
                AppendLog("KFN verwendet eine externe Audiodatei. Die referenzierte Datei wurde nicht automatisch gefunden.");
                var audioDialog = new OpenFileDialog
                {
                    Title = LocalizationService.Get("Dialogs.ExternalAudioTitle"),
                    Filter = "Audio|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg|" + LocalizationService.Get("Common.AllFiles") + "|*.*",
                    InitialDirectory = Path.GetDirectoryName(dlg.FileName)
                };
                if (audioDialog.ShowDialog(this) == true)
                {
                    _project.OriginalAudioPath = audioDialog.FileName;
                    AppendLog("Externe KFN-Audiospur geladen: " + Path.GetFileName(audioDialog.FileName));
                }
                else
                {
                    AppendLog("KFN wurde ohne Audiospur geladen. Text und Timing bleiben erhalten; für die Wiedergabe die KFN bitte erneut importieren und die externe Audiodatei auswählen.");
                }
            }
            else if (!string.IsNullOrWhiteSpace(_project.OriginalAudioPath))
            {
                AppendLog("KFN-Audiospur gefunden: " + Path.GetFileName(_project.OriginalAudioPath));
            }

            // Imported projects take their display, mic, volume and output-folder settings from
            // the preferences, not from the file.
            ApplyPreferencesToProject(_project);
            // A fresh import has no stems yet, so playback starts on the original.
            _instrumentalActive = false;
            ApplyProjectToUi();
            LoadPreferredAudio();
            AppendLog($"KFN importiert: {_project.Lines.Count} Zeilen, {_project.Lines.Sum(x => x.Words.Count)} Wortzeitmarken.");
            foreach (var warning in result.Warnings)
            {
                // The importer's warning about missing embedded audio is dropped once an original
                // path is set, because the audio has been found or chosen.
                if (_project.HasOriginal && warning.Contains("keine eingebettete Audiodatei", StringComparison.OrdinalIgnoreCase))
                    continue;
                AppendLog("Hinweis: " + warning);
            }
        }
        catch (Exception ex)
        {
            ShowError("KFN-Import fehlgeschlagen", ex);
        }
    }

    private void OpenAudio_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = LocalizationService.Get("Dialogs.OpenAudioTitle"),
            Filter = "Audio|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg|" + LocalizationService.Get("Common.AllFiles") + "|*.*"
        };
        if (dlg.ShowDialog(this) != true)
            return;

        CaptureUiSettings();
        PersistApplicationSettings();
        _project = new KaraokeProject
        {
            Title = Path.GetFileNameWithoutExtension(dlg.FileName),
            SourcePath = dlg.FileName,
            OriginalAudioPath = dlg.FileName
        };
        _currentProjectFilePath = null;
        ApplyPreferencesToProject(_project);
        _instrumentalActive = false;
        ApplyProjectToUi();
        LoadPreferredAudio();
        AppendLog("Audio geladen. Als Nächstes kann 'Gesang trennen / Karaoke' verwendet werden.");
    }

    private async void SaveMika_Click(object sender, RoutedEventArgs e)
    {
        // Saving reuses the last project path. Only a first save asks for a file, defaulting to
        // the archive format and the sanitized title.
        var destination = _currentProjectFilePath;
        if (string.IsNullOrWhiteSpace(destination))
        {
            var dlg = new SaveFileDialog
            {
                Title = LocalizationService.Get("Dialogs.SaveProjectTitle"),
                Filter = LocalizationService.Get("Dialogs.SaveArchive") + "|*.mika|" + LocalizationService.Get("Dialogs.SaveWork") + "|*.mik",
                FileName = SanitizeFileName(GetDisplayProjectTitle()) + ".mika"
            };
            if (dlg.ShowDialog(this) != true)
                return;
            destination = dlg.FileName;
        }

        try
        {
            CaptureUiSettings();
            await _mika.SaveAsync(_project, destination);
            // The path is remembered only after SaveAsync succeeds, so a failed save keeps the
            // previous target.
            _currentProjectFilePath = destination;
            _project.SourcePath = destination;
            PersistApplicationSettings();
            AppendLog("Projekt gespeichert: " + destination);
        }
        catch (Exception ex)
        {
            ShowError("Speichern fehlgeschlagen", ex);
        }
    }

    private async void OpenMika_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = LocalizationService.Get("Dialogs.OpenProjectTitle"),
            Filter = $"{LocalizationService.Get("Dialogs.OpenProjects")}|*.mika;*.mik|{LocalizationService.Get("Dialogs.OpenArchive")}|*.mika|{LocalizationService.Get("Dialogs.OpenWork")}|*.mik"
        };
        if (dlg.ShowDialog(this) != true)
            return;

        try
        {
            CaptureUiSettings();
            PersistApplicationSettings();
            // Unlike import, no preferences are applied, so the loaded project's own display and
            // mic settings win. The instrumental is used only if the project prefers it and
            // actually has one.
            var loaded = await _mika.LoadAsync(dlg.FileName);
            _project = loaded;
            _currentProjectFilePath = dlg.FileName;
            _instrumentalActive = _project.Playback.PreferInstrumental && _project.HasInstrumental;
            ApplyProjectToUi();
            LoadPreferredAudio();
            AppendLog("MiKara-Projekt geöffnet.");
        }
        catch (Exception ex)
        {
            ShowError("Öffnen fehlgeschlagen", ex);
        }
    }
}
