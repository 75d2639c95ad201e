/*
 * Hosts the karaoke studio's main window state. It creates the audio, microphone, import, package,
 * separation, recognition, mixing and settings services once, holds the current KaraokeProject and
 * the saved preferences, and wires two OpenGL surfaces (lyrics preview and timeline) to the player
 * clock. Lyric time is always player time plus the project's global lyric offset. Every GPU and
 * microphone event is marshalled to the UI dispatcher before it touches controls or the project.
 * Preferences are loaded and applied to the empty starting project in the constructor, pushed into
 * the controls on Loaded, and saved on Closed before the services are disposed.
 */
using MiKara.Models;
using MiKara.Rendering;
using MiKara.Services.Audio;
using MiKara.Services.Kfn;
using MiKara.Services.Localization;
using MiKara.Services.Project;
using MiKara.Services.Stems;
using MiKara.Services.Lyrics;
using MiKara.Services.Settings;
using Microsoft.Win32;
using NAudio.Wave;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MiKara;

public partial class MainWindow : Window
{
    /// <summary>
    /// Services live as long as the window; the Closed handler disposes the microphone and the
    /// player.
    /// </summary>
    private readonly AudioPlayerService _player = new();
    private readonly MicrophoneService _microphone = new();
    private readonly KfnImporter _kfn = new();
    private readonly MikaPackageService _mika = new();
    private readonly StemSeparationService _stems = new();
    private readonly LyricsRecognitionService _lyricsRecognizer = new();
    private readonly RecordingMixService _recordingMixer = new();
    private readonly AppSettingsService _appSettings = new();

    /// <summary>
    /// Replaced as a whole on open or import; every handler reads this field, so it always works on
    /// the current project.
    /// </summary>
    private KaraokeProject _project = new();
    private AppSettingsData _preferences = new();
    private readonly DispatcherTimer _uiTimer;
    private readonly KaraokeGpuControl _lyricsGpu;
    private readonly TimelineGpuControl _timelineGpu;
    /// <summary>
    /// True when playback should use the instrumental stem rather than the original. A recording
    /// may play another file for a while without changing this flag.
    /// </summary>
    private bool _instrumentalActive;
    private bool _draggingPosition;
    /// <summary>
    /// Re-entrancy flags, set while code writes values into controls so that the matching change
    /// handlers skip their write-back.
    /// </summary>
    private bool _applyingDisplaySettings;
    private bool _applyingMicSettings;
    private bool _switchingMicDevice;
    private bool _updatingTimelineControls;
    /// <summary>
    /// Non-null while a separation or recognition run is active; pressing the same button again
    /// cancels the run instead of starting a second one.
    /// </summary>
    private CancellationTokenSource? _stemCts;
    private CancellationTokenSource? _lyricsCts;
    /// <summary>
    /// Set when a take starts and consumed by OnTakeStopped; null means the next RecordingStopped
    /// has nothing to render.
    /// </summary>
    private ActiveRecordingSession? _activeRecordingSession;
    private bool _renderingTake;
    /// <summary>
    /// Makes sure the song-end auto stop is requested only once per take.
    /// </summary>
    private bool _recordingAutoStopIssued;
    private string? _currentProjectFilePath;

    /// <summary>
    /// Window chrome saved on entering fullscreen preview and restored on leaving it.
    /// </summary>
    private bool _isPreviewFullscreen;
    private WindowStyle _savedWindowStyle;
    private ResizeMode _savedResizeMode;
    private WindowState _savedWindowState;
    private bool _savedTopmost;

