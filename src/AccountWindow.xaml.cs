/*
 * Drives the device-linking dialog: the sign-in button asks AccountService to start a link, and
 * the service answers through events that carry a code and link URL, report success, report an
 * unlink, or report a failure. Each handler moves onto the UI thread, updates _linkUrl and
 * _codeExpiresAt, and calls ShowCorrectPanel, which shows one of three panels based on IsLinked
 * and on whether the code's expiry is still in the future. A one-second timer counts the code
 * down. Event subscriptions made in the constructor are removed in OnClosed.
 */
using BranoMex.Models;
using BranoMex.Services;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace BranoMex;

/// <summary>Pairs this device with the signed-in account (server link flow).</summary>
public partial class AccountWindow : Window
{
    private readonly AccountService _account;
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Stays at its default or DateTime.MinValue while no code is pending, so the comparison in
    /// ShowCorrectPanel reads as "not waiting for a code".
    /// </summary>
    private DateTime _codeExpiresAt;
    /// <summary>
    /// Evaluated each time the signed-in panel is refreshed, so RefreshTier picks up a changed tier
    /// without a new window.
    /// </summary>
    private readonly Func<string> _tierLabel;
    /// <summary>
    /// Empty until a code is issued; the copy, open-browser and manage actions check for empty
    /// before using it.
    /// </summary>
    private string _linkUrl = string.Empty;

    public AccountWindow(AccountService account, Func<string> tierLabel)
    {
        InitializeComponent();
        _account = account;
        _tierLabel = tierLabel;

        _account.LinkCodeIssued += OnLinkCodeIssued;
        _account.AccountLinked += OnAccountLinked;
        _account.AccountUnlinked += OnAccountUnlinked;
        _account.LinkFailed += OnLinkFailed;
        _countdown.Tick += OnCountdownTick;

        ApplyLocalization();
        ShowCorrectPanel();
    }

    private void ShowCorrectPanel()
    {
        var linked = _account.IsLinked;
        // The code panel wins only while unlinked and before expiry; once linked, a leftover
        // expiry time is ignored.
        var awaitingCode = !linked && _codeExpiresAt > DateTime.UtcNow;

        SignedInPanel.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
        CodePanel.Visibility = awaitingCode ? Visibility.Visible : Visibility.Collapsed;
        SignedOutPanel.Visibility = !linked && !awaitingCode ? Visibility.Visible : Visibility.Collapsed;

        if (linked)
        {
            var loc = Localization.Instance;
            // Falls back to the email when the display name is null, empty or whitespace.
            AccountNameText.Text = string.IsNullOrWhiteSpace(_account.DisplayName)
                ? _account.Email
                : _account.DisplayName;
            AccountEmailText.Text = _account.Email;
            AccountTierText.Text = string.Format(loc.T("Account_TierIs"), _tierLabel());
        }
    }

