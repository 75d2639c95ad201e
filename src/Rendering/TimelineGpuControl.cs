/*
 * Draws the lyric timeline onto a GLWpfControl and turns mouse and keyboard input into seek
 * requests, selection changes and direct edits of the project's lines. Each frame asks
 * PositionProvider for the playhead time, then draws the ruler grid, the line blocks and the
 * playhead. Pixel positions map to times through _viewStartMs and _pixelsPerSecond, and input
 * positions are first scaled from DIP to framebuffer pixels. A left press on a block updates the
 * selection and records snapshots, mouse moves rewrite word times or voices from those snapshots,
 * and the release raises the change events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiKara.Models;
using OpenTK.Wpf;
using Point = System.Windows.Point;
using FontStyle = System.Drawing.FontStyle;
using Color = System.Drawing.Color;

namespace MiKara.Rendering;

public sealed class TimelineGpuControl : IDisposable
{
    /// <summary>
    /// Polled once per frame for the playhead position in milliseconds; when unset the playhead
    /// sits at 0.
    /// </summary>
    public Func<double>? PositionProvider { get; set; }
    public event EventHandler? SpacePressed;
    public event Action<string>? RenderStatus;
    public event EventHandler? ViewMetricsChanged;
    public event EventHandler? VoiceRoleChanged;
    public event EventHandler? BlocksEdited;
    public event Action<int>? EditLineRequested;
    public event Action<double>? SeekRequested;

    /// <summary>
    /// One second past the latest line end, taken over all lines so their order does not matter; 0
    /// when there are no lines.
    /// </summary>
    public double TotalDurationMs => _project.Lines.Count == 0 ? 0 : _project.Lines.Max(l => l.EndMs) + 1000.0;
    /// <summary>
    /// Width of the block area divided by the zoom, never below one second; e.g. a framebuffer 1092
    /// wide at 20 px/s gives (1092-92)/20 = 50 s = 50000 ms.
    /// </summary>
    public double VisibleDurationMs => Math.Max(1000, (Math.Max(1, _control.FrameBufferWidth) - LeftPadding) / Math.Max(1f, _pixelsPerSecond) * 1000.0);
    public double ViewStartMs => _viewStartMs;
    public float PixelsPerSecond => _pixelsPerSecond;

    private const float LeftPadding = 92f;
    private const float RulerHeight = 24f;
    private const float RowHeight = 29f;

    private readonly GLWpfControl _control;
    private Gpu2DRenderer? _renderer;
    private bool _statusReported;
    private bool _renderErrorReported;
    private KaraokeProject _project = new();
    private double _viewStartMs;
    private float _pixelsPerSecond = 20f;
    private bool _clearTextCache;
    /// <summary>
    /// Indices into _project.Lines, so they only stay meaningful while the line list is unchanged;
    /// SetProject clears them.
    /// </summary>
    private readonly HashSet<int> _selectedLineIndices = [];
    /// <summary>
    /// Line used as the fixed end of Shift range selection; -1 means no anchor.
    /// </summary>
    private int _selectionAnchorIndex = -1;

    // 块拖拽状态
    private int _dragHitIndex = -1;
    private Point _dragStartDip;
    private DragMode _dragMode = DragMode.None;
    /// <summary>
    /// Keyed by line index; holds each selected line's state as it was at the press, so every move
    /// applies its offset to the original values rather than adding up.
    /// </summary>
    private Dictionary<int, DragSnapshot> _dragSnapshots = [];
    /// <summary>
    /// Recomputed on every move, so dragging back to the start position leaves no change to report.
    /// </summary>
    private bool _dragTimingChanged;
    private bool _dragVoiceChanged;

    private enum DragMode { None, Horizontal, Vertical }

    /// <summary>
    /// Voice and per-word start/end times of one line captured at drag start.
    /// </summary>
    private sealed class DragSnapshot
    {
        public VocalRole Voice { get; init; }
        public List<(double StartMs, double EndMs)> WordTimes { get; init; } = [];
    }

    /// <summary>
    /// Subscribes to the control's render, mouse, key and size events; Dispose removes the same
    /// handlers. Focusable is set so KeyDown can reach OnKeyDown.
    /// </summary>
    public TimelineGpuControl(GLWpfControl control)
    {
        _control = control ?? throw new ArgumentNullException(nameof(control));
        _control.Render += OnRender;
        _control.MouseRightButtonDown += OnMouseRightButtonDown;
        _control.MouseLeftButtonDown += OnMouseLeftButtonDown;
        _control.MouseMove += OnMouseMove;
        _control.MouseLeftButtonUp += OnMouseLeftButtonUp;
        _control.KeyDown += OnKeyDown;
        _control.SizeChanged += OnSizeChanged;
        _control.Focusable = true;
    }

    public void SetProject(KaraokeProject project)
    {
        // A null project is replaced with an empty one, so the rest of the class never null-checks
        // _project.
        _project = project ?? new KaraokeProject();
        _selectedLineIndices.Clear();
        _selectionAnchorIndex = -1;
        ResetDragState();
        // Re-clamps the current scroll position to the new project's length instead of resetting
        // it.
        _viewStartMs = Math.Clamp(_viewStartMs, 0, Math.Max(0, TotalDurationMs - VisibleDurationMs));
        _clearTextCache = true;
        ViewMetricsChanged?.Invoke(this, EventArgs.Empty);
        _control.InvalidateVisual();
    }

    public void SetView(double startMs, double pixelsPerSecond)
    {
        // Zoom is set first because VisibleDurationMs, and with it maxStart, depends on the new
        // pixels per second.
        _pixelsPerSecond = (float)Math.Clamp(pixelsPerSecond, 6, 100);
        var maxStart = Math.Max(0, TotalDurationMs - VisibleDurationMs);
        _viewStartMs = Math.Clamp(startMs, 0, maxStart);
        ViewMetricsChanged?.Invoke(this, EventArgs.Empty);
        _control.InvalidateVisual();
    }

    /// <summary>
    /// Scrolls only when the position falls outside the window. Example: visible 50000 ms, start 0,
    /// lead 0.82 gives right edge 41000; a position of 42000 moves the start to 42000-15000 =
    /// 27000, putting the position 30% into the view.
    /// </summary>
    public void EnsureTimeVisible(double positionMs, double leadFraction = 0.82)
    {
        var visible = VisibleDurationMs;
        if (visible <= 0) return;
        // The trigger point is clamped to 55–95% of the width whatever the caller passes.
        var right = _viewStartMs + visible * Math.Clamp(leadFraction, 0.55, 0.95);
        if (positionMs > right)
        {
            SetView(positionMs - visible * 0.30, _pixelsPerSecond);
        }
        else if (positionMs < _viewStartMs)
        {
            // Going backwards keeps a 10% margin to the left of the position, but never before 0.
            SetView(Math.Max(0, positionMs - visible * 0.10), _pixelsPerSecond);
        }
    }

    /// <summary>
    /// Per-frame draw. The renderer is created lazily on the first frame with a non-empty
    /// framebuffer. Failures are reported once and not again until a frame succeeds.
    /// </summary>
    private void OnRender(TimeSpan delta)
    {
        var width = _control.FrameBufferWidth;
        var height = _control.FrameBufferHeight;
        if (width <= 0 || height <= 0) return;
        try
        {
            _renderer ??= new Gpu2DRenderer();
            if (!_statusReported)
            {
                _statusReported = true;
                var version = OpenTK.Graphics.OpenGL4.GL.GetString(OpenTK.Graphics.OpenGL4.StringName.Version) ?? MiKara.Services.Localization.LocalizationService.Get("Common.Unknown");
                RenderStatus?.Invoke(MiKara.Services.Localization.LocalizationService.Get("Timeline.Active") + version);
            }
            // Set by SetProject; consumed once so cached text from the previous project is
            // dropped.
            if (_clearTextCache) { _renderer.ClearTextCache(); _clearTextCache = false; }
            var ms = PositionProvider?.Invoke() ?? 0;
            _renderer.BeginFrame(width, height, Color.FromArgb(255, 18, 18, 39));
            DrawGrid(width, height);
            DrawBlocks(ms, width, height);
            DrawPlayhead(ms, width, height);
            _renderer.FlushSolid(width, height);
            // A successful frame re-arms error reporting, so a later failure is shown again.
            _renderErrorReported = false;
        }
        catch (Exception ex)
        {
            if (_renderErrorReported) return;
            _renderErrorReported = true;
            RenderStatus?.Invoke(MiKara.Services.Localization.LocalizationService.Get("Timeline.Error") + MiKara.Services.Localization.LocalizationService.TranslateRuntime(ex.Message));
        }
    }

    /// <summary>
    /// Draws the label column background, four horizontal lines that bound the three voice rows,
    /// the row labels and the time ruler.
    /// </summary>
    private void DrawGrid(int width, int height)
    {
        if (_renderer is null) return;
        var subline = Color.FromArgb(48, 220, 220, 240);
        var line = Color.FromArgb(88, 220, 220, 240);
        var text = Color.FromArgb(235, 210, 210, 230);
        _renderer.AddSolidRect(0, 0, LeftPadding, height, Color.FromArgb(255, 23, 23, 48));

        for (var i = 0; i <= 3; i++)
        {
            var y = RulerHeight + i * RowHeight;
            _renderer.AddLine(0, y, width, y, 1f, subline);
        }

        DrawTrackLabel(MiKara.Services.Localization.LocalizationService.Get("Common.Male"), 0, Color.FromArgb(255, 79, 231, 255), width, height);
        DrawTrackLabel(MiKara.Services.Localization.LocalizationService.Get("Common.Female"), 1, Color.FromArgb(255, 255, 79, 163), width, height);
        DrawTrackLabel(MiKara.Services.Localization.LocalizationService.Get("Common.Mixed"), 2, Color.FromArgb(255, 181, 111, 255), width, height);

        var endMs = _viewStartMs + VisibleDurationMs;
        var firstSecond = Math.Max(0, (int)Math.Floor(_viewStartMs / 1000.0));
        var lastSecond = (int)Math.Ceiling(endMs / 1000.0);
        // Ticks every 5 s starting at the multiple of 5 at or below the first visible second; e.g.
        // a view start of 23400 ms gives first second 23, so ticks at 20, 25, 30… with 20 and 30
        // drawn as major (multiples of 10).
        for (var sec = firstSecond - (firstSecond % 5); sec <= lastSecond; sec += 5)
        {
            var ms = sec * 1000.0;
            var x = TimeToX(ms);
            if (x < 90f || x > width + 2) continue;
            var major = sec % 10 == 0;
            _renderer.AddLine(x, 22, x, height, major ? 1.2f : 0.8f, major ? line : subline);
            var label = FormatTime(TimeSpan.FromSeconds(sec));
            _renderer.DrawText(label, "Segoe UI", 11f, FontStyle.Regular, x + 3, 3, text, 1f, width, height);
        }
    }

    private void DrawTrackLabel(string text, int row, Color color, int width, int height)
    {
        if (_renderer is null) return;
        var y = RulerHeight + row * RowHeight + 7f;
        _renderer.DrawText(text, "Segoe UI", 11f, FontStyle.Bold, 7f, y, color, 1f, width, height);
    }

    /// <summary>
    /// Draws every non-empty line that overlaps the visible window as a block in its voice's row.
    /// The selection has priority over the active line for fill alpha and stroke colour.
    /// </summary>
    private void DrawBlocks(double positionMs, int width, int height)
    {
        if (_renderer is null) return;
        var activeDisplayLineIndex = FindDisplayLineIndex(positionMs);
        var visibleEnd = _viewStartMs + VisibleDurationMs;
        for (var i = 0; i < _project.Lines.Count; i++)
        {
            var line = _project.Lines[i];
            if (line.Words.Count == 0) continue;
            if (line.EndMs < _viewStartMs || line.StartMs > visibleEnd) continue;
            var x = TimeToX(line.StartMs);
            // Blocks are at least 120 ms long in time and 8 px wide on screen, so very short lines
            // stay visible; HitTestLine uses the same 120 ms minimum.
            var x2 = TimeToX(Math.Max(line.EndMs, line.StartMs + 120));
            var w = Math.Max(8f, x2 - x);
            // 缩窄2px形成水平相切效果
            var displayW = Math.Max(6f, w - 2f);
            var y = RulerHeight + VoiceRow(line.Voice) * RowHeight + 3f;
            var isSelected = _selectedLineIndices.Contains(i);
            var fill = VoiceColor(line.Voice, isSelected ? (byte)235 : i == activeDisplayLineIndex ? (byte)245 : (byte)190);
            var stroke = isSelected
                ? Color.FromArgb(255, 255, 255, 255)
                : i == activeDisplayLineIndex ? Color.FromArgb(255, 255, 216, 79) : VoiceColor(line.Voice, 255);
            var strokeW = isSelected ? 2f : 1f;
            _renderer.AddSolidRect(x, y, displayW, 23, fill);
            _renderer.AddLine(x, y, x + displayW, y, strokeW, stroke);
            // The bottom edge is at y + 23, the same height as the filled rectangle.
            _renderer.AddLine(x, y + RowHeight - 6, x + displayW, y + RowHeight - 6, strokeW, stroke);
            // Only selected blocks get side edges, which closes their outline.
            if (isSelected)
            {
                _renderer.AddLine(x, y, x, y + RowHeight - 6, strokeW, stroke);
                _renderer.AddLine(x + displayW, y, x + displayW, y + RowHeight - 6, strokeW, stroke);
            }
            // Text is drawn only when the block is wider than 24 px and is cut to fit via
            // FitBlockText.
            if (displayW > 24)
            {
                var text = FitBlockText(line.Text, displayW - 6f);
                _renderer.DrawText(text, "Segoe UI", 10f, FontStyle.Regular, x + 3, y + 4, Color.White, 1f, width, height);
            }
        }
    }

    private void DrawPlayhead(double positionMs, int width, int height)
    {
        if (_renderer is null) return;
        var x = TimeToX(positionMs);
        // The playhead is skipped while it is over the label column or past the right edge.
        if (x < LeftPadding || x > width) return;
        var c = Color.FromArgb(255, 255, 216, 79);
        _renderer.AddLine(x, 0, x, height, 2f, c);
        _renderer.DrawText(FormatTime(TimeSpan.FromMilliseconds(Math.Max(0, positionMs))), "Segoe UI", 11f, FontStyle.Bold,
            Math.Min(width - 50, x + 4), 3f, c, 1f, width, height);
    }

    /// <summary>
    /// Handles a double-click as an edit request, an empty-area click as a seek, and a block click
    /// as a selection update. The press may also start a drag of the whole selection.
    /// </summary>
    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _control.Focus();
        var dip = e.GetPosition(_control);
        var hit = HitTestLine(dip);

        if (e.ClickCount >= 2)
        {
            // The first click of a double-click already started a drag and captured the mouse;
            // this undoes that before raising the edit request.
            CancelDragCapture();
            if (hit >= 0)
            {
                EditLineRequested?.Invoke(hit);
            }
            e.Handled = true;
            return;
        }

        if (hit < 0)
        {
            // 空白区点击：清除选择并 seek
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
                !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                _selectedLineIndices.Clear();
                _selectionAnchorIndex = -1;
                RequestSeek(dip);
                _control.InvalidateVisual();
                e.Handled = true;
            }
            return;
        }

        var mods = Keyboard.Modifiers;

        // 范围连选 (Shift)
        if (mods.HasFlag(ModifierKeys.Shift) && _selectionAnchorIndex >= 0)
        {
            // Shift alone replaces the selection with the range; Shift+Ctrl adds the range to it.
            if (!mods.HasFlag(ModifierKeys.Control))
                _selectedLineIndices.Clear();

            var from = Math.Min(_selectionAnchorIndex, hit);
            var to = Math.Max(_selectionAnchorIndex, hit);
            for (var i = from; i <= to; i++)
                _selectedLineIndices.Add(i);
        }
        // 多选切换 (Ctrl)
        else if (mods.HasFlag(ModifierKeys.Control))
        {
            // HashSet.Add returns false when already present, which turns this into a toggle.
            if (!_selectedLineIndices.Add(hit))
                _selectedLineIndices.Remove(hit);
            _selectionAnchorIndex = hit;
        }
        // 单选
        else
        {
            // Clicking a block that is already selected keeps the whole group, so the drag that
            // follows moves every selected line together.
            if (!_selectedLineIndices.Contains(hit))
            {
                _selectedLineIndices.Clear();
                _selectedLineIndices.Add(hit);
            }
            _selectionAnchorIndex = hit;
        }

        _control.InvalidateVisual();

        // 如果命中的不在选择中（Ctrl 取消选择后），不启动拖拽
        if (!_selectedLineIndices.Contains(hit))
        {
            e.Handled = true;
            return;
        }

        BeginDrag(hit, dip);
        e.Handled = true;
    }

    /// <summary>
    /// Converts the click to framebuffer pixels, ignores clicks in the label column, and asks for a
    /// seek to that time, never below 0.
    /// </summary>
    private void RequestSeek(Point dip)
    {
        var scaleX = _control.ActualWidth > 0 ? _control.FrameBufferWidth / _control.ActualWidth : 1;
        var framebufferX = (float)(dip.X * scaleX);
        if (framebufferX < LeftPadding) return;
        var ms = Math.Max(0, XToTime(framebufferX));
        SeekRequested?.Invoke(ms);
    }

    /// <summary>
    /// Resets the direction lock and change flags, snapshots every selected line that is still in
    /// range, and captures the mouse so moves and the release arrive even outside the control.
    /// </summary>
    private void BeginDrag(int hit, Point startDip)
    {
        _dragHitIndex = hit;
        _dragStartDip = startDip;
        _dragMode = DragMode.None;
        _dragTimingChanged = false;
        _dragVoiceChanged = false;

        // 为选中组的每个块保存快照
        _dragSnapshots = [];
        foreach (var idx in _selectedLineIndices)
        {
            if (idx >= 0 && idx < _project.Lines.Count)
            {
                var line = _project.Lines[idx];
                _dragSnapshots[idx] = new DragSnapshot
                {
                    Voice = line.Voice,
                    WordTimes = line.Words.Select(w => (w.StartMs, w.EndMs)).ToList()
                };
            }
        }

        _control.CaptureMouse();
    }

    /// <summary>
    /// Does nothing unless a drag is active with the left button held. The first move past the
    /// threshold fixes the drag direction for the rest of that drag.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragHitIndex < 0 || e.LeftButton != MouseButtonState.Pressed || _dragSnapshots.Count == 0)
            return;

        var dip = e.GetPosition(_control);
        var dx = dip.X - _dragStartDip.X;
        var dy = dip.Y - _dragStartDip.Y;

        // 初始方向锁定：移动 ≥ 4 DIP 后锁定方向
        if (_dragMode == DragMode.None)
        {
            // Movement under 4 DIP on both axes is ignored. Past that the larger axis wins; e.g.
            // dx 5, dy 3 locks horizontal, and ties go horizontal.
            if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return;
            _dragMode = Math.Abs(dx) >= Math.Abs(dy) ? DragMode.Horizontal : DragMode.Vertical;
        }

        if (_dragMode == DragMode.Horizontal)
        {
            ApplyHorizontalDrag(dx);
        }
        else
        {
            ApplyVerticalDrag(dip.Y);
        }

        _control.InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Converts the pointer offset to milliseconds and shifts every word of every snapshot line by
    /// the same amount. Example at scale 1 and 30 px/s: dx 10 gives 333.3 ms, rounded to 17 steps =
    /// 340 ms.
    /// </summary>
    private void ApplyHorizontalDrag(double dxDip)
    {
        var scaleX = _control.ActualWidth > 0 ? _control.FrameBufferWidth / _control.ActualWidth : 1;
        var dxFb = dxDip * scaleX;
        var dxMs = (dxFb / Math.Max(1, _pixelsPerSecond)) * 1000.0;
        // 步进吸附 20ms
        dxMs = Math.Round(dxMs / 20.0) * 20.0;

        // 不允许任何选中块向左移出时间轴
        var minOffset = _dragSnapshots.Values.SelectMany(s => s.WordTimes).Select(t => t.StartMs).DefaultIfEmpty(0).Min();
        // The offset is limited so the earliest word start among all dragged lines lands at 0 at
        // most. This keeps the group's relative timing intact instead of clamping words one by
        // one.
        dxMs = Math.Max(dxMs, -minOffset);

        var changed = false;
        foreach (var (idx, snap) in _dragSnapshots)
        {
            if (idx < 0 || idx >= _project.Lines.Count) continue;
            var line = _project.Lines[idx];
            // Only words present in both the line and its snapshot are moved, in case their counts
            // differ.
            var count = Math.Min(line.Words.Count, snap.WordTimes.Count);
            for (var j = 0; j < count; j++)
            {
                var (origStart, origEnd) = snap.WordTimes[j];
                var newStart = Math.Max(0, origStart + dxMs);
                // Each word keeps at least 20 ms of length after the move.
                var newEnd = Math.Max(newStart + 20, origEnd + dxMs);
                line.Words[j].StartMs = newStart;
                line.Words[j].EndMs = newEnd;
            }
            changed |= Math.Abs(dxMs) >= 0.1;
        }

        _dragTimingChanged = changed;
    }

    /// <summary>
    /// Maps the pointer's current height to a voice row, clamped to the three rows so dragging
    /// above or below still picks the nearest row. All dragged lines get that one voice.
    /// </summary>
    private void ApplyVerticalDrag(double yDip)
    {
        var scaleY = _control.ActualHeight > 0 ? _control.FrameBufferHeight / _control.ActualHeight : 1;
        var yFb = (float)(yDip * scaleY);
        var row = (int)Math.Floor((yFb - RulerHeight) / RowHeight);
        row = Math.Clamp(row, 0, 2);
        var targetRole = RowVoice(row);

        var changed = false;
        foreach (var (idx, snap) in _dragSnapshots)
        {
            if (idx < 0 || idx >= _project.Lines.Count) continue;
            _project.Lines[idx].Voice = targetRole;
            // A change counts only against each line's voice at drag start, so returning to the
            // original row reports nothing.
            changed |= snap.Voice != targetRole;
        }

        _dragVoiceChanged = changed;
    }

    /// <summary>
    /// Ends a drag: clears drag state, releases capture, then raises events for what changed.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragHitIndex < 0) return;

        var wasTimingChange = _dragTimingChanged;
        var wasVoiceChange = _dragVoiceChanged;

        // The flags are copied first because ResetDragState clears them.
        ResetDragState();

        if (Mouse.Captured == _control)
            Mouse.Capture(null);

        // A timing change can move the last line end, and with it TotalDurationMs, so view metrics
        // are reported again.
        if (wasTimingChange) ViewMetricsChanged?.Invoke(this, EventArgs.Empty);
        if (wasVoiceChange) VoiceRoleChanged?.Invoke(this, EventArgs.Empty);
        if (wasTimingChange || wasVoiceChange)
            BlocksEdited?.Invoke(this, EventArgs.Empty);

        _control.InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Clears drag state and releases the capture without raising any events.
    /// </summary>
    private void CancelDragCapture()
    {
        ResetDragState();
        if (Mouse.Captured == _control)
            Mouse.Capture(null);
    }

    private void ResetDragState()
    {
        _dragHitIndex = -1;
        _dragMode = DragMode.None;
        _dragSnapshots.Clear();
        _dragTimingChanged = false;
        _dragVoiceChanged = false;
    }

    /// <summary>
    /// Right-click on a block keeps an existing multi-selection that contains it, so the voice menu
    /// applies to the whole group. Otherwise it selects only that block.
    /// </summary>
    private void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        _control.Focus();
        var hit = HitTestLine(e.GetPosition(_control));
        if (hit < 0) return;

        // 右键：如果命中的不在选择中，则单选它
        if (!_selectedLineIndices.Contains(hit))
        {
            _selectedLineIndices.Clear();
            _selectedLineIndices.Add(hit);
            _selectionAnchorIndex = hit;
            _control.InvalidateVisual();
        }

        ShowVoiceMenu(hit);
        e.Handled = true;
    }

    /// <summary>
    /// Returns the index of the block under a DIP point, or -1 for the label column, the ruler,
    /// below the three rows, or empty space.
    /// </summary>
    private int HitTestLine(Point dip)
    {
        // DIP -> FrameBuffer PX 转换
        var scaleX = _control.ActualWidth > 0 ? _control.FrameBufferWidth / _control.ActualWidth : 1;
        var scaleY = _control.ActualHeight > 0 ? _control.FrameBufferHeight / _control.ActualHeight : 1;
        var x = (float)(dip.X * scaleX);
        var y = (float)(dip.Y * scaleY);
        if (x < LeftPadding || y < RulerHeight) return -1;
        var row = (int)((y - RulerHeight) / RowHeight);
        if (row < 0 || row > 2) return -1;
        var ms = XToTime(x);
        // Searched from the last line down because later lines are drawn over earlier ones, so the
        // block on top wins where blocks overlap.
        for (var i = _project.Lines.Count - 1; i >= 0; i--)
        {
            var line = _project.Lines[i];
            if (line.Words.Count == 0 || VoiceRow(line.Voice) != row) continue;
            if (ms >= line.StartMs && ms <= Math.Max(line.EndMs, line.StartMs + 120)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Builds a checkable menu of the three voices for the selection, or for just the clicked line
    /// if it is not selected. Choosing one sets every target line's voice.
    /// </summary>
    private void ShowVoiceMenu(int lineIndex)
    {
        var targets = _selectedLineIndices.Count > 0 && _selectedLineIndices.Contains(lineIndex)
            ? _selectedLineIndices.Where(i => i >= 0 && i < _project.Lines.Count).ToList()
            : [lineIndex];

        var menu = new ContextMenu();
        foreach (var role in new[] { VocalRole.Male, VocalRole.Female, VocalRole.Mixed })
        {
            var capturedRole = role;
            // A voice is shown checked only when every target already has it.
            var isChecked = targets.Count > 0 && targets.All(i => _project.Lines[i].Voice == role);
            var item = new MenuItem
            {
                Header = targets.Count > 1 ? $"{VoiceName(role)} · {targets.Count} {MiKara.Services.Localization.LocalizationService.Get("Timeline.Blocks")}" : MiKara.Services.Localization.LocalizationService.Get("Timeline.VoicePrefix") + VoiceName(role),
                IsCheckable = true,
                IsChecked = isChecked
            };
            item.Click += (_, _) =>
            {
                foreach (var idx in targets)
                {
                    _project.Lines[idx].Voice = capturedRole;
                }
                VoiceRoleChanged?.Invoke(this, EventArgs.Empty);
                BlocksEdited?.Invoke(this, EventArgs.Empty);
                _control.InvalidateVisual();
            };
            menu.Items.Add(item);
        }
        menu.PlacementTarget = _control;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Escape clears the selection and cancels any drag, putting the dragged lines back as they
    /// were at drag start; Space is forwarded through SpacePressed, and other keys are left
    /// unhandled.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            foreach (var (idx, snap) in _dragSnapshots)
            {
                if (idx < 0 || idx >= _project.Lines.Count) continue;
                var line = _project.Lines[idx];
                line.Voice = snap.Voice;
                for (var j = 0; j < Math.Min(line.Words.Count, snap.WordTimes.Count); j++)
                    (line.Words[j].StartMs, line.Words[j].EndMs) = snap.WordTimes[j];
            }
            _selectedLineIndices.Clear();
            _selectionAnchorIndex = -1;
            CancelDragCapture();
            _control.InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Space) return;
        SpacePressed?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ViewMetricsChanged?.Invoke(this, EventArgs.Empty);
        _control.InvalidateVisual();
    }

    /// <summary>
    /// Time to framebuffer x and back; the Math.Max guard in XToTime only applies to XToTime, while
    /// _pixelsPerSecond is already kept at 6 or more by SetView.
    /// </summary>
    private float TimeToX(double timeMs) => LeftPadding + (float)((timeMs - _viewStartMs) / 1000.0 * _pixelsPerSecond);
    private double XToTime(float x) => _viewStartMs + ((x - LeftPadding) / Math.Max(1f, _pixelsPerSecond) * 1000.0);

    /// <summary>
    /// Picks the line to highlight as active: the first non-empty line not yet started, or the line
    /// whose start has passed and whose next non-empty line has not started. Example: lines at
    /// 0–1000 and 2000–3000 with position 1500 give index 0, so a line stays active through the gap
    /// after it.
    /// </summary>
    private int FindDisplayLineIndex(double positionMs)
    {
        for (var i = 0; i < _project.Lines.Count; i++)
        {
            var line = _project.Lines[i];
            if (line.Words.Count == 0) continue;
            if (positionMs < line.StartMs) return i;
            var nextStart = double.PositiveInfinity;
            for (var j = i + 1; j < _project.Lines.Count; j++)
            {
                if (_project.Lines[j].Words.Count == 0) continue;
                nextStart = _project.Lines[j].StartMs;
                break;
            }
            if (positionMs >= line.StartMs && positionMs < nextStart) return i;
        }
        // Past every line this is the last index, and -1 for an empty project, which matches no
        // block.
        return _project.Lines.Count - 1;
    }

    private static int VoiceRow(VocalRole role) => role switch { VocalRole.Male => 0, VocalRole.Female => 1, _ => 2 };
    private static VocalRole RowVoice(int row) => row switch { 0 => VocalRole.Male, 1 => VocalRole.Female, _ => VocalRole.Mixed };
    private static string VoiceName(VocalRole role) => role switch { VocalRole.Male => MiKara.Services.Localization.LocalizationService.Get("Common.Male"), VocalRole.Female => MiKara.Services.Localization.LocalizationService.Get("Common.Female"), _ => MiKara.Services.Localization.LocalizationService.Get("Common.Mixed") };

    /// <summary>
    /// Uses the voice's pending text colour at full brightness when one is set, otherwise the voice
    /// colour scaled by its brightness. Brightness is clamped to 0.35–1.6 and each channel to 255;
    /// e.g. R 200 at 1.6 gives 320, stored as 255.
    /// </summary>
    private Color VoiceColor(VocalRole role, byte alpha)
    {
        var value = role switch
        {
            VocalRole.Male => string.IsNullOrWhiteSpace(_project.Display.MalePendingTextColor) ? _project.Display.MaleVoiceColor : _project.Display.MalePendingTextColor,
            VocalRole.Female => string.IsNullOrWhiteSpace(_project.Display.FemalePendingTextColor) ? _project.Display.FemaleVoiceColor : _project.Display.FemalePendingTextColor,
            _ => string.IsNullOrWhiteSpace(_project.Display.MixedPendingTextColor) ? _project.Display.MixedVoiceColor : _project.Display.MixedPendingTextColor
        };
        var brightness = role switch
        {
            VocalRole.Male => string.IsNullOrWhiteSpace(_project.Display.MalePendingTextColor) ? _project.Display.MaleVoiceBrightness : 1.0,
            VocalRole.Female => string.IsNullOrWhiteSpace(_project.Display.FemalePendingTextColor) ? _project.Display.FemaleVoiceBrightness : 1.0,
            _ => string.IsNullOrWhiteSpace(_project.Display.MixedPendingTextColor) ? _project.Display.MixedVoiceBrightness : 1.0
        };
        var fallback = role switch
        {
            VocalRole.Male => Color.FromArgb(255, 79, 231, 255),
            VocalRole.Female => Color.FromArgb(255, 255, 79, 163),
            _ => Color.FromArgb(255, 181, 111, 255)
        };
        var color = ParseColor(value, fallback);
        brightness = Math.Clamp(brightness, 0.35, 1.6);
        return Color.FromArgb(
            alpha,
            Math.Clamp((int)Math.Round(color.R * brightness), 0, 255),
            Math.Clamp((int)Math.Round(color.G * brightness), 0, 255),
            Math.Clamp((int)Math.Round(color.B * brightness), 0, 255));
    }

    /// <summary>
    /// Accepts an optional leading '#' and then 8 hex digits read as alpha, red, green, blue, or 6
    /// digits read as opaque red, green, blue. Any other length or invalid hex yields the fallback.
    /// </summary>
    private static Color ParseColor(string value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var text = value.Trim().TrimStart('#');
        try
        {
            if (text.Length == 8) return Color.FromArgb(Convert.ToByte(text[..2], 16), Convert.ToByte(text[2..4], 16), Convert.ToByte(text[4..6], 16), Convert.ToByte(text[6..8], 16));
            if (text.Length == 6) return Color.FromArgb(255, Convert.ToByte(text[..2], 16), Convert.ToByte(text[2..4], 16), Convert.ToByte(text[4..6], 16));
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Estimates 6.2 px per character. Example: maxWidth 54 allows 8 characters, so a 12-character
    /// text becomes its first 7 characters plus an ellipsis.
    /// </summary>
    private static string FitBlockText(string text, float maxWidth)
    {
        // 没有系统文本测量；使用保守字符宽度避免方块内重叠。
        if (string.IsNullOrWhiteSpace(text) || maxWidth <= 5) return string.Empty;
        var maxChars = Math.Max(1, (int)(maxWidth / 6.2f));
        if (text.Length <= maxChars) return text;
        if (maxChars <= 1) return "…";
        return text[..Math.Min(text.Length, maxChars - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Minutes are the total, not wrapped at an hour; e.g. 3725 s shows as 62:05.
    /// </summary>
    private static string FormatTime(TimeSpan t) => $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";

    /// <summary>
    /// Removes every handler added in the constructor. The renderer is disposed after making the
    /// control's GL context current, and any failure there is swallowed so disposal always
    /// completes.
    /// </summary>
    public void Dispose()
    {
        _control.Render -= OnRender;
        _control.MouseRightButtonDown -= OnMouseRightButtonDown;
        _control.MouseLeftButtonDown -= OnMouseLeftButtonDown;
        _control.MouseMove -= OnMouseMove;
        _control.MouseLeftButtonUp -= OnMouseLeftButtonUp;
        _control.KeyDown -= OnKeyDown;
        _control.SizeChanged -= OnSizeChanged;
        if (_renderer is not null)
        {
            try { _control.Context?.MakeCurrent(); _renderer.Dispose(); }
            catch { }
            _renderer = null;
        }
    }
}
