using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace BranoMex.Services
{
    /// <summary>
    /// Covers one monitor with an opaque, topmost window showing a message, so that the local
    /// user does not see what the viewer does. The window is excluded from screen capture, so the
    /// viewer still sees the desktop, and mouse input passes through it to the windows beneath.
    /// </summary>
    public sealed class PrivacyScreenOverlay : IDisposable
    {
        /// <summary>
        /// The shown window, or null. It belongs to the UI thread, so every member must be called
        /// there.
        /// </summary>
        private Window? _window;
        private TextBlock? _message;

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;   // clicks (the viewer's too) reach the windows beneath

        /// <summary>
        /// Raised when the local user closes the cover (Alt+F4), not when Hide closes it.
        /// </summary>
        public event Action? ClosedByUser;

        /// <summary>
        /// Covers the monitor with these bounds (physical pixels) and shows message. When already
        /// shown, the cover moves there and its message is replaced.
        /// </summary>
        public void Show(System.Drawing.Rectangle bounds, string message)
        {
            if (_window == null)
            {
                _message = new TextBlock
                {
                    Foreground = Brushes.White,
                    FontSize = 28,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(40),
                };
                var window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    AllowsTransparency = true,
                    Background = Brushes.Black,
                    Topmost = true,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Content = _message,
                };
                // The native handle first exists at SourceInitialized.
                window.SourceInitialized += (_, _) =>
                {
                    var hwnd = new WindowInteropHelper(window).Handle;
                    SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
                    SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT);
                };
                // Hide forgets the window before closing it, so only a close by the user finds it
                // still current here.
                window.Closed += (_, _) =>
                {
                    if (_window != window) return;
                    _window = null;
                    ClosedByUser?.Invoke();
                };
                _window = window;
            }
            _message!.Text = message;
            _window.Left = bounds.Left;
            _window.Top = bounds.Top;
            _window.Width = bounds.Width;
            _window.Height = bounds.Height;
            _window.Show();
            PixelPlacement.Place(_window, bounds);
        }

        /// <summary>
        /// Removes the cover, if shown.
        /// </summary>
        public void Hide()
        {
            var window = _window;
            _window = null;
            window?.Close();
        }

        /// <summary>
        /// Removes the cover, if shown.
        /// </summary>
        public void Dispose() => Hide();
    }
}
