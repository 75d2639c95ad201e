/*
 * Draws one karaoke frame each time the OpenGL host raises Render. Each frame pulls the playback
 * position and spectrum from caller-supplied delegates and smooths them into bass, mid, high and
 * energy levels. It then asks Gpu2DRenderer for the background, the lyric lines, an optional
 * countdown and a progress bar. Scrolling is kept in _displayLinePosition, a fractional line index
 * that eases between timed lines so nearby lines slide and shrink around a centre anchor.
 * SetProject only swaps the project and flags work; the text cache is cleared inside the next
 * render callback. Dispose unhooks the events and frees the renderer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using MiKara.Models;

using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using OpenTKControl = OpenTK.Wpf.GLWpfControl;

namespace MiKara.Rendering;

public sealed class KaraokeGpuControl : IDisposable
{
    private readonly OpenTKControl _control;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Created lazily inside OnRender, so it is first built during a render callback rather than in
    /// the constructor.
    /// </summary>
    private Gpu2DRenderer? _renderer;
    private KaraokeProject _project = new();
    /// <summary>
    /// Replaced by whatever SpectrumProvider returns each frame; the initial 64 zeros keep the
    /// music levels at zero until a provider is set.
    /// </summary>
    private float[] _spectrum = new float[64];
    /// <summary>
    /// Set by SetProject and consumed by the next OnRender, which is where the renderer is called.
    /// </summary>
    private bool _clearTextCache;
    private bool _statusReported;
    /// <summary>
    /// Lets a failing frame be reported once; the flag is cleared again after any successful frame.
    /// </summary>
    private bool _renderErrorReported;
    /// <summary>
    /// Smoothed levels in 0..1 produced by UpdateMusicLevels and fed to the animated background.
    /// </summary>
    private float _musicEnergy;
    private float _musicBass;
    private float _musicMid;
    private float _musicHigh;
    private double _displayLinePosition;
    /// <summary>
    /// When false, the next UpdateDisplayLinePosition snaps to the active line instead of easing
    /// from an old value.
    /// </summary>
    private bool _displayLinePositionInitialized;

    public event EventHandler? FullscreenRequested;
    public event EventHandler? EscapePressed;
    public event EventHandler? SpacePressed;
    public event Action<string>? RenderStatus;

    /// <summary>
    /// Returns the playback position in milliseconds; without a provider the position is taken as
    /// 0.
    /// </summary>
    public Func<double>? PositionProvider { get; set; }
    public Func<float[]>? SpectrumProvider { get; set; }

    public KaraokeGpuControl(OpenTKControl control)
    {
        _control = control ?? throw new ArgumentNullException(nameof(control));
        // All drawing happens in this callback; nothing else in the class issues GPU calls except
        // Dispose.
        _control.Render += OnRender;
        // Jeder Linksklick setzt den Fokus auf den OpenGL-Host; ein Doppelklick
        // fordert zusätzlich den Vollbildmodus an.
        _control.MouseLeftButtonDown += OnMouseLeftButtonDown;
        _control.KeyDown += OnKeyDown;
        // Without Focusable the host could not take keyboard focus, and OnKeyDown would not see
        // Space or Escape.
        _control.Focusable = true;
    }

    /// <summary>
    /// A null project is replaced by an empty one, so the screen shows the "no timestamps" message
    /// instead of failing.
    /// </summary>
    public void SetProject(KaraokeProject project, bool fastRestart = false)
    {
        if (project is null)
        {
            project = new KaraokeProject();
        }

        var projectChanged = !ReferenceEquals(_project, project);
        _project = project;
        // Only a different project instance resets scrolling; passing the same instance again
        // keeps the current scroll position.
        if (projectChanged)
        {
            _displayLinePositionInitialized = false;
        }
        if (fastRestart)
        {
            _clearTextCache = true;
        }
        // Requests a redraw so the change shows even if no other frame is pending.
        _control.InvalidateVisual();
    }

    public void Focus() => _control.Focus();

    /// <summary>
    /// Skips frames while the framebuffer has no area, and runs the steps in a fixed order:
    /// renderer, one-time status, cache clear, spectrum, levels, drawing.
    /// </summary>
    private void OnRender(TimeSpan delta)
    {
        var width = _control.FrameBufferWidth;
        var height = _control.FrameBufferHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        try
        {
            _renderer ??= new Gpu2DRenderer();

            if (!_statusReported)
            {
                _statusReported = true;
                // Queried only once, on the first frame that reaches this point; a null version
                // string is shown as "unbekannt".
                var renderer = OpenTK.Graphics.OpenGL4.GL.GetString(OpenTK.Graphics.OpenGL4.StringName.Version) ?? "unbekannt";
                RenderStatus?.Invoke("Karaoke-GPU aktiv · WPF/OpenGL " + renderer);
            }

            if (_clearTextCache)
            {
                _renderer.ClearTextCache();
                _clearTextCache = false;
            }

            if (SpectrumProvider is not null)
            {
                // The provider's array is used as is; a null result is handled in
                // UpdateMusicLevels by zeroing all levels.
                _spectrum = SpectrumProvider();
            }
            // Runs before RenderFrame so the background uses levels from this frame's spectrum.
            UpdateMusicLevels(delta);

            RenderFrame(width, height, delta);
            // A successful frame re-arms error reporting, so a later failure is reported again.
            _renderErrorReported = false;
        }
        catch (Exception ex)
        {
            // While every frame keeps failing, only the first exception message reaches
            // RenderStatus.
            if (_renderErrorReported)
            {
                return;
            }
            _renderErrorReported = true;
            RenderStatus?.Invoke("Karaoke-GPU FEHLER: " + ex.Message);
        }
    }

    private void RenderFrame(int width, int height, TimeSpan delta)
    {
        if (_renderer is null)
        {
            return;
        }

        var positionMs = PositionProvider?.Invoke() ?? 0;
        // The configured background colour is brightened or dimmed; for example (16,16,34) at
        // brightness 1.5 becomes (24,24,51).
        var configuredBackground = ParseColor(_project.Display.BackgroundColor, Color.FromArgb(255, 16, 16, 34));
        var brightness = (float)Math.Clamp(_project.Display.BackgroundBrightness, 0.35, 1.6);
        var background = ApplyBrightness(configuredBackground, brightness);
        _renderer.BeginFrame(width, height, background);

        // Maps each animated mode to the number Gpu2DRenderer expects; Spectrum and any unlisted
        // mode give 0, meaning no shader animation.
        var animationMode = _project.Display.BackgroundMode switch
        {
            KaraokeBackgroundMode.ColorFlow => 1,
            KaraokeBackgroundMode.Plasma => 2,
            KaraokeBackgroundMode.Aurora => 3,
            KaraokeBackgroundMode.Starfield => 4,
            KaraokeBackgroundMode.NeonTunnel => 5,
            KaraokeBackgroundMode.SoftWaves => 6,
            KaraokeBackgroundMode.Nebula => 7,
            KaraokeBackgroundMode.Bokeh => 8,
            KaraokeBackgroundMode.EqualizerBars => 9,
            KaraokeBackgroundMode.BeatGrid => 10,
            KaraokeBackgroundMode.PulseRings => 11,
            KaraokeBackgroundMode.WaveTunnel => 12,
            KaraokeBackgroundMode.DiscoDots => 13,
            KaraokeBackgroundMode.SparkShower => 14,
            KaraokeBackgroundMode.PolygonMesh => 15,
            KaraokeBackgroundMode.MoonlightMist => 16,
            KaraokeBackgroundMode.VerticalLightBeams => 17,
            KaraokeBackgroundMode.ColorPulse => 18,
            KaraokeBackgroundMode.LaserSweep => 19,
            KaraokeBackgroundMode.SpectrumRibbon => 20,
            KaraokeBackgroundMode.FireGlow => 21,
            KaraokeBackgroundMode.IceCrystal => 22,
            KaraokeBackgroundMode.ElectricStorm => 23,
            KaraokeBackgroundMode.AuroraFlow2 => 24,
            KaraokeBackgroundMode.GalaxyDrift => 25,
            _ => 0,
        };

        // When the background is not music-reactive, musicAmount is 0 and the levels still reach
        // the renderer but with zero weight.
        var musicAmount = _project.Display.MusicReactiveBackground
            ? (float)Math.Clamp(_project.Display.BackgroundMusicSensitivity, 0.0, 2.0)
            : 0.0f;
        var backgroundSpeed = (float)Math.Clamp(_project.Display.BackgroundSpeed, 0.25, 2.00);
        var backgroundIntensity = (float)Math.Clamp(_project.Display.BackgroundIntensity, 0.40, 1.80);

        if (animationMode > 0)
        {
            _renderer.DrawAnimatedBackground(
                animationMode,
                width,
                height,
                (float)_clock.Elapsed.TotalSeconds,
                _musicEnergy,
                _musicBass,
                _musicMid,
                _musicHigh,
                musicAmount,
                brightness,
                backgroundSpeed,
                backgroundIntensity);
        }
        else if (_project.Display.BackgroundMode == KaraokeBackgroundMode.Spectrum)
        {
            // Mode 0 with Spectrum fills the frame first, then draws bars; for other mode-0 values
            // only the BeginFrame clear colour remains.
            _renderer.AddSolidRect(0, 0, width, height, background);
            // Bar strength grows with sensitivity; for example sensitivity 1 and intensity 1 give
            // (0.85 + 0.35) × 1 = 1.2.
            _renderer.DrawSpectrum(_spectrum, width, height, 0.48f, (0.85f + musicAmount * 0.35f) * backgroundIntensity, brightness);
        }

        DrawLyrics(positionMs, width, height, delta);
        // Flushes any solid rectangles still queued after the lyrics were drawn.
        _renderer.FlushSolid(width, height);
    }

    /// <summary>
    /// Lays out up to VisibleLineCount lines around a centre anchor, using the fractional scroll
    /// position for their offset, size and fade.
    /// </summary>
    private void DrawLyrics(double positionMs, int width, int height, TimeSpan delta)
    {
        if (_renderer is null)
        {
            return;
        }

        if (_project.Lines.Count == 0)
        {
            DrawCenteredText(
                "Keine Textzeitmarken geladen",
                height * 0.48f,
                Math.Max(18, (float)_project.Display.TextSize * 0.72f),
                FontStyle.Regular,
                Color.FromArgb(210, 190, 190, 210),
                width,
                height);
            // Resetting here makes the scroll snap to the right line once lines are loaded.
            _displayLinePositionInitialized = false;
            return;
        }

        var activeIndex = FindDisplayLineIndex(positionMs);
        // The clamp keeps the index inside the list even though FindDisplayLineIndex returns 0 or
        // more whenever lines exist.
        activeIndex = Math.Clamp(activeIndex, 0, _project.Lines.Count - 1);
        UpdateDisplayLinePosition(activeIndex, positionMs);
        var font = SafeFontName(_project.Display.FontFamily);
        // Worked layout for height 720, TextSize 48 and 5 visible lines: top margin 36, bottom
        // margin 65, span 619, spacing min(81.6, 619 / 4.65 ≈ 133) = 81.6, anchor at 345.5.
        var majorSize = (float)Math.Clamp(_project.Display.TextSize, 22, 72);
        var visible = Math.Clamp(_project.Display.VisibleLineCount, 1, 7);
        var halfVisible = visible / 2;
        var topMargin = Math.Max(30f, majorSize * 0.75f);
        var bottomMargin = Math.Max(65f, majorSize * 1.30f);
        var verticalSpan = Math.Max(80f, height - topMargin - bottomMargin);
        var lineSpacing = visible <= 1
            ? Math.Min(majorSize * 1.7f, verticalSpan * 0.70f)
            : Math.Min(majorSize * 1.7f, verticalSpan / Math.Max(1f, visible - 0.35f));
        var anchorY = topMargin + verticalSpan * 0.5f;

        // One extra line on each side is included so lines sliding in or out during a scroll are
        // still considered.
        var minDrawIndex = Math.Max(0, (int)Math.Floor(_displayLinePosition) - halfVisible - 1);
        var maxDrawIndex = Math.Min(_project.Lines.Count - 1, (int)Math.Ceiling(_displayLinePosition) + halfVisible + 1);

        for (var i = minDrawIndex; i <= maxDrawIndex; i++)
        {
            var signedDistance = i - _displayLinePosition;
            var distance = Math.Abs(signedDistance);
            var relativeDistance = distance;
            // With 5 visible lines, halfVisible is 2 and lines up to 2.55 lines from the scroll
            // position are drawn.
            var maxRelativeDistance = Math.Max(0.55, halfVisible + 0.55);
            if (relativeDistance > maxRelativeDistance)
            {
                continue;
            }

            var y = anchorY + (float)(signedDistance * lineSpacing);
            // Lines whose centre would fall more than one text size beyond the margins are
            // skipped.
            if (y < topMargin - majorSize || y > height - bottomMargin + majorSize)
            {
                continue;
            }

            // Die Zeilengröße wird aus der interpolierten Scrollposition berechnet:
            // je näher eine Zeile am Zentrum liegt, desto näher ist sie an 100%.
            var focusProgress = (float)Clamp01(1.0 - relativeDistance);
            // With FocusZoom 0.2, a line half a line away gets focusProgress 0.5, eased 0.5, scale
            // 0.9, so 48 pt becomes 43.2 pt; lines one or more lines away stay at 0.8.
            var eased = SmootherStep(focusProgress);
            var scaleMul = (float)Math.Clamp(_project.Display.FocusZoom, 0.00, 0.45);
            var itemScale = 1.0f - scaleMul;
            var scale = itemScale + (1.0f - itemScale) * eased;
            var size = Math.Max(15f, majorSize * scale);
            var line = _project.Lines[i];
            var hasWords = line.Words.Count > 0;
            // A line counts as finished only if it has words and its end has passed, which selects
            // the sung colour instead of the pending colour.
            var lineFinished = hasWords && positionMs >= line.EndMs;
            var lineColor = VoiceTextColor(line.Voice, lineFinished ? VoiceWordState.Sung : VoiceWordState.Pending);

            // The time-based active line gets word-by-word drawing, even while the scroll position
            // is between two lines.
            if (i == activeIndex)
            {
                DrawCurrentWords(line, positionMs, font, size, lineColor, width, height, y);
            }
            else
            {
                // With 5 visible lines, a line one line away gets 1 − 1/3 ≈ 0.67, so an opaque
                // colour becomes alpha 170; the result always stays within 28..205.
                var alphaMul = visible <= 1
                    ? (float)Math.Clamp(1.0 - relativeDistance, 0.0, 1.0)
                    : (float)Math.Clamp(1.0 - relativeDistance / (halfVisible + 1.0), 0.18, 0.82);
                var alpha = (byte)Math.Clamp((int)(lineColor.A * alphaMul), 28, 205);
                DrawCenteredText(
                    line.Text,
                    y,
                    size,
                    FontStyle.Bold,
                    Color.FromArgb(alpha, lineColor.R, lineColor.G, lineColor.B),
                    width,
                    height);
            }
        }

        // The countdown sits near the top edge, sized 1.45 × the text size within 38..82 and
        // coloured with the upcoming line's active voice colour.
        if (TryGetUpcomingCountdown(positionMs, activeIndex, out var countdown, out var countdownRole))
        {
            var countdownColor = VoiceTextColor(countdownRole, VoiceWordState.Active);
            var countdownSize = Math.Clamp(majorSize * 1.45f, 38f, 82f);
            var countdownY = Math.Max(34f, countdownSize * 0.68f);
            DrawCenteredText(
                countdown.ToString(),
                countdownY,
                countdownSize,
                FontStyle.Bold,
                countdownColor,
                width,
                height);
        }

        var current = _project.Lines[activeIndex];
        // Word-less lines show an empty bar; Math.Max(1, …) keeps a zero-length line from dividing
        // by zero, and times before the start clamp to 0.
        var progress = current.Words.Count == 0
            ? 0f
            : (float)Clamp01((positionMs - current.StartMs) / Math.Max(1, current.EndMs - current.StartMs));
        // The bar spans the middle 72% of the width, 45 pixels above the bottom.
        var barX = width * 0.14f;
        var barWidth = width * 0.72f;
        var barY = height - 45f;
        _renderer.AddSolidRect(barX, barY, barWidth, 5, Color.FromArgb(120, 220, 220, 230));
        var barColor = VoiceTextColor(current.Voice, VoiceWordState.Active);
        _renderer.AddSolidRect(barX, barY, barWidth * progress, 5, Color.FromArgb(245, barColor.R, barColor.G, barColor.B));
        // Queued rectangles are flushed before the status text is drawn.
        _renderer.FlushSolid(width, height);

        var status = current.Words.Count > 0
            ? $"Zeile {activeIndex + 1}/{_project.Lines.Count} · {current.Words.Count} Wörter"
            : "Instrumentalpause";
        DrawCenteredText(status, height - 28, 11, FontStyle.Regular, Color.FromArgb(180, 190, 190, 210), width, height);
    }


    /// <summary>
    /// Chooses the fractional scroll position from the time-based active line and its timed
    /// neighbours, easing each change over ScrollDurationMs clamped to 120..800 ms.
    /// </summary>
    private void UpdateDisplayLinePosition(int activeIndex, double positionMs)
    {
        if (!_displayLinePositionInitialized)
        {
            _displayLinePosition = activeIndex;
            _displayLinePositionInitialized = true;
        }

        // In Pausen bleibt die letzte Zeile stehen und scrollt kurz vor dem Start
        // zur nächsten Zeile.
        var transitionDuration = Math.Clamp(_project.Display.ScrollDurationMs, 120.0, 800.0);
        var current = _project.Lines[activeIndex];

        // Because FindDisplayLineIndex already points at the next line during a gap, this branch
        // covers pauses between two timed lines.
        if (positionMs < current.StartMs)
        {
            // Für Pausen und Vorlauf gilt die letzte Zeile mit echten Wörtern als Ziel,
            // nicht ein Eintrag ohne Wörter.
            var prev = FindPreviousTimedLineIndex(activeIndex - 1);
            if (prev >= 0)
            {
                var previous = _project.Lines[prev];
                var gap = current.StartMs - previous.EndMs;
                if (positionMs >= previous.EndMs)
                {
                    // Lange Pause: Zeile 1 bleibt stehen, erst kurz vor Zeile 2 wird gerollt.
                    // Kurze Pause/Legato: während der Pause normal steuern.
                    var holdUntil = gap >= transitionDuration ? previous.EndMs : current.StartMs - transitionDuration;
                    var transitionEnd = gap >= transitionDuration
                        ? Math.Min(current.StartMs, previous.EndMs + transitionDuration)
                        : current.StartMs;

                    if (positionMs <= holdUntil)
                    {
                        _displayLinePosition = prev;
                        return;
                    }

                    // The second test also avoids a zero or negative divisor in the easing below.
                    if (positionMs >= transitionEnd || transitionEnd <= holdUntil)
                    {
                        _displayLinePosition = activeIndex;
                        return;
                    }

                    var pause = Clamp01((positionMs - holdUntil) / (transitionEnd - holdUntil));
                    // Smoothstep 3t² − 2t³ starts and ends the pan with zero speed.
                    var pausePan = pause * pause * (3.0 - 2.0 * pause);
                    _displayLinePosition = prev + (activeIndex - prev) * pausePan;
                    return;
                }
            }
        }

        // Inside a line, or before the first timed line, the view pans to the next timed line
        // during the final transitionDuration before that line starts.
        var next = FindNextTimedLineIndex(activeIndex + 1);
        if (next < 0)
        {
            _displayLinePosition = activeIndex;
            return;
        }

        var nextStart = _project.Lines[next].StartMs;
        var transitionStart = nextStart - transitionDuration;
        if (positionMs <= transitionStart)
        {
            _displayLinePosition = activeIndex;
            return;
        }
        if (positionMs >= nextStart)
        {
            _displayLinePosition = next;
            return;
        }

        // Example: the next line starts at 30000 with a 400 ms transition, so at 29800 t is 0.5
        // and the view sits halfway between the two lines.
        var t = Clamp01((positionMs - transitionStart) / transitionDuration);
        var pan = t * t * (3.0 - 2.0 * t);
        _displayLinePosition = activeIndex + (next - activeIndex) * pan;
    }

    /// <summary>
    /// Searches backwards for a line with words; a start index of −1 skips the loop and returns −1.
    /// </summary>
    private int FindPreviousTimedLineIndex(int startIndex)
    {
        for (var i = startIndex; i >= 0; i--)
        {
            if (_project.Lines[i].Words.Count > 0)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Searches forwards for a line with words; a start at or past the end returns −1.
    /// </summary>
    private int FindNextTimedLineIndex(int startIndex)
    {
        for (var i = startIndex; i < _project.Lines.Count; i++)
        {
            if (_project.Lines[i].Words.Count > 0)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Measures every word first to centre the whole row, then draws each word with its own scale
    /// and colour from left to right.
    /// </summary>
    private void DrawCurrentWords(LyricLine line, double positionMs, string font, float baseSize, Color baseColor, int width, int height, float centerY)
    {
        if (_renderer is null)
        {
            return;
        }

        if (line.Words.Count == 0)
        {
            DrawCenteredText(line.Text, centerY, baseSize, FontStyle.Bold, baseColor, width, height);
            return;
        }

        var items = new List<(LyricWord Word, SizeF Size, float Scale, Color Color, FontStyle Style)>();
        var totalWidth = 0f;
        foreach (var word in line.Words)
        {
            var finished = positionMs >= word.EndMs;
            // A word is active from its start up to, but not including, its end, so at most one
            // state applies per word.
            var active = positionMs >= word.StartMs && positionMs < word.EndMs;
            var wordProgress = active
                ? Clamp01((positionMs - word.StartMs) / Math.Max(1, word.EndMs - word.StartMs))
                : finished ? 1.0 : 0.0;

            float wordScale;
            if (active)
            {
                // Example: for a word from 1000 to 1500 ms at 1250 ms, progress 0.5 gives scale
                // 1.065; the word grows to 1.13 by its end.
                wordScale = 1.0f + 0.13f * SmoothStep((float)wordProgress);
            }
            else if (finished && positionMs < word.EndMs + 140)
            {
                // After a word ends, its scale shrinks back from 1.13 to 1 over 140 ms; at 70 ms
                // past the end it is 1.065.
                var fade = SmoothStep((float)((positionMs - word.EndMs) / 140.0));
                wordScale = 1.13f - 0.13f * fade;
            }
            else
            {
                wordScale = 1f;
            }
            var style = FontStyle.Bold;
            // The trailing space is part of each measurement, which gives the gap between words.
            var size = _renderer.MeasureText(word.Text + " ", font, baseSize, style);
            var activeColor = VoiceTextColor(line.Voice, VoiceWordState.Active);
            var sungColor = VoiceTextColor(line.Voice, VoiceWordState.Sung);
            var color = active ? activeColor : finished ? sungColor : baseColor;
            items.Add((word, size, wordScale, color, style));
            totalWidth += size.Width;
        }

        // Rows wider than the frame start 16 pixels from the left instead of being centred.
        var startX = Math.Max(16f, (width - totalWidth) * 0.5f);
        foreach (var item in items)
        {
            var h = item.Size.Height * item.Scale;
            var y = centerY - h * 0.5f;
            // Shifting left by half the extra width makes a scaled word grow around its centre,
            // while advancing by the unscaled width keeps neighbouring words in place.
            var growOffset = (item.Size.Width * item.Scale - item.Size.Width) * 0.5f;
            _renderer.DrawText(item.Word.Text + " ", font, baseSize, item.Style, startX - growOffset, y, item.Color, item.Scale, width, height);
            startX += item.Size.Width;
        }
    }

    private enum VoiceWordState
    {
        Pending,
        Active,
        Sung
    }

    /// <summary>
    /// Looks up the configured colour string for the voice and state; any role other than Male or
    /// Female uses the Mixed settings.
    /// </summary>
    private Color VoiceTextColor(VocalRole role, VoiceWordState state)
    {
        var settingsText = (role, state) switch
        {
            (VocalRole.Male, VoiceWordState.Active) => _project.Display.MaleActiveTextColor,
            (VocalRole.Male, VoiceWordState.Sung) => _project.Display.MaleSungTextColor,
            (VocalRole.Male, _) => _project.Display.MalePendingTextColor,
            (VocalRole.Female, VoiceWordState.Active) => _project.Display.FemaleActiveTextColor,
            (VocalRole.Female, VoiceWordState.Sung) => _project.Display.FemaleSungTextColor,
            (VocalRole.Female, _) => _project.Display.FemalePendingTextColor,
            (_, VoiceWordState.Active) => _project.Display.MixedActiveTextColor,
            (_, VoiceWordState.Sung) => _project.Display.MixedSungTextColor,
            _ => _project.Display.MixedPendingTextColor,
        };

        var fallback = (role, state) switch
        {
            (VocalRole.Male, VoiceWordState.Active) => Color.FromArgb(255, 142, 243, 255),
            (VocalRole.Male, VoiceWordState.Sung) => Color.FromArgb(255, 45, 137, 154),
            (VocalRole.Male, _) => Color.FromArgb(255, 79, 231, 255),
            (VocalRole.Female, VoiceWordState.Active) => Color.FromArgb(255, 255, 141, 193),
            (VocalRole.Female, VoiceWordState.Sung) => Color.FromArgb(255, 165, 46, 105),
            (VocalRole.Female, _) => Color.FromArgb(255, 255, 79, 163),
            (_, VoiceWordState.Active) => Color.FromArgb(255, 211, 162, 255),
            (_, VoiceWordState.Sung) => Color.FromArgb(255, 117, 68, 168),
            _ => Color.FromArgb(255, 181, 111, 255),
        };

        // A blank pending colour falls back to the general voice colour before the built-in
        // fallback; a blank active or sung colour goes straight to the fallback.
        if (string.IsNullOrWhiteSpace(settingsText) && state == VoiceWordState.Pending)
        {
            settingsText = role switch
            {
                VocalRole.Male => _project.Display.MaleVoiceColor,
                VocalRole.Female => _project.Display.FemaleVoiceColor,
                _ => _project.Display.MixedVoiceColor,
            };
        }

        // Text that is not six or eight hex digits, after an optional '#', yields the fallback
        // colour.
        return ParseColor(settingsText, fallback);
    }

    /// <summary>
    /// Blank text draws nothing, so word-less lines with empty text leave their slot empty; x is
    /// kept at least 8 pixels from the left edge.
    /// </summary>
    private void DrawCenteredText(string text, float centerY, float size, FontStyle style, Color color, int width, int height)
    {
        if (_renderer is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var font = SafeFontName(_project.Display.FontFamily);
        var measured = _renderer.MeasureText(text, font, size, style);
        var x = Math.Max(8, (width - measured.Width) * 0.5f);
        var y = centerY - measured.Height * 0.5f;
        _renderer.DrawText(text, font, size, style, x, y, color, 1.0f, width, height);
    }

    /// <summary>
    /// Relies on list order: returns the first timed line that has not ended. Example: with A at
    /// 1000–3000 and B at 5000–7000, 2000 gives A, 4000 gives B and 8000 gives B. With no timed
    /// lines it returns 0.
    /// </summary>
    private int FindDisplayLineIndex(double positionMs)
    {
        if (_project.Lines.Count == 0)
        {
            return -1;
        }

        var lastBefore = -1;
        for (var i = 0; i < _project.Lines.Count; i++)
        {
            var line = _project.Lines[i];
            if (line.Words.Count == 0)
            {
                continue;
            }
            if (positionMs < line.StartMs)
            {
                return i;
            }
            if (positionMs <= line.EndMs)
            {
                return i;
            }
            lastBefore = i;
        }
        return lastBefore >= 0 ? lastBefore : 0;
    }

    /// <summary>
    /// Reports whole seconds left before a timed line whose start follows a silence of at least
    /// 5000 ms, counted from the previous timed line's end.
    /// </summary>
    private bool TryGetUpcomingCountdown(double positionMs, int activeIndex, out int countdown, out VocalRole role)
    {
        countdown = 0;
        role = VocalRole.Mixed;

        if (activeIndex < 0 || activeIndex >= _project.Lines.Count)
        {
            return false;
        }

        var current = _project.Lines[activeIndex];
        if (current.Words.Count == 0 || positionMs >= current.StartMs)
        {
            return false;
        }

        // Countdown only for gaps of at least five seconds between the previous timed
        // line (or song start for the first line) and this line's real word start.
        var previousEnd = 0.0;
        // If no earlier timed line exists, previousEnd stays 0, so a first line starting at 5 s or
        // later counts down from the start of the song.
        for (var i = activeIndex - 1; i >= 0; i--)
        {
            var previous = _project.Lines[i];
            if (previous.Words.Count > 0)
            {
                previousEnd = previous.EndMs;
                break;
            }
        }

        var gap = current.StartMs - previousEnd;
        if (gap < 5000)
        {
            return false;
        }
        if (positionMs < previousEnd)
        {
            return false;
        }

        var remaining = current.StartMs - positionMs;
        if (remaining <= 0)
        {
            return false;
        }

        // Rounds up, so 2800 ms remaining shows 3 and the last partial second shows 1.
        countdown = Math.Max(1, (int)Math.Ceiling(remaining / 1000.0));
        role = current.Voice;
        return true;
    }

    private void OnMouseLeftButtonDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _control.Focus();
        // Every click takes focus; only a double click also raises FullscreenRequested and marks
        // the event handled.
        if (e.ClickCount >= 2)
        {
            FullscreenRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private void OnKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Space)
        {
            SpacePressed?.Invoke(this, EventArgs.Empty);
            // Marking the key as handled stops Space and Escape from also being processed by other
            // controls.
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            EscapePressed?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private void UpdateMusicLevels(TimeSpan delta)
    {
        // A null spectrum, for example one returned by the provider, or an empty one drops all
        // levels to zero at once without smoothing.
        if (_spectrum is null || _spectrum.Length == 0)
        {
            _musicEnergy = _musicBass = _musicMid = _musicHigh = 0;
            return;
        }

        // Das Spektrum kommt 0..1 aus der App. Wir bilden bewusst drei grobe Bänder:
        // Bass/Kick, Mittelton/Stimme/Gitarre, Höhe/Snare/Becken, dazu eine
        // gewichtete Gesamtenergie.
        var bins = _spectrum.Length;
        // For 64 bins the bands are 0–9, 10–37 and 38–63; with a single bin only the bass band has
        // data and the other bands return 0.
        var low = Math.Max(1, bins / 6);
        var mid = Math.Max(low + 1, bins * 3 / 5);

        var bass = BandRms(_spectrum, 0, low);
        var midLevel = BandRms(_spectrum, low, mid);
        var highLevel = BandRms(_spectrum, mid, bins);
        // Total energy is weighted from the ungained bands, then gained separately below.
        var rawEnergy = Math.Clamp(bass * 0.48f + midLevel * 0.34f + highLevel * 0.18f, 0f, 1f);

        // Vor dem Glätten werden die Pegel verstärkt und auf 0..1 begrenzt.
        bass = Math.Clamp(bass * 2.35f, 0f, 1f);
        midLevel = Math.Clamp(midLevel * 2.15f, 0f, 1f);
        highLevel = Math.Clamp(highLevel * 2.05f, 0f, 1f);
        rawEnergy = Math.Clamp(rawEnergy * 2.25f, 0f, 1f);

        // Frame time is clamped to 1–100 ms, so after a long stall a level moves at most about 67%
        // toward its target on a rise and about 27% on a fall.
        var dt = (float)Math.Clamp(delta.TotalSeconds, 0.001, 0.1);
        _musicBass = SmoothAudioLevel(_musicBass, bass, dt);
        _musicMid = SmoothAudioLevel(_musicMid, midLevel, dt);
        _musicHigh = SmoothAudioLevel(_musicHigh, highLevel, dt);
        _musicEnergy = SmoothAudioLevel(_musicEnergy, rawEnergy, dt);
    }

    /// <summary>
    /// Returns the root mean square of the values in the range [start, end); indices are clamped to
    /// the array, values to 0..1, and an empty range gives 0.
    /// </summary>
    private static float BandRms(float[] values, int start, int end)
    {
        start = Math.Clamp(start, 0, values.Length);
        end = Math.Clamp(end, start, values.Length);
        if (end <= start)
        {
            return 0;
        }

        double sum = 0;
        for (var i = start; i < end; i++)
        {
            var v = Math.Clamp(values[i], 0f, 1f);
            sum += v * v;
        }
        return (float)Math.Sqrt(sum / (end - start));
    }

    private static float SmoothAudioLevel(float current, float target, float dt)
    {
        // Attack schnell genug für Snare/Kick, Release weich genug für flüssige Läufe.
        var speed = target > current ? 11.0f : 3.2f;
        // Exponential approach that depends on elapsed time rather than frame count; at 60 fps a
        // rise covers about 17% of the gap per frame and a fall about 5%.
        var t = 1f - MathF.Exp(-speed * dt);
        return current + (target - current) * t;
    }

    /// <summary>
    /// Scales only the RGB channels, with each channel clamped to 0..255; alpha is unchanged.
    /// </summary>
    private static Color ApplyBrightness(Color color, float brightness)
    {
        brightness = Math.Clamp(brightness, 0f, 2f);
        var r = (int)Math.Round(color.R * brightness);
        var g = (int)Math.Round(color.G * brightness);
        var b = (int)Math.Round(color.B * brightness);
        return Color.FromArgb(color.A, Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
    }

    /// <summary>
    /// Unhooks all handlers first, then makes the control's context current before releasing the
    /// renderer. Exceptions there are ignored and the reference is still dropped, so a second call
    /// only repeats the unhooking.
    /// </summary>
    public void Dispose()
    {
        _control.Render -= OnRender;
        _control.MouseLeftButtonDown -= OnMouseLeftButtonDown;
        _control.KeyDown -= OnKeyDown;
        if (_renderer is not null)
        {
            try
            {
                _control.Context?.MakeCurrent();
                _renderer.Dispose();
            }
            catch
            {
            }
            _renderer = null;
        }
    }

    private static string SafeFontName(string? name)
        => string.IsNullOrWhiteSpace(name) ? "Segoe UI" : name;

    /// <summary>
    /// Clamps to 0..1 without allocating or throwing.
    /// </summary>
    private static double Clamp01(double value) => value < 0 ? 0 : value > 1 ? 1 : value;

    private static float SmoothStep(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Unlike SmoothStep, also has zero second derivative at 0 and 1, giving the softer focus zoom.
    /// </summary>
    private static float SmootherStep(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * t * (t * (6f * t - 15f) + 10f);
    }

    /// <summary>
    /// Accepts AARRGGBB or RRGGBB hex after trimming spaces and leading '#'; for example "#FF8800"
    /// gives (255, 255, 136, 0). Any other length, or digits that fail to parse, return the
    /// fallback.
    /// </summary>
    private static Color ParseColor(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var text = value.Trim().TrimStart('#');
        try
        {
            if (text.Length == 8)
            {
                var a = Convert.ToByte(text[..2], 16);
                var r = Convert.ToByte(text.Substring(2, 2), 16);
                var g = Convert.ToByte(text.Substring(4, 2), 16);
                var b = Convert.ToByte(text.Substring(6, 2), 16);
                return Color.FromArgb(a, r, g, b);
            }
            if (text.Length == 6)
            {
                var r = Convert.ToByte(text[..2], 16);
                var g = Convert.ToByte(text.Substring(2, 2), 16);
                var b = Convert.ToByte(text.Substring(4, 2), 16);
                return Color.FromArgb(255, r, g, b);
            }
        }
        catch
        {
        }
        return fallback;
    }

    private static Color Lerp(Color a, Color b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }
}
