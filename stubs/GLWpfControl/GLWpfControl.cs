/*
 * Stand-in for OpenTK 4 and OpenTK.GLWpfControl, which the package registry does not serve. It is
 * a plain WPF element, not a renderer: it raises Render once per WPF frame while it has a size and
 * reports its framebuffer size from its size and DPI. Like the real control, whose frame image covers
 * its whole area, it fills that area (transparently) so that WPF routes mouse input to the views.
 * The GL calls draw nothing; Gen and Create calls hand out new handles and status queries report
 * success, so the project's rendering code runs through.
 * Only the members that src/Rendering and MainWindow call are here.
 */
using System.Windows;
using System.Windows.Media;
using OpenTK.Windowing.Common;

namespace OpenTK.Windowing.Common
{
    public enum ContextProfile { Any, Compatability, Core }
}

namespace OpenTK.Mathematics
{
    /// <summary>Named by the program's global usings; the stand-in needs no type in it.</summary>
    internal static class NamespaceAnchor { }
}

namespace OpenTK.Wpf
{
    public sealed class GLWpfControlSettings
    {
        public int MajorVersion { get; set; } = 3;
        public int MinorVersion { get; set; } = 3;
        public ContextProfile Profile { get; set; } = ContextProfile.Any;
        public bool RenderContinuously { get; set; } = true;
        public bool UseDeviceDpi { get; set; }
        public int Samples { get; set; }
        public bool TransparentBackground { get; set; }
    }

    /// <summary>The GL context of the host; making it current has nothing to do here.</summary>
    public sealed class GraphicsContext
    {
        public void MakeCurrent() { }
    }

    public class GLWpfControl : FrameworkElement, IDisposable
    {
        private GLWpfControlSettings? _settings;
        private TimeSpan _lastFrame = TimeSpan.MinValue;

        /// <summary>Raised once per WPF frame with the time since the previous frame.</summary>
        public event Action<TimeSpan>? Render;

        public GraphicsContext? Context { get; private set; }

        public int FrameBufferWidth => (int)Math.Ceiling(ActualWidth * Scale(true));
        public int FrameBufferHeight => (int)Math.Ceiling(ActualHeight * Scale(false));

        public void Start(GLWpfControlSettings settings)
        {
            _settings = settings;
            Context = new GraphicsContext();
            CompositionTarget.Rendering += OnCompositionRendering;
        }

        private double Scale(bool horizontal)
        {
            if (_settings?.UseDeviceDpi != true)
                return 1;
            var dpi = VisualTreeHelper.GetDpi(this);
            return horizontal ? dpi.DpiScaleX : dpi.DpiScaleY;
        }

        private void OnCompositionRendering(object? sender, EventArgs e)
        {
            var now = ((RenderingEventArgs)e).RenderingTime;
            if (now == _lastFrame || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            var delta = _lastFrame == TimeSpan.MinValue ? TimeSpan.Zero : now - _lastFrame;
            _lastFrame = now;
            Render?.Invoke(delta);
        }

        /// <summary>WPF hit-tests only what an element draws; a transparent fill lets input reach the views.</summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }

        public void Dispose()
        {
            CompositionTarget.Rendering -= OnCompositionRendering;
            Context = null;
        }
    }
}
