/*
 * Shows a draggable card with one row per controlled session, keyed by client id, and raises
 * DisconnectRequested, FileTransferRequested or ChatRequested with that id when a row's buttons
 * are clicked. AddSession and RemoveSession keep the _rows dictionary and the SessionsPanel
 * children in step. The window is shown when a row is added while it is hidden, and hidden when
 * the last row goes. Until the user drags a row, the card is re-centred at the top of the primary
 * screen after each change. After a drag it is only kept within the screen it sits on.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace BranoMex;

public partial class ActiveSessionOverlay : Window
{
    public ActiveSessionOverlay()
    {
        InitializeComponent();
        // Centres the card once it has been laid out and ActualWidth is known.
        Loaded += (_, _) => PositionAtTopCenter();
    }

    /// <summary>
    /// Must be set to true before Close, or OnClosing cancels the close and the window stays open.
    /// </summary>
    public bool AllowClose { get; set; }

    public event Action<string>? DisconnectRequested;
    public event Action<string>? FileTransferRequested;
    public event Action<string>? ChatRequested;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Maps each client id to its row so duplicates can be detected and rows removed by id.
    /// </summary>
    private readonly Dictionary<string, Border> _rows = new();
    /// <summary>
    /// Set by the first drag and cleared only when the last session is removed.
    /// </summary>
    private bool _positionedByUser;

    public void AddSession(string clientId, string username)
    {
        // A client id that already has a row is ignored, so repeated adds never create duplicate
        // rows.
        if (_rows.ContainsKey(clientId))
        {
            return;
        }
        var row = BuildRow(clientId, username);
        _rows[clientId] = row;
        SessionsPanel.Children.Add(row);
        // Only auto-center while the user hasn't dragged the card — otherwise every new
        // controlled session would reset their chosen position.
        if (!_positionedByUser)
        {
            // Queued at Loaded priority so the new row has been measured first, and centring uses
            // the updated ActualWidth.
            Dispatcher.InvokeAsync(PositionAtTopCenter, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            // A dragged card is not moved back, but the taller card is clamped so the new row
            // stays on screen.
            Dispatcher.InvokeAsync(ClampToScreen, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        if (!IsVisible)
        {
            Show();
        }
    }

    public void RemoveSession(string clientId)
    {
        // Unknown ids are ignored, but the empty check below still runs.
        if (_rows.TryGetValue(clientId, out var row))
        {
            SessionsPanel.Children.Remove(row);
            _rows.Remove(clientId);
        }
        if (_rows.Count == 0)
        {
            Hide();
            _positionedByUser = false;   // reset for the next show
            return;
        }
        if (!_positionedByUser)
        {
            Dispatcher.InvokeAsync(PositionAtTopCenter, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private static Button BuildIconButton(string glyph, Color baseColor, Color hoverColor)
    {
        var baseBrush = new SolidColorBrush(baseColor);
        var hoverBrush = new SolidColorBrush(hoverColor);

        var btn = new Button
        {
            Content = glyph,
            Width = 26,
            Height = 26,
            Background = baseBrush,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            FontWeight = FontWeights.Bold,
            FocusVisualStyle = null,
        };

        // Override the default control template so Background actually applies on top of the
        // system theme — by default Button.Background uses BackgroundProperty, which the theme
        // outranks for IsMouseOver-style visual states.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Bd";
        border.SetValue(Border.BackgroundProperty, baseBrush);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;

        var hoverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBrush, "Bd"));
        template.Triggers.Add(hoverTrigger);
        btn.Template = template;

        return btn;
    }

    private Border BuildRow(string clientId, string username)
    {
        // Each button's Click handler captures clientId, so the raised event always names the
        // session of its own row.
        var disconnect = BuildIconButton("✕",
            Color.FromRgb(0xE5, 0x4B, 0x4B),
            Color.FromRgb(0xC5, 0x2E, 0x2E));
        disconnect.Margin = new Thickness(0, 0, 6, 0);
        disconnect.ToolTip = Localization.Instance.T("Disconnect");
        disconnect.Click += (_, _) => DisconnectRequested?.Invoke(clientId);

        var fileTransfer = BuildIconButton("📁",
            Color.FromRgb(0x4C, 0x6F, 0xFF),
            Color.FromRgb(0x3D, 0x5C, 0xE0));
        fileTransfer.Margin = new Thickness(0, 0, 6, 0);
        fileTransfer.ToolTip = Localization.Instance.T("FileTransfer");
        fileTransfer.Click += (_, _) => FileTransferRequested?.Invoke(clientId);

        var chat = BuildIconButton("💬",
            Color.FromRgb(0x4C, 0x6F, 0xFF),
            Color.FromRgb(0x3D, 0x5C, 0xE0));
        chat.Margin = new Thickness(0, 0, 8, 0);
        chat.ToolTip = Localization.Instance.T("Chat_ToolbarButton");
        chat.Click += (_, _) => ChatRequested?.Invoke(clientId);

        var idText = new TextBlock
        {
            Text = FormatClientId(clientId),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        var nameText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(username) ? "-" : username,
            Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(disconnect);
        stack.Children.Add(fileTransfer);
        stack.Children.Add(chat);
        stack.Children.Add(idText);
        stack.Children.Add(nameText);

        var row = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1F, 0x24, 0x30)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 14, 6),
            Margin = new Thickness(0, 0, 0, 4),
            Child = stack,
            Cursor = Cursors.SizeAll,
        };

        // DragMove starts a drag while the button is held. The flag is set first, so later adds
        // and removes no longer re-centre the card. After the drag, the card is clamped back onto
        // the screen under its top-left corner.
        row.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            _positionedByUser = true;
            try { DragMove(); } catch (InvalidOperationException) { /* mouse not held */ }
            ClampToScreen();
        };

        return row;
    }

    /// <summary>
    /// Only nine-character ids are grouped in threes, for example 123456789 as 123 456 789. Ids of
    /// other lengths are shown unchanged.
    /// </summary>
    private static string FormatClientId(string id)
    {
        if (id.Length != 9) return id;
        return $"{id[..3]} {id[3..6]} {id[6..]}";
    }

    private void PositionAtTopCenter()
    {
        // Falls back to a 1920x1080 area at the origin when no primary screen is reported.
        var screen = Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
        // The working area is in screen pixels, Left and Top in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(this);
        // Converts the pixel working area to device-independent units before centring. For
        // example, a working area 2880 pixels wide at a 1.5 scale is 1920 units wide, so a card
        // 400 units wide gets Left = 760. The card then sits 12 units below the top of the area.
        Left = screen.Left / dpi.DpiScaleX + (screen.Width / dpi.DpiScaleX - ActualWidth) / 2;
        Top = screen.Top / dpi.DpiScaleY + 12;
    }

    private void ClampToScreen()
    {
        // The screen is chosen by the card's top-left corner. Math.Max keeps the upper bound at or
        // above the lower one when the card is larger than the screen, since Math.Clamp throws if
        // min > max. Screen works in pixels, the window in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(this);
        var pixels = Screen.FromPoint(new System.Drawing.Point(
            (int)(Left * dpi.DpiScaleX), (int)(Top * dpi.DpiScaleY))).WorkingArea;
        var screen = new Rect(pixels.Left / dpi.DpiScaleX, pixels.Top / dpi.DpiScaleY,
            pixels.Width / dpi.DpiScaleX, pixels.Height / dpi.DpiScaleY);
        Left = Math.Clamp(Left, screen.Left, Math.Max(screen.Left, screen.Right - ActualWidth));
        Top = Math.Clamp(Top, screen.Top, Math.Max(screen.Top, screen.Bottom - ActualHeight));
    }
}
