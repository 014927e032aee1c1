/*
 * Lazily builds a borderless, transparent, topmost WPF window that covers the given monitor
 * rectangle, then adds Win32 extended styles once its native handle exists so mouse input passes
 * through to the windows beneath. AddStrokePoints scales normalized coordinate pairs to the
 * window's pixel size and appends them to one polyline per stroke id, creating that polyline with
 * the requested color the first time the id appears. Each stroke owns a dispatcher timer that
 * restarts on every batch, and the stroke is deleted when the timer fires. ClearAll, Hide and
 * Dispose all drop every stroke and stop every timer. Dispose also releases the window, so a later
 * EnsureShown builds a new one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BranoMex.Services
{
    /// <summary>
    /// Transparent, topmost, click-through overlay that shows strokes drawn by other
    /// participants over one monitor's area. It never takes focus or intercepts a click.
    /// </summary>
    public sealed class DrawOverlay : IDisposable
    {
        private Window? _window;
        private Canvas? _canvas;

        // Strokes by id. Each stroke is removed once StrokeLifetime passes without
        // new points arriving for it.
        private readonly Dictionary<int, Polyline> _strokes = new();
        /// <summary>
        /// One timer per stroke id, kept in step with _strokes, so a stroke and its timer are
        /// removed together.
        /// </summary>
        private readonly Dictionary<int, DispatcherTimer> _strokeTimers = new();
        private static readonly TimeSpan StrokeLifetime = TimeSpan.FromSeconds(15);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;   // click-through to whatever's beneath
        private const int WS_EX_LAYERED = 0x00080000;       // layered window
        private const int WS_EX_NOACTIVATE = 0x08000000;    // never steals focus from the foreground app

        /// <summary>
        /// False when no window has been created yet or after Dispose.
        /// </summary>
        public bool IsVisible => _window?.IsVisible == true;

        /// <summary>Start showing strokes over the given monitor's screen area.</summary>
        public void EnsureShown(System.Drawing.Rectangle monitorBounds)
        {
            if (_window == null)
            {
                _canvas = new Canvas { Background = Brushes.Transparent };
                _window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Topmost = true,
                    Focusable = false,
                    ShowActivated = false,
                    IsHitTestVisible = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Content = _canvas,
                };
                // Handle is zero until SourceInitialized fires, so the click-through styles can
                // only be applied from this event and not right after construction.
                _window.SourceInitialized += (_, _) => ApplyClickThrough(_window);
                _window.Left = monitorBounds.Left;
                _window.Top = monitorBounds.Top;
                _window.Width = monitorBounds.Width;
                _window.Height = monitorBounds.Height;
                // Bounds are set before Show so that, with manual startup location, the window
                // first appears over the monitor.
                _window.Show();
            }
            else
            {
                // Moving or resizing does not rescale strokes already drawn, because their points
                // were converted to pixels when they were added.
                _window.Left = monitorBounds.Left;
                _window.Top = monitorBounds.Top;
                _window.Width = monitorBounds.Width;
                _window.Height = monitorBounds.Height;
                if (!_window.IsVisible) _window.Show();
            }
        }

        private static void ApplyClickThrough(Window? window)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window!).Handle;
            // With no native window yet there is nothing to restyle.
            if (hwnd == IntPtr.Zero) return;
            // The new bits are ORed into the current extended style, so styles WPF already set for
            // the transparent window are kept.
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE);
        }

        /// <summary>
        /// Appends points to a stroke, in normalized [0,1]² coords (0,0 top-left).
        /// </summary>
        public void AddStrokePoints(int strokeId, IReadOnlyList<double> normalizedXy, string colorHex)
        {
            // Nothing to draw on until EnsureShown has run.
            if (_canvas == null || _window == null) return;

            // Fewer than two values cannot form a single x,y pair.
            if (normalizedXy.Count < 2) return;

            if (!_strokes.TryGetValue(strokeId, out var polyline))
            {
                polyline = new Polyline
                {
                    Stroke = ParseColorOrDefault(colorHex),
                    StrokeThickness = 3,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                };
                _strokes[strokeId] = polyline;
                _canvas.Children.Add(polyline);
            }

            // ActualWidth stays 0 until layout has run, so the requested size is used instead; on
            // a 1920x1080 monitor, the pair (0.5, 0.25) maps to (960, 270).
            double w = _window.ActualWidth > 0 ? _window.ActualWidth : _window.Width;
            double h = _window.ActualHeight > 0 ? _window.ActualHeight : _window.Height;

            // Values are read as pairs, and an odd trailing value is ignored: five values give two
            // points.
            for (int i = 0; i + 1 < normalizedXy.Count; i += 2)
            {
                // Out-of-range input is pinned to the edge, so -0.2 becomes 0 and 1.3 becomes the
                // full width.
                double x = Math.Clamp(normalizedXy[i], 0, 1) * w;
                double y = Math.Clamp(normalizedXy[i + 1], 0, 1) * h;
                polyline.Points.Add(new Point(x, y));
            }

            // The lifetime is counted from the most recent batch, not from when the stroke began.
            RearmStrokeTimer(strokeId);
        }

        private static SolidColorBrush ParseColorOrDefault(string colorHex)
        {
            try
            {
                // A null, empty or unparseable color string falls through to the fixed default
                // brush.
                if (!string.IsNullOrEmpty(colorHex))
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            }
            catch { /* fall through to default */ }
            return new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30));
        }

        private void RearmStrokeTimer(int strokeId)
        {
            if (_strokeTimers.TryGetValue(strokeId, out var existing))
            {
                // Stopping and then starting resets the countdown to the full interval.
                existing.Stop();
                existing.Start();
                return;
            }
            var timer = new DispatcherTimer { Interval = StrokeLifetime };
            // The timer stops itself first so it cannot tick again, and RemoveStroke then drops it
            // from the dictionary.
            timer.Tick += (_, _) => { timer.Stop(); RemoveStroke(strokeId); };
            _strokeTimers[strokeId] = timer;
            timer.Start();
        }

        private void RemoveStroke(int strokeId)
        {
            if (_strokes.TryGetValue(strokeId, out var polyline))
            {
                _canvas?.Children.Remove(polyline);
                _strokes.Remove(strokeId);
            }
            if (_strokeTimers.TryGetValue(strokeId, out var timer))
            {
                timer.Stop();
                _strokeTimers.Remove(strokeId);
            }
        }

        public void ClearAll()
        {
            _canvas?.Children.Clear();
            _strokes.Clear();
            // Stopping every timer keeps an old tick from firing against an id that may be reused
            // later.
            foreach (var t in _strokeTimers.Values) t.Stop();
            _strokeTimers.Clear();
        }

        public void Hide()
        {
            ClearAll();
            _window?.Hide();
        }

        public void Dispose()
        {
            ClearAll();
            // Any exception from Close is ignored, so the fields below are still cleared.
            try { _window?.Close(); }
            catch { /* already closing */ }
            // With the fields null, AddStrokePoints does nothing and the next EnsureShown creates
            // a fresh window and canvas.
            _window = null;
            _canvas = null;
        }
    }
}