    private void ApplyLocalization()
    {
        var loc = Localization.Instance;
        Title = loc.T("Account_Title");
        SignedOutTitle.Text = loc.T("Account_SignInTitle");
        SignedOutBody.Text = loc.T("Account_SignInBody");
        SignInButton.Content = loc.T("Account_SignIn");
        SignedOutHint.Text = loc.T("Account_NoPasswordHint");
        CodeTitle.Text = loc.T("Account_CodeTitle");
        CodeBody.Text = loc.T("Account_CodeBody");
        OpenBrowserButton.Content = loc.T("Account_OpenBrowser");
        CopyLinkButton.Content = loc.T("Account_CopyLink");
        SignedInTitle.Text = loc.T("Account_Title");
        ManageButton.Content = loc.T("Account_Manage");
        SignOutButton.Content = loc.T("Account_SignOut");
        SignOutHint.Text = loc.T("Account_SignOutHint");
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        ShowStatus(string.Empty);
        // The button stays disabled during the request so repeated clicks cannot start overlapping
        // link attempts.
        SignInButton.IsEnabled = false;
        try
        {
            await _account.BeginLinkAsync();
        }
        catch (Exception)
        {
            ShowStatus(Localization.Instance.T("Account_LinkFailed"));
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private void OpenBrowserButton_Click(object sender, RoutedEventArgs e) => OpenBrowser();

    private void CopyLinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_linkUrl)) return;
        // Clipboard errors are swallowed, so a failed copy has no visible effect.
        try { Clipboard.SetText(_linkUrl); } catch (Exception) { }
    }

    private void ManageButton_Click(object sender, RoutedEventArgs e)
    {
        var serverUrl = string.IsNullOrEmpty(_linkUrl)
            ? (AppSettings.Load().ServerUrl ?? WebSocketManager.DefaultServerUrl).Replace("wss://", "https://").Replace("ws://", "http://").TrimEnd('/')
            : _linkUrl.Split("/link")[0];
        OpenUrl(serverUrl + "/dashboard.html");
    }

    /// <summary>
    /// Sign-out errors are ignored, and the panel is still recomputed from IsLinked in the finally
    /// block.
    /// </summary>
    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        SignOutButton.IsEnabled = false;
        try
        {
            await _account.LogoutAsync();
        }
        catch (Exception)
        {
        }
        finally
        {
            SignOutButton.IsEnabled = true;
            ShowCorrectPanel();
        }
    }

    private void OpenBrowser()
    {
        if (string.IsNullOrEmpty(_linkUrl)) return;
        OpenUrl(_linkUrl);
    }

    private void OpenUrl(string url)
    {
        // Only absolute http or https URLs are handed to the shell. Anything else shows the
        // open-browser failure status instead of starting a process.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            ShowStatus(Localization.Instance.T("Account_OpenBrowserFailed"));
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            ShowStatus(Localization.Instance.T("Account_OpenBrowserFailed"));
        }
    }

    /// <summary>
    /// Dispatcher.Invoke is needed because the handler may be raised off the UI thread, and the
    /// controls can only be touched on it.
    /// </summary>
    private void OnLinkCodeIssued(object? sender, WsMessage msg)
    {
        Dispatcher.Invoke(() =>
        {
            var raw = msg.LinkCode ?? string.Empty;
            // An eight-character code is shown split in half, for example ABCD1234 as ABCD-1234.
            // Codes of any other length are shown unchanged.
            CodeText.Text = raw.Length == 8 ? raw[..4] + "-" + raw[4..] : raw;
            _linkUrl = msg.LinkUrl ?? string.Empty;
            LinkUrlBox.Text = _linkUrl;
            // When the server gives no lifetime, the code is treated as valid for 600 seconds.
            _codeExpiresAt = DateTime.UtcNow.AddSeconds(msg.ExpiresInSeconds ?? 600);
            ShowStatus(string.Empty);
            ShowCorrectPanel();
            // Called once before Start so the countdown text is filled immediately instead of one
            // tick later.
            UpdateCountdown();
            _countdown.Start();
            OpenBrowser();
        });
    }

    private void OnAccountLinked(object? sender, WsMessage msg)
    {
        Dispatcher.Invoke(() =>
        {
            _countdown.Stop();
            // Clearing the expiry makes ShowCorrectPanel leave the code panel even if IsLinked
            // were not yet true.
            _codeExpiresAt = DateTime.MinValue;
            ShowStatus(string.Empty);
            ShowCorrectPanel();
        });
    }

    private void OnAccountUnlinked(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(ShowCorrectPanel);
    }

    public void RefreshTier()
    {
        ShowCorrectPanel();
    }

    private void OnLinkFailed(object? sender, string code)
    {
        Dispatcher.Invoke(() =>
        {
            SignInButton.IsEnabled = true;
            // Maps the server's failure code to a localization key. Any code other than the two
            // named ones gets the generic link-failed text.
            var key = code == "TooManyLinkRequests" ? "Error_TooManyAttempts"
                : code == "NotIdentified" ? "Status_RelayIdentityUnavailable"
                : "Account_LinkFailed";
            ShowStatus(Localization.Instance.T(key));
        });
    }

    private void OnCountdownTick(object? sender, EventArgs e) => UpdateCountdown();

    /// <summary>
    /// When the expiry has passed, stops the timer, clears the expiry and shows the expired status.
    /// ShowCorrectPanel then returns to the signed-out panel. Otherwise the remaining time is shown
    /// as m:ss, for example 90 seconds as 1:30.
    /// </summary>
    private void UpdateCountdown()
    {
        var remaining = _codeExpiresAt - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            _countdown.Stop();
            _codeExpiresAt = DateTime.MinValue;
            ShowStatus(Localization.Instance.T("Account_CodeExpired"));
            ShowCorrectPanel();
            return;
        }
        CountdownText.Text = string.Format(Localization.Instance.T("Account_CodeValidFor"), remaining.ToString(@"m\:ss"));
    }

    /// <summary>
    /// Detaching from AccountService stops its events from reaching this closed window and releases
    /// the service's references to it.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _account.LinkCodeIssued -= OnLinkCodeIssued;
        _account.AccountLinked -= OnAccountLinked;
        _account.AccountUnlinked -= OnAccountUnlinked;
        _account.LinkFailed -= OnLinkFailed;
        _countdown.Stop();
        _countdown.Tick -= OnCountdownTick;
        base.OnClosed(e);
    }
}
