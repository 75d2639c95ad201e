/*
 * Runs the take life cycle. Record_Click asks for options, makes sure the mic is running, and
 * loads the backing track the take should hear at the current position. It then saves a session
 * snapshot and starts a dry WAV capture in the local cache. When the mic service reports the stop,
 * OnTakeStopped pauses playback, restores the user's previous track, renders the final mix from
 * the snapshot and adds a VocalTake, falling back to the dry file if rendering fails. The rest of
 * the file maps project state into the main controls and loads the preferred audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiKara.Models;
using MiKara.Services.Project;
using System.Windows;
using System.Windows.Media;

namespace MiKara;

public partial class MainWindow
{
    /// <summary>
    /// The same button stops a running take; while a previous take is still rendering, it refuses
    /// to start a new one.
    /// </summary>
    private void Record_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_renderingTake)
            {
                AppendLog("Der vorherige Take wird noch gespeichert.");
                return;
            }

            if (_microphone.IsRecording)
            {
                _microphone.StopRecording();
                return;
            }

            // Rendering options must take the current UI controls into account
            // even if the user has changed hall/chorus/echo but not unfocused
            // a slider or checkbox yet.
            ApplyMicEffects();

            // The options start from a copy of the mic settings plus the last saved backing mode
            // and effects choice.
            var options = new RecordingOptionsWindow(
                _project.HasInstrumental,
                _project.HasOriginal,
                CloneMicrophoneSettings(_project.Microphone),
                _project.RecordingOutputDirectory,
                _preferences.PreferredRecordingBackingMode,
                _preferences.RecordingIncludeEffects)
            {
                Owner = this
            };
            var optionsAccepted = options.ShowDialog();
            if (optionsAccepted != true)
                return;

            // Starts the mic on the selected device if needed; any exception lands in the catch
            // below, and no session is created.
            EnsureSelectedMicrophoneActive(startIfStopped: true);

            // This is the position before any track switch; the backing is loaded at the same
            // point so the take lines up with the song.
            var playerReferenceMs = _player.IsLoaded
                ? _player.CurrentTime.TotalMilliseconds
                : 0d;
            var songStartPositionMs = playerReferenceMs;

            var previousAudioPath = _player.CurrentPath;
            var previousInstrumentalActive = _instrumentalActive;
            var backing = options.SelectedBackingMode;

            // backingPath is what the mixer places under the voice; it is null for VoiceOnly.
            var backingPath = backing switch
            {
                RecordingBackingMode.Instrumental => _project.InstrumentalAudioPath,
                RecordingBackingMode.Original => _project.OriginalAudioPath,
                _ => null
            };

            // VoiceOnly is specified to use the instrumental. If that's not present, use the
            // original file so the playback still has a consistent reference position.
            var playerBackingPath = backing == RecordingBackingMode.VoiceOnly
                ? (_project.HasInstrumental ? _project.InstrumentalAudioPath : _project.OriginalAudioPath)
                : backingPath;

            if (!string.IsNullOrWhiteSpace(playerBackingPath) && File.Exists(playerBackingPath))
            {
                // A full-path, case-insensitive compare leaves an already playing file as it is
                // instead of reloading and seeking it.
                var alreadyLoaded = !string.IsNullOrWhiteSpace(_player.CurrentPath)
                    && string.Equals(Path.GetFullPath(_player.CurrentPath!), Path.GetFullPath(playerBackingPath), StringComparison.OrdinalIgnoreCase);
                if (!alreadyLoaded)
                {
                    _player.Load(playerBackingPath, autoPlay: false);
                    _player.Seek(TimeSpan.FromMilliseconds(playerReferenceMs));
                }

                // Do not switch the persisted instrumental toggle to the hidden
                // recording backing. Keep the status-line state untouched so the
                // user's chosen online presentation source stays intact.
                AudioSourceButton.Content = _project.HasInstrumental && string.Equals(Path.GetFullPath(playerBackingPath), Path.GetFullPath(_project.InstrumentalAudioPath), StringComparison.OrdinalIgnoreCase)
                    ? LocalizationService.Get("Main.Instrumental")
                    : LocalizationService.Get("Common.Original");
            }
            else
            {
                // Without a usable backing file, the preferred track is used and the start
                // position is read again from the player.
                EnsureAudioLoaded();
                songStartPositionMs = _player.IsLoaded
                    ? _player.CurrentTime.TotalMilliseconds
                    : playerReferenceMs;
            }

            // The chosen folder is created if missing and stored in the project and the
            // preferences, together with the backing mode and effects choice.
            var outputDir = options.SelectedOutputDirectory;
            Directory.CreateDirectory(outputDir);
            _project.RecordingOutputDirectory = outputDir;
            _preferences.RecordingOutputDirectory = outputDir;
            _preferences.PreferredRecordingBackingMode = options.SelectedBackingMode;
            _preferences.RecordingIncludeEffects = options.IncludeEffects;

            var projectTitle = SanitizeFileName(GetDisplayProjectTitle());
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // The final name is MiKara_<title>_<timestamp>.mp3, made unique within the folder; the
            // dry WAV reuses the same stem plus a GUID.
            var destinationPath = BuildUniqueFilePath(outputDir, $"MiKara_{projectTitle}_{timestamp}", ".mp3");
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiKara", "Cache", "Recordings");
            Directory.CreateDirectory(cacheDir);
            // The raw vocal take is captured as PCM WAV and rendered to
            // the final file after the song end / recording stop.
            var dryRecordingPath = Path.Combine(
                cacheDir,
                Path.GetFileNameWithoutExtension(destinationPath) + "_dry_" + Guid.NewGuid().ToString("N") + ".wav");

            PersistApplicationSettings();

            // The session is created before StartRecording, because OnTakeStopped treats a stop
            // without a session as nothing to render.
            _activeRecordingSession = new ActiveRecordingSession(
                destinationPath,
                backing,
                options.IncludeEffects,
                backingPath,
                songStartPositionMs,
                CloneMicrophoneSettings(_project.Microphone),
                previousAudioPath,
                previousInstrumentalActive);
            // Reset for each take so the song-end stop can fire again.
            _recordingAutoStopIssued = false;
            _microphone.StartRecording(dryRecordingPath);

            // Playback starts together with the capture if it is not already running.
            if (_player.IsLoaded && !_player.IsPlaying)
                _player.Play();

            RecordButton.Content = LocalizationService.Get("Main.RecordStop");
            TakeInfoText.Text = LocalizationService.Get("Main.RecordingRunning");
            AppendLog("Gesangsaufnahme gestartet: " + DescribeRecordingMode(options.SelectedBackingMode, options.IncludeEffects) + ".");
            AppendLog("Aufnahmeordner: " + outputDir);
        }
        catch (Exception ex)
        {
            // On failure the user's track is restored and no session is kept, so a later stop
            // event renders nothing.
            if (_activeRecordingSession is not null)
                RestoreAudioSourceAfterRecording(_activeRecordingSession);
            _activeRecordingSession = null;
            ShowError("Aufnahme konnte nicht gestartet werden", ex);
        }
    }

    /// <summary>
    /// Receives the dry WAV path. The session is taken and cleared first, so the same stop cannot
    /// render twice.
    /// </summary>
    private async void OnTakeStopped(string path)
    {
        var session = _activeRecordingSession;
        _activeRecordingSession = null;
        _recordingAutoStopIssued = false;
        if (session is null)
        {
            RecordButton.Content = LocalizationService.Get("Main.Record");
            return;
        }

        // The user's track is restored before rendering, so the UI shows the normal source while
        // the mix is built.
        _player.Pause();
        RestoreAudioSourceAfterRecording(session);

        _renderingTake = true;
        RecordButton.IsEnabled = false;
        RecordButton.Content = LocalizationService.Get("Main.RecordSaving");
        TakeInfoText.Text = LocalizationService.Get("Main.TakeMixing");

        var finalPath = session.FinalPath;
        var renderSucceeded = false;
        try
        {
            var progress = new Progress<string>(AppendLog);
            // Renders from the session snapshot with the project volume; the default token means
            // the render cannot be cancelled.
            await _recordingMixer.RenderAsync(
                path,
                finalPath,
                session.BackingPath,
                session.BackingMode,
                session.IncludeEffects,
                session.MicrophoneSnapshot,
                session.SongStartPositionMs,
                _project.Playback.Volume,
                progress,
                default);
            renderSucceeded = true;
        }
        catch (Exception ex)
        {
            AppendLog("Mix konnte nicht gerendert werden: " + ex.Message);
            AppendLog("Der trockene Gesangstake bleibt erhalten und wird als Take übernommen.");
            // On failure the dry WAV becomes the take file and is recorded as VoiceOnly without
            // effects.
            finalPath = path;
        }
        finally
        {
            _renderingTake = false;
            RecordButton.IsEnabled = true;
            RecordButton.Content = LocalizationService.Get("Main.Record");
        }

        // Take names count up from the current number of takes, e.g. the third take is named Take
        // 3.
        _project.VocalTakes.Add(new VocalTake
        {
            Name = $"Take {_project.VocalTakes.Count + 1}",
            FilePath = finalPath,
            DryFilePath = path,
            SongStartPositionMs = session.SongStartPositionMs,
            LatencyOffsetMs = session.MicrophoneSnapshot.LatencyOffsetMs,
            BackingMode = renderSucceeded ? session.BackingMode : RecordingBackingMode.VoiceOnly,
            EffectsIncluded = renderSucceeded && session.IncludeEffects
        });
        TakeInfoText.Text = LocalizationService.Format(_project.VocalTakes.Count == 1 ? "Main.TakeCountOne" : "Main.TakeCountMany", _project.VocalTakes.Count);
        AppendLog(renderSucceeded
            ? "Take gespeichert: " + DescribeRecordingMode(session.BackingMode, session.IncludeEffects) + " · " + finalPath
            : "Trockener Gesangs-Take gespeichert: " + path);
    }

    /// <summary>
    /// Keeps the position reached during recording when the previous track is reloaded; errors are
    /// logged, not thrown.
    /// </summary>
    private void RestoreAudioSourceAfterRecording(ActiveRecordingSession session)
    {
        try
        {
            var restoreMs = _player.IsLoaded ? _player.CurrentTime.TotalMilliseconds : session.SongStartPositionMs;
            _instrumentalActive = session.PreviousInstrumentalActive;
            if (!string.IsNullOrWhiteSpace(session.PreviousAudioPath) && File.Exists(session.PreviousAudioPath))
            {
                var alreadyLoaded = !string.IsNullOrWhiteSpace(_player.CurrentPath)
                    && string.Equals(Path.GetFullPath(_player.CurrentPath!), Path.GetFullPath(session.PreviousAudioPath), StringComparison.OrdinalIgnoreCase);
                if (!alreadyLoaded)
                {
                    _player.Load(session.PreviousAudioPath, autoPlay: false);
                    _player.Seek(TimeSpan.FromMilliseconds(restoreMs));
                }
            }
            AudioSourceButton.Content = _instrumentalActive ? LocalizationService.Get("Main.Instrumental") : LocalizationService.Get("Common.Original");
        }
        catch (Exception ex)
        {
            AppendLog("Wiedergabequelle nach Aufnahme konnte nicht wiederhergestellt werden: " + ex.Message);
        }
    }


    /// <summary>
    /// Maps peak amplitude to dBFS and the meter to the range −60 to 0 dB. Example: 0.5 gives −6.0
    /// dB, a meter value of 0.90 and gold; 1.0 gives 0 dB, a full meter and orange-red. Zero or
    /// near zero shows −∞ and an empty meter.
    /// </summary>
    private void UpdatePeak(float peak)
    {
        double db = peak <= 0.00001f ? double.NegativeInfinity : 20.0 * Math.Log10(peak);
        double value = double.IsNegativeInfinity(db) ? 0 : Math.Clamp((db + 60.0) / 60.0, 0, 1);
        MicMeter.Value = value;
        PeakText.Text = double.IsNegativeInfinity(db) ? "-∞ dB" : $"{db:+0.0;-0.0;0.0} dB";
        MicMeter.Foreground = db > -3
            ? System.Windows.Media.Brushes.OrangeRed
            : db > -12 ? System.Windows.Media.Brushes.Gold : new SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 231, 255));
    }

    /// <summary>
    /// Copies the whole project into the main controls. The mic controls are set under
    /// _applyingMicSettings so their handlers do not push half-updated values, and ApplyMicEffects
    /// then applies the complete set once. The volume slider is set outside that guard, so
    /// VolumeChanged also sets the player volume.
    /// </summary>
    private void ApplyProjectToUi()
    {
        if (!IsLoaded)
            return;

        ProjectTitleText.Text = GetDisplayProjectTitle();
        ProjectInfoText.Text = _project.Lines.Count > 0
            ? LocalizationService.Format("Main.ProjectInfo", _project.Lines.Count, _project.Lines.Sum(l => l.Words.Count))
            : _project.HasOriginal ? Path.GetFileName(_project.OriginalAudioPath) : LocalizationService.Get("Main.NoFileLoaded");

        VolumeSlider.Value = _project.Playback.Volume;
        _applyingMicSettings = true;
        try
        {
            if (MicDeviceCombo.ItemsSource is IEnumerable<MicDeviceItem> devices)
            {
                var matchingDevice = devices.FirstOrDefault(d => d.DeviceNumber == _project.Microphone.DeviceNumber);
                if (matchingDevice is not null)
                    MicDeviceCombo.SelectedItem = matchingDevice;
            }

            MonitorCheck.IsChecked = _project.Microphone.Monitoring;
            MicGainSlider.Value = _project.Microphone.InputGain;
            ReverbCheck.IsChecked = _project.Microphone.ReverbEnabled;
            // Project mix values run from 0 to 1 and are shown as percent.
            ReverbSlider.Value = Math.Clamp(_project.Microphone.ReverbMix * 100, 0, 100);
            ChorusCheck.IsChecked = _project.Microphone.ChorusEnabled;
            ChorusSlider.Value = Math.Clamp(_project.Microphone.ChorusMix * 100, 0, 100);
            EchoCheck.IsChecked = _project.Microphone.EchoEnabled;
            EchoMixSlider.Value = Math.Clamp(_project.Microphone.EchoMix * 100, 0, 100);
            EchoDelaySlider.Value = Math.Clamp(_project.Microphone.EchoDelayMs, 60.0, 900.0);
            EchoFeedbackSlider.Value = Math.Clamp(_project.Microphone.EchoFeedback * 100, 0, 70);
        }
        finally
        {
            _applyingMicSettings = false;
        }
        ApplyMicEffects();

        TakeInfoText.Text = LocalizationService.Format(_project.VocalTakes.Count == 1 ? "Main.TakeCountOne" : "Main.TakeCountMany", _project.VocalTakes.Count);
        AudioSourceButton.Content = _instrumentalActive ? LocalizationService.Get("Main.Instrumental") : LocalizationService.Get("Common.Original");
        LoadDisplaySettingsToControls();
        _lyricsGpu.SetProject(_project, fastRestart: true);
        _timelineGpu.SetProject(_project);
        UpdateTimelineScrollRange();
    }

    /// <summary>
    /// Plays the instrumental only when it is active and present, otherwise the original. A missing
    /// file leaves the player unchanged, and the volume is set before loading.
    /// </summary>
    private void LoadPreferredAudio()
    {
        var preferred = _instrumentalActive && _project.HasInstrumental
            ? _project.InstrumentalAudioPath
            : _project.OriginalAudioPath;

        if (!string.IsNullOrWhiteSpace(preferred) && File.Exists(preferred))
        {
            _player.Volume = (float)_project.Playback.Volume;
            _player.Load(preferred, autoPlay: false);
            PositionSlider.Maximum = Math.Max(1, _player.TotalTime.TotalSeconds);
            DurationText.Text = FormatTime(_player.TotalTime);
        }
    }

    private void EnsureAudioLoaded()
    {
        if (_player.IsLoaded)
            return;

        LoadPreferredAudio();
    }

    /// <summary>
    /// Pulls the live control state into the project before it is saved or replaced.
    /// </summary>
    private void CaptureUiSettings()
    {
        if (MicDeviceCombo?.SelectedItem is MicDeviceItem selectedDevice)
            _project.Microphone.DeviceNumber = selectedDevice.DeviceNumber;
        _project.Microphone.Monitoring = MonitorCheck?.IsChecked == true;
        ApplyMicEffects();
        ApplyDisplaySettingsFromControls();
    }
}