    public MainWindow()
    {
        InitializeComponent();
        _preferences = _appSettings.Load();
        LocalizationService.SetLanguage(_preferences.LanguageCode);
        ApplyPreferencesToProject(_project);
        // OpenGL 3.3 core profile, rendering every frame without multisampling. Both surfaces
        // share these settings and are started here, before the controls that draw on them are
        // built.
        var glSettings = new OpenTK.Wpf.GLWpfControlSettings
        {
            MajorVersion = 3,
            MinorVersion = 3,
            Profile = OpenTK.Windowing.Common.ContextProfile.Core,
            RenderContinuously = true,
            UseDeviceDpi = true,
            Samples = 0,
            TransparentBackground = false
        };
        LyricsGpuSurface.Start(glSettings);
        TimelineGpuSurface.Start(glSettings);

        // The lyrics view pulls its clock and audio spectrum through delegates, so it always reads
        // live player state.
        _lyricsGpu = new KaraokeGpuControl(LyricsGpuSurface)
        {
            PositionProvider = GetLyricPositionMs,
            SpectrumProvider = _player.GetSpectrumSnapshot
        };
        // GPU control events are posted with BeginInvoke, so the handlers run later on the UI
        // thread rather than inside the control's own call.
        _lyricsGpu.FullscreenRequested += (_, _) => Dispatcher.BeginInvoke(new Action(TogglePreviewFullscreen));
        _lyricsGpu.EscapePressed += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isPreviewFullscreen)
                TogglePreviewFullscreen();
        }));
        _lyricsGpu.SpacePressed += (_, _) => Dispatcher.BeginInvoke(new Action(TogglePlayback));
        _lyricsGpu.RenderStatus += message => Dispatcher.BeginInvoke(new Action(() => AppendLog(message)));


        _timelineGpu = new TimelineGpuControl(TimelineGpuSurface)
        {
            PositionProvider = GetLyricPositionMs
        };
        _timelineGpu.SpacePressed += (_, _) => Dispatcher.BeginInvoke(new Action(TogglePlayback));
        _timelineGpu.SeekRequested += lyricTimeMs => Dispatcher.BeginInvoke(new Action(() => SeekFromTimeline(lyricTimeMs)));
        _timelineGpu.ViewMetricsChanged += (_, _) => Dispatcher.BeginInvoke(new Action(UpdateTimelineScrollRange));
        _timelineGpu.VoiceRoleChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() => AppendLog("Gesangsspur in der Timeline geändert.")));
        // After block edits on the timeline, indices and line texts are rebuilt and the reference
        // text is regenerated from them, so a later synchronisation aligns against the edited
        // wording.
        _timelineGpu.BlocksEdited += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            ReindexLyrics();
            _project.ReferenceLyricsText = string.Join(Environment.NewLine, _project.Lines.Select(l => l.Text));
            UpdateTimelineScrollRange();
            AppendLog("Timeline-Bearbeitung übernommen.");
        }));
        _timelineGpu.EditLineRequested += lineIndex => Dispatcher.BeginInvoke(new Action(() => OpenLyricsEditor(lineIndex)));
        _timelineGpu.RenderStatus += message => Dispatcher.BeginInvoke(new Action(() => AppendLog(message)));

        // A 50 ms tick (about 20 per second) drives the position slider, the time labels, the
        // timeline follow and the song-end recording stop.
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _uiTimer.Tick += UiTimer_Tick;
        _uiTimer.Start();

        // Microphone callbacks use synchronous Invoke, so the raising thread waits until the UI
        // has handled the peak or the stopped take.
        _microphone.PeakChanged += (_, peak) => Dispatcher.Invoke(() => UpdatePeak(peak));
        _microphone.RecordingStopped += (_, path) => Dispatcher.Invoke(() => OnTakeStopped(path));
        LoadMicrophoneDevices();

        // Controls are filled only after Loaded, because ApplyProjectToUi and the other refresh
        // methods return early while IsLoaded is false. The font and background lists must exist
        // before the project's values can be selected in them.
        Loaded += async (_, _) =>
        {
            InitializeTextDisplayControls();
            ApplyProjectToUi();
            UpdateLanguageButtons();
            UpdateTimelineScrollRange();
            await ScanCudaOnStartupAsync();
        };
        Closed += (_, _) =>
        {
            // Settings are saved first, and any failure is swallowed, so that cancelling
            // background runs and disposing GPU and audio resources always happens.
            try
            {
                CaptureUiSettings();
                PersistApplicationSettings();
            }
            catch
            {
            }

            _stemCts?.Cancel();
            _lyricsCts?.Cancel();
            _activeRecordingSession = null;
            _uiTimer.Stop();
            // The controls are disposed before their GL surfaces.
            _lyricsGpu.Dispose();
            _timelineGpu.Dispose();
            LyricsGpuSurface.Dispose();
            TimelineGpuSurface.Dispose();
            _microphone.Dispose();
            _player.Dispose();
        };
    }

    /// <summary>
    /// Lyric time in ms is the player position plus GlobalLyricOffsetMs, or just the offset when no
    /// audio is loaded. Example: position 10000 with offset 200 gives 10200; seeks subtract the
    /// offset again.
    /// </summary>
    private double GetLyricPositionMs()
    {
        var player = _player.IsLoaded ? _player.CurrentTime.TotalMilliseconds : 0;
        return player + _project.Playback.GlobalLyricOffsetMs;
    }

    /// <summary>
    /// Escape leaves fullscreen first. Space toggles playback unless a text box or combo box has
    /// focus, where the key keeps its normal meaning.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _isPreviewFullscreen)
        {
            TogglePreviewFullscreen();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Space && !IsTextInputFocused())
        {
            TogglePlayback();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Callable from any thread: calls from other threads re-enter synchronously on the dispatcher.
    /// Messages are translated at runtime and stamped with local time.
    /// </summary>
    private void AppendLog(string text)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AppendLog(text));
            return;
        }

        var translated = LocalizationService.TranslateRuntime(text);
        StatusLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {translated}{Environment.NewLine}");
        StatusLog.ScrollToEnd();
    }

    private void ShowError(string title, Exception ex)
    {
        var localizedTitle = LocalizationService.TranslateRuntime(title);
        var localizedMessage = LocalizationService.TranslateRuntime(ex.Message);
        AppendLog($"{localizedTitle}: {localizedMessage}");
        System.Windows.MessageBox.Show(this, localizedMessage, localizedTitle, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Blank titles and the two stock default titles (German or English, compared
    /// case-insensitively) show the localized new-project name, so the header follows the UI
    /// language.
    /// </summary>
    private string GetDisplayProjectTitle()
        => string.IsNullOrWhiteSpace(_project.Title)
           || string.Equals(_project.Title, "Neues Karaoke-Projekt", StringComparison.OrdinalIgnoreCase)
           || string.Equals(_project.Title, "New Karaoke Project", StringComparison.OrdinalIgnoreCase)
            ? LocalizationService.Get("Main.NewProject")
            : _project.Title;

    /// <summary>
    /// Minutes are not wrapped into hours: 125 s prints 02:05 and 3900 s prints 65:00.
    /// </summary>
    private static string FormatTime(TimeSpan t) => $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";

    /// <summary>
    /// Replaces every invalid file-name character with an underscore and falls back to
    /// MiKara_Projekt for a blank name; used for project and take file names.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "MiKara_Projekt" : name;
    }

    /// <summary>
    /// Everything the stop handler needs to render a take, frozen when recording starts so that
    /// later UI changes cannot affect it. It holds the destination, backing choice, effects flag,
    /// mixer backing file, song position at start, a copy of the mic settings, and the playback
    /// source to restore afterwards.
    /// </summary>
    private sealed record ActiveRecordingSession(
        string FinalPath,
        RecordingBackingMode BackingMode,
        bool IncludeEffects,
        string? BackingPath,
        double SongStartPositionMs,
        MicrophoneSettings MicrophoneSnapshot,
        string? PreviousAudioPath,
        bool PreviousInstrumentalActive);

    /// <summary>
    /// One entry of MicDeviceCombo; DisplayName is the member the XAML binds for display.
    /// </summary>
    private sealed record MicDeviceItem(int DeviceNumber, string DisplayName, int Channels);
    /// <summary>
    /// ToString supplies the combo text, because BackgroundModeCombo sets no DisplayMemberPath.
    /// </summary>
    private sealed record BackgroundItem(KaraokeBackgroundMode Mode, string Name)
    {
        public override string ToString() => Name;
    }}
