using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BranoMex;
using System.Windows.Controls;

namespace BranoMex.Dialogs;

/// <summary>
/// Connect-request dialog: a card anchored to the bottom-right of the primary work area.
/// On timeout the request is automatically denied.
/// </summary>
public partial class ConnectRequestWindow : Window
{
    public const int TimeoutSeconds = 30;

    /// <summary>
    /// The first tick after 1s shows 29, and the 30th tick declines, about 30 seconds after Loaded.
    /// </summary>
    private int _remaining = TimeoutSeconds;
    private bool _decided;
    /// <summary>
    /// Set in Closed so that Decide doesn't call Close on a window that is already closing.
    /// </summary>
    private bool _closed;
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>The viewer awaiting the decision.</summary>
    public string ViewerId { get; }

    /// <summary>True = allowed, false = denied or timed out.</summary>
    public event EventHandler<bool>? Decided;

    public ConnectRequestWindow(string viewerId, string peerName)
    {
        ViewerId = viewerId;
        InitializeComponent();

        var loc = Localization.Instance;
        TitleText.Text = loc.T("ConnectRequest_Title");
        BodyText.Text = loc.T("ConnectRequest_Body");
        AllowButton.Content = loc.T("ConnectRequest_Allow");
        DenyButton.Content = loc.T("ConnectRequest_Deny");

        PeerNameText.Text = peerName;
        PeerIdText.Text = MainWindow.FormatClientId(viewerId);
        UpdateCountdown();

        DragArea.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); }
                catch { /* DragMove throws if the button already let go — harmless */ }
            }
        };

        // Enter acts as the explicit deny action.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Decide(false);
                e.Handled = true;
            }
        };

        _countdown.Tick += (_, _) =>
        {
            _remaining--;
            if (_remaining <= 0)
            {
                Decide(false);   // timed out → auto-decline
                return;
            }
            UpdateCountdown();
        };

        Loaded += (_, _) =>
        {
            // ActualWidth and ActualHeight are only valid after layout, so positioning waits for
            // Loaded.
            PositionBottomRight();
            DenyButton.Focus();  // The explicit "deny" button gets focus by default.
            _countdown.Start();
        };

        // Closing by any other route, such as Alt+F4, still reports a denial.
        Closed += (_, _) =>
        {
            _closed = true;
            Decide(false);
        };
    }

    private void UpdateCountdown()
    {
        CountdownText.Text = Localization.Instance.T("ConnectRequest_Countdown", _remaining);
    }

    /// <summary>Anchor the card's bottom-right corner near the primary work area's corner.</summary>
    private void PositionBottomRight()
    {
        var area = SystemParameters.WorkArea;
        // The 8px gap is kept from the work-area edges. WorkArea excludes the taskbar.
        Left = area.Right - ActualWidth - 8;
        Top = area.Bottom - ActualHeight - 8;
    }

    private void AllowButton_Click(object sender, RoutedEventArgs e) => Decide(true);
    private void DenyButton_Click(object sender, RoutedEventArgs e) => Decide(false);

    private void Decide(bool allow)
    {
        // Deciding only once means Decided fires a single time, whether from a button, Enter, the
        // timeout or Closed.
        if (_decided) return;
        _decided = true;
        _countdown.Stop();
        Decided?.Invoke(this, allow);
        if (!_closed) Close();
    }
}
