/*
 * Draws a one-pixel coloured outline around a screen rectangle using four borderless, topmost,
 * click-through windows, one per edge. Show builds and opens the windows once and Hide closes them
 * all, with a flag keeping the two calls paired; Dispose just hides.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Brushes = System.Windows.Media.Brushes;

namespace BranoMex.Services
{
    public sealed class ActiveSessionFrame : IDisposable
    {
        private static readonly Color FrameColor = Color.FromRgb(77, 107, 240);
        private const int Thickness = 1;
        private readonly List<Window> _edges = new();
        private bool _shown;

        public void Show(System.Drawing.Rectangle screen)
        {
            // A second Show before Hide is ignored, even when it is given a different rectangle.
            if (_shown) return;
            _shown = true;
            // For a 1920x1080 screen at 0,0 the edges are (0,0,1920,1), (0,1079,1920,1),
            // (0,0,1,1080) and (1919,0,1,1080), so the corners overlap.
            AddEdge(screen.Left, screen.Top, screen.Width, Thickness);
            AddEdge(screen.Left, screen.Bottom - Thickness, screen.Width, Thickness);
            AddEdge(screen.Left, screen.Top, Thickness, screen.Height);
            AddEdge(screen.Right - Thickness, screen.Top, Thickness, screen.Height);
        }

        private void AddEdge(double left, double top, double width, double height)
        {
            var w = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                AllowsTransparency = true,
                Background = new SolidColorBrush(FrameColor),
                Topmost = true,
                IsHitTestVisible = false,
                Focusable = false,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            w.Left = left; w.Top = top; w.Width = width; w.Height = height;
            _edges.Add(w);
            w.Show();
            // After the window is shown, it is passed to PixelPlacement.Place with the same
            // values, truncated to integers.
            PixelPlacement.Place(w, new System.Drawing.Rectangle((int)left, (int)top, (int)width, (int)height));
        }

        public void Hide()
        {
            if (!_shown) return;
            _shown = false;
            foreach (var w in _edges)
            {
                // Close errors are swallowed so that one failing edge does not stop the rest from
                // closing.
                try { w.Close(); } catch { }
            }
            _edges.Clear();
        }

        public void Dispose() => Hide();
    }
}
