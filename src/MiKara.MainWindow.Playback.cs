/*
 * Transport controls and the periodic UI refresh. Play and toggle load the preferred track on
 * demand. The 50 ms tick mirrors the player position into the slider and labels, stops an active
 * recording at the song end, and keeps the timeline scrolled to the playhead while playing. The
 * timeline scrollbar and zoom slider drive the GPU timeline's view, and _updatingTimelineControls
 * breaks the loop when code writes those controls back from the GPU's metrics.
 */
using System;
using MiKara.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiKara;

public partial class MainWindow
{
    private void Play_Click(object sender, RoutedEventArgs e)
    {
        EnsureAudioLoaded();
        _player.Play();
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => _player.Pause();

    private void Stop_Click(object sender, RoutedEventArgs e) => _player.Stop();

    /// <summary>
    /// Shared by Space in the window, the lyrics view and the timeline; with no loadable audio it
    /// does nothing.
    /// </summary>
    private void TogglePlayback()
    {
        EnsureAudioLoaded();
        if (!_player.IsLoaded)
            return;

        if (_player.IsPlaying)
            _player.Pause();
        else
            _player.Play();
    }

    private void SwitchAudioSource_Click(object sender, RoutedEventArgs e)
    {
        if (!_project.HasInstrumental)
        {
            System.Windows.MessageBox.Show(this, LocalizationService.Get("Main.NoInstrumental"), "MiKara", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Flips between original and instrumental, reloads with autoplay, and stores the choice so
        // the project reopens on the same source.
        _instrumentalActive = !_instrumentalActive;
        var path = _instrumentalActive ? _project.InstrumentalAudioPath : _project.OriginalAudioPath;
        _player.Load(path, autoPlay: true);
        AudioSourceButton.Content = _instrumentalActive ? LocalizationService.Get("Main.Instrumental") : LocalizationService.Get("Common.Original");
        _project.Playback.PreferInstrumental = _instrumentalActive;
    }

    private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips the ValueChanged raised while the XAML initial value is set, before the window is
        // loaded.
        if (!IsLoaded) return;
        _player.Volume = (float)e.NewValue;
        _project.Playback.Volume = e.NewValue;
    }

    /// <summary>
    /// While this is true, the tick leaves the slider alone so it does not fight the drag; the seek
    /// happens once, on mouse up.
    /// </summary>
    private void PositionSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e) => _draggingPosition = true;

    private void PositionSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_player.IsLoaded)
            _player.Seek(TimeSpan.FromSeconds(PositionSlider.Value));
        _draggingPosition = false;
    }

    private void UiTimer_Tick(object? sender, EventArgs e)
    {
        if (!_player.IsLoaded)
            return;

        if (!_draggingPosition)
        {
            PositionSlider.Maximum = Math.Max(1, _player.TotalTime.TotalSeconds);
            PositionSlider.Value = _player.CurrentTime.TotalSeconds;
        }

        PositionText.Text = FormatTime(_player.CurrentTime);
        DurationText.Text = FormatTime(_player.TotalTime);

        StopRecordingAtSongEndIfNeeded();

        if (_player.IsPlaying)
        {
            var lyricTime = GetLyricPositionMs();
            _timelineGpu.EnsureTimeVisible(lyricTime, 0.82);
            SyncTimelineScrollBarToGpu();
        }
    }

    /// <summary>
    /// Stops the take within 25 ms of the end while playing, or within 250 ms when the player has
    /// already stopped there. Example: 180000 ms total and 179980 ms current pass the first check.
    /// _recordingAutoStopIssued limits this to one stop request per take.
    /// </summary>
    private void StopRecordingAtSongEndIfNeeded()
    {
        if (_recordingAutoStopIssued || !_microphone.IsRecording || _activeRecordingSession is null)
            return;
        if (!_player.IsLoaded)
            return;

        var totalMs = _player.TotalTime.TotalMilliseconds;
        var currentMs = _player.CurrentTime.TotalMilliseconds;
        if (totalMs <= 0)
            return;

        // Stop the recording very close to the song end so
        // the captured vocal follows the song instead of ending with its gap.
        var reachedSongEnd = currentMs >= totalMs - 25.0;
        var endedWhileStopped = !_player.IsPlaying && currentMs >= totalMs - 250.0;
        if (!reachedSongEnd && !endedWhileStopped)
            return;

        _recordingAutoStopIssued = true;
        TakeInfoText.Text = LocalizationService.Get("Main.EndRecording");
        AppendLog("Titelende erreicht – Gesangsaufnahme wird automatisch gestoppt.");
        _microphone.StopRecording();
    }

    private void TimelineScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored while code is writing the scrollbar, so a programmatic update does not reset the
        // view.
        if (_updatingTimelineControls || !IsLoaded)
            return;
        _timelineGpu.SetView(e.NewValue, TimelineZoomSlider.Value);
    }

    private void TimelineZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Same feedback guard; a zoom change also alters the visible span, so the scroll range is
        // recalculated.
        if (_updatingTimelineControls || !IsLoaded)
            return;
        _timelineGpu.SetView(TimelineScrollBar.Value, e.NewValue);
        UpdateTimelineScrollRange();
    }

    /// <summary>
    /// The scroll range is in ms, with the maximum equal to total minus visible duration. Example:
    /// 240000 total and 30000 visible give a maximum of 210000, a 24000 ms page and a 2400 ms step,
    /// with floors of 1000 and 250 ms.
    /// </summary>
    private void UpdateTimelineScrollRange()
    {
        if (!IsLoaded)
            return;
        _updatingTimelineControls = true;
        try
        {
            var visible = _timelineGpu.VisibleDurationMs;
            var maxScroll = Math.Max(0, _timelineGpu.TotalDurationMs - visible);
            TimelineScrollBar.Maximum = maxScroll;
            TimelineScrollBar.LargeChange = Math.Max(1000, visible * 0.8);
            TimelineScrollBar.SmallChange = Math.Max(250, visible * 0.08);
            TimelineScrollBar.ViewportSize = Math.Max(1, visible);
            TimelineScrollBar.Value = Math.Clamp(_timelineGpu.ViewStartMs, 0, maxScroll);
        }
        finally
        {
            _updatingTimelineControls = false;
        }
    }

    /// <summary>
    /// Follows the GPU view during playback and skips changes under 1 ms to avoid needless updates.
    /// </summary>
    private void SyncTimelineScrollBarToGpu()
    {
        if (!IsLoaded)
            return;
        var value = Math.Clamp(_timelineGpu.ViewStartMs, TimelineScrollBar.Minimum, TimelineScrollBar.Maximum);
        if (Math.Abs(TimelineScrollBar.Value - value) < 1.0)
            return;
        _updatingTimelineControls = true;
        try { TimelineScrollBar.Value = value; }
        finally { _updatingTimelineControls = false; }
    }

}
