using System;
using System.Windows.Forms;

namespace BranoMex.Services
{
    /// <summary>
    /// The program's icon in the notification area, with the ID in its tooltip and a menu to open
    /// the main window or exit.
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        private const string Title = "BranoMex.cc";
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _openItem = new();
        private readonly ToolStripMenuItem _exitItem = new();

        /// <summary>Raised on a double-click on the icon and by the menu's Open.</summary>
        public event Action? OpenRequested;

        /// <summary>Raised by the menu's Exit.</summary>
        public event Action? ExitRequested;

        /// <summary>
        /// Shows the icon at once, with the executable's own icon.
        /// </summary>
        public TrayIcon()
        {
            _openItem.Click += (_, _) => OpenRequested?.Invoke();
            _exitItem.Click += (_, _) => ExitRequested?.Invoke();
            var menu = new ContextMenuStrip();
            menu.Items.Add(_openItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_exitItem);
            _icon = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                Text = Title,
                ContextMenuStrip = menu,
            };
            _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
            Localize();
            _icon.Visible = true;
        }

        /// <summary>
        /// Shows text (the formatted ID) in the tooltip under the program's name.
        /// </summary>
        public void SetStatus(string text) => _icon.Text = Title + "\n" + text;

        /// <summary>
        /// Sets the menu texts in the current language.
        /// </summary>
        public void Localize()
        {
            _openItem.Text = Localization.Instance.T("Tray_Open");
            _exitItem.Text = Localization.Instance.T("Tray_Exit");
        }

        /// <summary>
        /// Shows a notification balloon from the icon.
        /// </summary>
        public void ShowBalloon(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

        /// <summary>
        /// Removes the icon from the notification area.
        /// </summary>
        public void Dispose()
        {
            _icon.Visible = false;
            _icon.ContextMenuStrip?.Dispose();
            _icon.Dispose();
        }
    }
}
