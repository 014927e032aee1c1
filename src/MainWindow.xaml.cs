using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using BranoMex.Dialogs;
using BranoMex.Models;
using BranoMex.Services;
using BranoMex.Services.Capture;

namespace BranoMex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// How long a viewer whose knock was denied at the prompt is rejected automatically.
        /// HandleAccessRequestAsync stores now plus this value under the viewer ID in
        /// _accessDeniedUntil, and a later allow removes the entry.
        /// </summary>
        private static readonly TimeSpan AccessDenyCooldown = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Maps relay error codes to localization keys for TranslateServerMessage. Several codes
        /// share one key: InvalidId shows the same text as ClientNotFound, and InvalidJson the same
        /// as MalformedMessage. A code missing from this map falls through to the message's own
        /// Reason or Message text.
        /// </summary>
        private static readonly Dictionary<string, string> ErrorCodeToLocaleKey = new()
        {
            ["InvalidPassword"] = "InvalidPassword",
            ["RejectedByUser"] = "RejectedByUser",
            ["ClientNotFound"] = "ClientNotFound",
            ["CannotConnectToSelf"] = "Status_CannotConnectSelf",
            ["InvalidId"] = "ClientNotFound",
            ["TooManyAttempts"] = "Error_TooManyAttempts",
            ["IdAlreadyConnected"] = "Error_IdAlreadyConnected",
            ["IdBelongsToAnotherDevice"] = "Error_IdBelongsToAnotherDevice",
            ["InvalidIdFormat"] = "Error_InvalidIdFormat",
            ["UnknownMessageType"] = "Error_UnknownMessageType",
            ["HostBusy"] = "Error_HostBusy",
            ["AccessDenied"] = "Error_AccessDenied",
            ["RequestsDisabled"] = "Error_RequestsDisabled",
            ["ConcurrentSessionLimit"] = "Error_ConcurrentSessionLimit",
            ["DeviceLimitReached"] = "Error_DeviceLimitReached",
            ["AssignIdFailed"] = "Error_AssignIdFailed",
            ["PersistIdFailed"] = "Error_PersistIdFailed",
            ["PersistRegistrationFailed"] = "Error_PersistRegistrationFailed",
            ["InvalidJson"] = "Error_MalformedMessage",
            ["MalformedMessage"] = "Error_MalformedMessage",
            ["InternalError"] = "Error_InternalError",
        };

        /// <summary>
        /// How many times RetryAfterDelayAsync may re-offer a direct path within one session.
        /// FinalizeAcceptedConnection resets _directOfferRetries to zero, so with 1 a session gets
        /// the first offer plus one retry.
        /// </summary>
        private const int MaxDirectOfferRetries = 1;
        /// <summary>
        /// Seconds sent to the viewer in RestartAck. The same value is also waited before
        /// RemoteRestart.RestartNow runs, so both sides use one delay.
        /// </summary>
        private const int RestartAckDelaySeconds = 5;
        /// <summary>
        /// Width and gap of the contacts column in device-independent units. ToggleContactsPanel
        /// grows or shrinks the window by their sum, 320.
        /// </summary>
        private const double ContactsPanelWidth = 300;
        private const double ContactsPanelGap = 20;

        /// <summary>
        /// UTC deadlines keyed by viewer ID. A request whose deadline is still in the future is
        /// rejected without showing a prompt.
        /// </summary>
        private readonly Dictionary<string, DateTime> _accessDeniedUntil = new();
        private readonly WebSocketManager _ws = new();
        private readonly ActiveSessionOverlay _sessionOverlay = new();
        private readonly ActiveSessionFrame _sessionFrame = new();
        private readonly DrawOverlay _drawOverlay = new();
        private readonly PrivacyScreenOverlay _privacyOverlay = new();
        /// <summary>
        /// Open host chat windows keyed by viewer ID. OpenHostChat adds an entry and each window's
        /// Closed handler removes it, so callers can check here before opening a second window.
        /// </summary>
        private readonly Dictionary<string, HostChatWindow> _chatWindows = new();
        /// <summary>
        /// Entitlement values. They start at these defaults, and ApplyEntitlements overwrites only
        /// the fields the relay actually sends. Numeric fields go through EntitlementBounds first.
        /// </summary>
        private string _tier = "free";
        private bool _allowFileTransfer = true;
        private bool _allowUnattended = true;
        private int _maxQuality = 100;
        private int _audioSampleRateHz = 16000;
        private int _deviceWindowDays = 30;
        private bool _allowRecording = true;
        /// <summary>
        /// Trimmed search text for the contacts list. An empty value lists every visible contact.
        /// </summary>
        private string _contactsFilter = string.Empty;

        /// <summary>
        /// Host-side key-exchange state for one pending viewer: the original ConnectRequest, one
        /// session per password kind (temp and perm), a failure flag per kind, and whether the
        /// viewer speaks protocol 4. ClearHostPake resets all six together.
        /// </summary>
        private WsMessage? _hostPakePendingRequest;
        private PakeSession? _hostPakeTemp;
        private PakeSession? _hostPakePerm;
        private bool _hostPakeTempFailed;
        private bool _hostPakePermFailed;
        private bool _hostPakeV4;
        /// <summary>
        /// The open accept/deny prompt for a request without a password. While it is non-null, any
        /// further request is rejected as HostBusy.
        /// </summary>
        private ConnectRequestWindow? _accessPrompt;
        private readonly AppSettingsData _settings;
        private string _temporaryPassword;
        private AccountService? _account;
        private HostService? _hostService;
        /// <summary>
        /// _closing is set once the window really shuts down and stops every background loop.
        /// _connecting stops ConnectButton_Click from starting a second attempt while one is
        /// pending.
        /// </summary>
        private bool _closing;
        private bool _connecting;
        private ViewerWindow? _viewerWindow;
        /// <summary>
        /// Host ID of the current viewer window. HandleDirectOffer answers offers only from this
        /// ID.
        /// </summary>
        private string? _viewerHostId;
        /// <summary>
        /// Count of consecutive failed relay connects. ScheduleReconnect waits 2 s times this
        /// count, capped at 30 s, and a successful ConnectAndRegisterAsync resets it to zero.
        /// </summary>
        private int _reconnectAttempt;
        /// <summary>
        /// Set while a viewer connect attempt is pending. Calling it ends the attempt and tells the
        /// host to drop the request.
        /// </summary>
        private Func<Task>? _cancelPendingConnect;
        /// <summary>
        /// Viewer ID of the session this computer is hosting. Many handlers ignore any message
        /// whose FromId differs from it.
        /// </summary>
        private string? _activeViewerId;
        private ClipboardFileTransfer? _clipboardTransfer;
        private AudioService? _audioCapture;
        /// <summary>
        /// Direct transport state, split by role. The host fields are cleared by DisposeDirect and
        /// ResetHostSessionState, the viewer fields by DisposeViewerDirect.
        /// </summary>
        private DirectChannel? _hostDirect;
        private DirectChannel? _viewerDirect;
        private UdpDirectChannel? _hostUdp;
        private UdpDirectChannel? _viewerUdp;
        private System.Security.Cryptography.ECDiffieHellman? _hostEcdh;
        private System.Security.Cryptography.ECDiffieHellman? _viewerEcdh;
        /// <summary>
        /// The viewer's key-exchange session for the temporary-password kind, or for a legacy host.
        /// ConnectButton_Click creates a fresh one for each attempt, and it is null for a knock.
        /// </summary>
        private PakeSession? _viewerPake;
        private int _directOfferRetries;
        private CancellationTokenSource? _directRetryCts;
        private TrayIcon? _tray;
        /// <summary>
        /// Set by the tray's exit command, by an update restart, or by Windows ending the session.
        /// It makes MainWindow_Closing really close instead of hiding to the tray.
        /// </summary>
        private bool _exitRequested;
        private SettingsWindow? _settingsWindow;
        private bool _updateLoopStarted;
        /// <summary>
        /// _updateBusy stops two update checks from overlapping. _updatePromptedVersion holds the
        /// last version offered to a pro user, so a declined prompt is not shown again for that
        /// version.
        /// </summary>
        private bool _updateBusy;
        private Version? _updatePromptedVersion;
        private bool _reconnectPending;
        /// <summary>
        /// Device budget taken from the entitlements. UpdateDeviceBudgetHint shows a hint once
        /// usage is within one device of the limit.
        /// </summary>
        private int _maxDistinctDevices;
        private int _devicesUsed;
        /// <summary>
        /// _identityFailed disables the ID, password and connect controls until the relay confirms
        /// an ID. _identityRetryRunning keeps the retry loop to a single instance.
        /// </summary>
        private bool _identityFailed;
        private bool _identityRetryRunning;
        private AccountWindow? _accountWindow;
        private CancellationTokenSource? _restartRetryCts;
        /// <summary>
        /// Timer that brings back the normal permanent-password status after a short confirmation.
        /// Each flash replaces it, so only the latest one fires.
        /// </summary>
        private DispatcherTimer? _permPasswordFlashTimer;

        /// <summary>
        /// Loads settings, generates a 6-character temporary password that is kept only in memory
        /// and so changes at every launch, fills each control from the settings, and wires up the
        /// closing and tray events. The relay connection starts later, in MainWindow_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The session overlay (a field) is the first Window made, so WPF took it as the main window.
            Application.Current.MainWindow = this;
            // Selection and toggle handlers raised while InitializeComponent sets control values
            // run before this assignment and see _settings as null. That is why many handlers
            // return early on null.
            _settings = AppSettings.Load();
            _temporaryPassword = SecureRandom.AlphanumericCode(6);
            _account = new AccountService(_ws, _settings);
            UpdateAccountChip();
            YourIdTextBox.Text = string.IsNullOrEmpty(_settings.ClientId) ? "..." : FormatClientId(_settings.ClientId);
            TempPasswordTextBox.Text = _temporaryPassword;
            ServerUrlTextBox.Text = _settings.ServerUrl;
            SelectLanguageInCombo(_settings.Language);
            RefreshRecentPartnerIds();
            RefreshContactsList();
            DebugLog.Enabled = _settings.DiagnosticsEnabled;
            DiagnosticsToggle.IsChecked = _settings.DiagnosticsEnabled;
            StatsHudDefaultToggle.IsChecked = _settings.StatsHudByDefault;
            SelectTransportInCombo(_settings.TransportMode);
            SelectMaxFpsInCombo(_settings.MaxFps);
            SelectCaptureBackendInCombo(_settings.CaptureBackend);
            SelectVideoCodecInCombo(_settings.VideoCodec);
            RefreshMonitorComboBox();
            SelectThemeInCombo(_settings.Theme);
            AutoStartToggle.IsChecked = _settings.AutoStartOnLogin;
            AutoUpdateToggle.IsChecked = _settings.AutoUpdateEnabled;
            // Selects the interval item whose string Tag equals the saved number of minutes.
            foreach (ComboBoxItem item in UpdateIntervalComboBox.Items)
            {
                if ((string)item.Tag == _settings.UpdateCheckIntervalMinutes.ToString())
                {
                    UpdateIntervalComboBox.SelectedItem = item;
                }
            }
            // No item matched the saved value, so the fourth item is used as the default.
            if (UpdateIntervalComboBox.SelectedItem == null)
            {
                UpdateIntervalComboBox.SelectedIndex = 3;
            }
            ConnectionRequestsToggle.IsChecked = _settings.AllowConnectionRequests;
            ClipboardSyncToggle.IsChecked = _settings.ClipboardSyncEnabled;
            ScreenRecordingToggle.IsChecked = _settings.AutoRecordSessions;
            ShowRecordingFolder();
            CloseToTrayToggle.IsChecked = _settings.CloseToTray;
            // Both null and true select index 1 (separate taskbar buttons). Only an explicit false
            // selects index 0.
            SessionWindowsComboBox.SelectedIndex = _settings.SessionWindowsSeparateInTaskbar != false ? 1 : 0;
            AudioToggle.IsChecked = _settings.AudioEnabled;
            // Autostart is registered again at every launch while the setting is on, so the
            // registration always matches the saved choice.
            if (_settings.AutoStartOnLogin)
            {
                RemoteRestart.SetAutoStartRegistered(true);
            }
            UpdateFirewallWarning();
            VersionText.Text = "v" + AppVersion.Current;
            ApplyLocalization();
            UpdatePermPasswordStatus();
            // Shown until ConnectAndRegisterAsync reports either success or failure.
            SetRelayStatus(Localization.Instance.T("Status_Connecting"), StatusKind.Working);
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            _tray = new TrayIcon();
            _tray.OpenRequested += ShowFromTray;
            _tray.ExitRequested += ExitApplication;
            // Makes a Windows logoff or shutdown take the full close path, so the close-to-tray
            // logic in MainWindow_Closing does not cancel it.
            Application.Current.SessionEnding += (_, _) => _exitRequested = true;
        }

        /// <summary>
        /// Closing hides to the tray instead of exiting when the user asked for that, when a
        /// permanent password or autostart is set, or while a session is active in either role.
        /// </summary>
        private bool ShouldStayInTray()
        {
            return _settings.CloseToTray || _settings.HasPermanentPassword || _settings.AutoStartOnLogin
                || _activeViewerId != null || _viewerWindow != null;
        }

        /// <summary>
        /// Brings the window back from the tray, undoing a minimise, and moves it to the front.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        /// <summary>
        /// Sets _exitRequested before Close, so the Closing handler takes the full shutdown path
        /// instead of hiding.
        /// </summary>
        private void ExitApplication()
        {
            _exitRequested = true;
            Close();
        }

        /// <summary>
        /// Keeps a single settings window, reusing the open one. The monitor list is read again
        /// first so that newly attached displays appear. The section elements come from this
        /// window's own XAML and are handed to SettingsWindow together with their host panel.
        /// </summary>
        private void SettingsGearButton_Click(object sender, RoutedEventArgs e)
        {
            if (_settingsWindow != null)
            {
                _settingsWindow.Activate();
                return;
            }
            RefreshMonitorComboBox();
            var loc = Localization.Instance;
            _settingsWindow = new SettingsWindow(SettingsSectionsHost, new (string, FrameworkElement)[]
            {
                (loc.T("SettingsSection_General"), SettingsGeneralSection),
                (loc.T("SettingsSection_Connection"), SettingsConnectionSection),
                (loc.T("SettingsSection_Display"), SettingsDisplaySection),
                (loc.T("SettingsSection_Updates"), SettingsUpdatesSection),
                (loc.T("SettingsSection_Diagnostics"), SettingsDiagnosticsSection),
            }, loc.T("Settings"))
            {
                Owner = this,
            };
            // Clearing the reference when the window closes lets the next click build a new one.
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }

        /// <summary>
        /// The null check skips the event that fires while InitializeComponent sets IsChecked,
        /// before _settings exists.
        /// </summary>
        private void CloseToTrayToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            _settings.CloseToTray = CloseToTrayToggle.IsChecked == true;
            AppSettings.Save(_settings);
        }

        private void SessionWindowsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settings == null || SessionWindowsComboBox.SelectedItem is not ComboBoxItem item)
            {
                return;
            }
            // The Tag "Separate" means one taskbar button per session window; any other tag means
            // grouped. An unchanged value is not saved again.
            bool separate = (string)item.Tag == "Separate";
            if (separate == _settings.SessionWindowsSeparateInTaskbar)
            {
                return;
            }
            _settings.SessionWindowsSeparateInTaskbar = separate;
            AppSettings.Save(_settings);
        }

        /// <summary>
        /// An empty or whitespace setting means the default folder. The default is displayed but
        /// not written back into the settings.
        /// </summary>
        private void ShowRecordingFolder()
        {
            RecordingFolderTextBox.Text = string.IsNullOrWhiteSpace(_settings.RecordingFolder)
                ? AppSettingsData.DefaultRecordingFolder
                : _settings.RecordingFolder;
        }

        private void RecordingFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens in the current folder only if that folder still exists. Cancelling
            // leaves the setting unchanged.
            var dialog = new OpenFolderDialog
            {
                Title = Localization.Instance.T("RecordingFolder"),
                InitialDirectory = Directory.Exists(RecordingFolderTextBox.Text) ? RecordingFolderTextBox.Text : null,
            };
            if (dialog.ShowDialog(Window.GetWindow(RecordingFolderButton)) != true)
            {
                return;
            }
            _settings.RecordingFolder = dialog.FolderName;
            AppSettings.Save(_settings);
            ShowRecordingFolder();
        }

        private void UpdateIntervalComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Saves only when the tag parses as an integer and differs from the stored interval. 0
            // is accepted and stops the periodic checks in UpdateLoopAsync.
            if (UpdateIntervalComboBox.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && int.TryParse(tag, out int minutes)
                && minutes != _settings.UpdateCheckIntervalMinutes)
            {
                _settings.UpdateCheckIntervalMinutes = minutes;
                AppSettings.Save(_settings);
            }
        }

        private void RegenerateTempPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the temporary password in memory. Host key exchanges that have already
            // started keep the session built from the old value, and later ones use the new value.
            _temporaryPassword = SecureRandom.AlphanumericCode(6);
            TempPasswordTextBox.Text = _temporaryPassword;
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOnboarding();
        }

        /// <summary>
        /// Shows the guide on every call, but sets OnboardingShown only the first time. Once it is
        /// set, MainWindow_Loaded no longer opens the guide on its own.
        /// </summary>
        private void ShowOnboarding()
        {
            var loc = Localization.Instance;
            Dialog.InfoWithContent(loc.T("Onboarding_Title"), loc.T("Onboarding_Intro"), BuildOnboardingSteps(), this);
            if (_settings.OnboardingShown)
            {
                return;
            }
            _settings.OnboardingShown = true;
            AppSettings.Save(_settings);
        }

        /// <summary>
        /// Builds the two numbered step cards for the onboarding dialog. Colours are set with
        /// SetResourceReference, so the cards follow a theme change even while open. Each card is a
        /// DockPanel with the number docked left and the title and body stack filling the rest.
        /// Every card except the last gets an 8-unit bottom margin.
        /// </summary>
        internal static UIElement BuildOnboardingSteps()
        {
            var loc = Localization.Instance;
            var panel = new StackPanel();
            var steps = new (string Title, string Body)[]
            {
                (loc.T("Onboarding_Step1Title"), loc.T("Onboarding_Step1Body")),
                (loc.T("Onboarding_Step2Title"), loc.T("Onboarding_Step2Body")),
            };
            for (int i = 0; i < steps.Length; i++)
            {
                var number = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 12, 0),
                };
                number.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                var title = new TextBlock
                {
                    Text = steps[i].Title,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                };
                var body = new TextBlock
                {
                    Text = steps[i].Body,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0),
                    LineHeight = 19,
                };
                body.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                var text = new StackPanel();
                text.Children.Add(title);
                text.Children.Add(body);
                var row = new DockPanel
                {
                    Margin = new Thickness(0, 0, 0, 12),
                    LastChildFill = true,
                };
                DockPanel.SetDock(number, Dock.Left);
                row.Children.Add(number);
                row.Children.Add(text);
                var card = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 12, 14, 2),
                    Margin = new Thickness(0, 0, 0, i == steps.Length - 1 ? 0 : 8),
                    Child = row,
                };
                card.SetResourceReference(Border.BackgroundProperty, "FieldBackground");
                card.SetResourceReference(Border.BorderBrushProperty, "BorderSoft");
                panel.Children.Add(card);
            }
            return panel;
        }

        private void CopyIdButton_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboardWithFeedback(YourIdTextBox.Text, CopyIdButton);
        }

        private void CopyTempPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboardWithFeedback(TempPasswordTextBox.Text, CopyTempPasswordButton);
        }

        /// <summary>
        /// Copies the text and shows a "Copied" tooltip for 1.5 s. Placeholder values are not
        /// copied: "..." appears while no ID is known, and "—" in the identity-failed state. If
        /// Clipboard.SetText throws a COMException, no feedback is shown.
        /// </summary>
        private void CopyToClipboardWithFeedback(string text, Button button)
        {
            if (string.IsNullOrEmpty(text) || text == "..." || text == "—")
            {
                return;
            }
            try
            {
                Clipboard.SetText(text);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return;
            }
            button.ToolTip = Localization.Instance.T("Copied");
            // Each click gets its own timer, which stops itself after its first tick. With rapid
            // clicks, an earlier timer may therefore clear the tooltip before the newest one
            // would.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                button.ToolTip = null;
            };
            timer.Start();
        }

        /// <summary>
        /// Runs once the window has loaded. It creates the host service, connects the session
        /// overlay's actions to relay messages and windows, and subscribes to relay events. It
        /// connects only after that, so the IdAssigned or Registered reply cannot arrive before a
        /// handler is listening.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _hostService = new HostService(_ws) { MaxFps = _settings.MaxFps };
            // Dispatcher.Invoke lets these host-service handlers run correctly even when raised
            // from a thread other than the UI thread.
            _hostService.SessionEnded += (_, _) => Dispatcher.Invoke(() =>
            {
                SetHostStatus(Localization.Instance.T("Status_Waiting"), StatusKind.Neutral);
                ResetHostSessionState();
            });
            _hostService.SessionTimeWarning += (_, _) => Dispatcher.Invoke(() =>
            {
                SetHostStatus(Localization.Instance.T("Status_SessionTimeWarning"), StatusKind.Working);
            });
            _sessionOverlay.FileTransferRequested += viewerId => Dispatcher.Invoke(() =>
            {
                new FileTransferWindow(_ws, viewerId, viewerId) { Owner = this }.Show();
            });
            _sessionOverlay.ChatRequested += viewerId => Dispatcher.Invoke(() =>
            {
                if (_chatWindows.TryGetValue(viewerId, out var existing))
                {
                    existing.Activate();
                    return;
                }
                OpenHostChat(viewerId);
            });
            // Tells the viewer first, then stops capture, then removes the overlay entry and
            // clears the per-session state on the UI thread.
            _sessionOverlay.DisconnectRequested += async viewerId =>
            {
                await _ws.SendAsync(new WsMessage { Type = "Disconnect", TargetId = viewerId });
                _hostService?.Stop();
                Dispatcher.Invoke(() =>
                {
                    SetHostStatus(Localization.Instance.T("Status_Waiting"), StatusKind.Neutral);
                    _sessionOverlay.RemoveSession(viewerId);
                    ResetHostSessionState();
                });
            };
            _ws.MessageReceived += Ws_MessageReceived;
            _ws.Disconnected += Ws_Disconnected;
            // The --tray argument hides the window only when closing it would keep the app in the
            // tray anyway. Otherwise the argument is ignored and the window stays visible.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--tray") >= 0 && ShouldStayInTray())
            {
                Hide();
            }
            // Unchecks the toggle when the privacy overlay is closed from the overlay itself,
            // keeping the two in step.
            _privacyOverlay.ClosedByUser += () => PrivacyModeToggle.IsChecked = false;
            if (!_settings.OnboardingShown)
            {
                ShowOnboarding();
            }
            await ConnectAndRegisterAsync();
        }

        /// <summary>
        /// Opens a chat window for a viewer and registers it in _chatWindows until it closes.
        /// Callers check the dictionary first; calling this twice for one ID would replace the
        /// entry with the newer window.
        /// </summary>
        private HostChatWindow OpenHostChat(string viewerId)
        {
            var chat = new HostChatWindow(_ws, viewerId, viewerId) { Owner = this };
            _chatWindows[viewerId] = chat;
            chat.Closed += (_, _) => _chatWindows.Remove(viewerId);
            chat.Show();
            return chat;
        }

        // ---------- updates ----------

        private void StartUpdateLoop()
        {
            // Every IdAssigned or Registered message calls this, including after reconnects, so
            // the flag lets the loop start only once. Stale staging files are cleaned up before
            // the first check.
            if (_updateLoopStarted)
            {
                return;
            }
            _updateLoopStarted = true;
            UpdateService.CleanStaleStaging();
            _ = UpdateLoopAsync();
        }

        /// <summary>
        /// Checks once, then polls every minute until the configured interval has passed since that
        /// check, and checks again. The interval is read again each minute, so a changed setting
        /// applies without a restart. With 0 the inner loop never breaks until the setting turns
        /// positive or _closing is set. Example: an interval of 60 gives a check about every 60
        /// minutes plus the time the check itself took.
        /// </summary>
        private async Task UpdateLoopAsync()
        {
            while (!_closing)
            {
                try
                {
                    await CheckForUpdateAsync();
                }
                catch (Exception ex)
                {
                    // Logging the exception keeps one failed check from ending the loop.
                    UpdateApplier.Log("update check threw: " + ex.Message);
                }
                DateTime last = DateTime.UtcNow;
                while (!_closing)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1));
                    int interval = _settings.UpdateCheckIntervalMinutes;
                    if (interval > 0 && DateTime.UtcNow - last >= TimeSpan.FromMinutes(interval))
                    {
                        break;
                    }
                }
            }
        }

        private async Task CheckForUpdateAsync()
        {
            // Skips the check when another one is running or the window is closing. A pro user
            // with auto-update off gets no checks at all. A free user is always checked, because
            // ApplyEntitlements forces that toggle on and disables it.
            if (_updateBusy || _closing)
            {
                return;
            }
            bool isPro = _tier.Equals("pro", StringComparison.OrdinalIgnoreCase);
            if (isPro && !_settings.AutoUpdateEnabled)
            {
                return;
            }
            _updateBusy = true;
            try
            {
                await CheckForUpdateCoreAsync(isPro);
            }
            finally
            {
                _updateBusy = false;
            }
        }

        /// <summary>
        /// Looks for a newer version and decides how to apply it. Nothing is installed while a
        /// session is being hosted or viewed. The free tier downloads and installs without asking.
        /// The pro tier is asked once per version, and the session state is checked again after the
        /// dialog, because a session may have started while it was open.
        /// </summary>
        private async Task CheckForUpdateCoreAsync(bool isPro)
        {
            var service = new UpdateService(_settings.UpdateUrl);
            var info = await service.CheckAsync(default);
            if (info == null || _closing)
            {
                return;
            }
            if ((_hostService?.IsRunning ?? false) || _activeViewerId != null || _viewerWindow != null)
            {
                UpdateApplier.Log($"{info.Version} is available; deferred, a session is running");
                return;
            }
            var loc = Localization.Instance;
            if (!isPro)
            {
                UpdateApplier.Log($"{info.Version} is available; free tier, installing without asking");
                await DownloadAndApplyUpdateAsync(service, info, false);
                return;
            }
            if (_updatePromptedVersion == info.Version)
            {
                return;
            }
            _updatePromptedVersion = info.Version;
            // Size in whole MiB by integer division, at least 1. Example: 500,000 bytes shows as
            // 1, and 3,500,000 bytes as 3.
            long sizeMb = Math.Max(1L, info.SizeBytes / 1048576L);
            string body = string.Format(loc.T("Update_AvailableBody"), info.Version.ToString(3), sizeMb)
                + (string.IsNullOrWhiteSpace(info.Notes) ? string.Empty : "\n\n" + info.Notes);
            if (!Dialog.Confirm(loc.T("Update_AvailableTitle"), body, loc.T("Update_Install"), loc.T("Update_Later"), DialogKind.Info, this))
            {
                return;
            }
            if ((_hostService?.IsRunning ?? false) || _activeViewerId != null || _viewerWindow != null)
            {
                return;
            }
            await DownloadAndApplyUpdateAsync(service, info, true);
        }

        /// <summary>
        /// Downloads the package, showing percentage progress in the relay status line, then hands
        /// it to the external applier and exits. interactive decides whether a failed download also
        /// shows a dialog. If a session began during the download, the package is not applied and
        /// the status goes back to Connected.
        /// </summary>
        private async Task DownloadAndApplyUpdateAsync(UpdateService service, UpdateService.UpdateInfo info, bool interactive)
        {
            var loc = Localization.Instance;
            SetRelayStatus(loc.T("Update_Downloading"), StatusKind.Working);
            var progress = new Progress<int>(p =>
                SetRelayStatus(string.Format(loc.T("Update_DownloadingPercent"), p), StatusKind.Working));
            string? package = await service.DownloadAsync(info, progress, default);
            if (package == null)
            {
                SetRelayStatus(loc.T("Update_Failed"), StatusKind.Bad);
                if (interactive)
                {
                    Dialog.Warn(loc.T("Update_AvailableTitle"), loc.T("Update_FailedBody"), this);
                }
                return;
            }
            if ((_hostService?.IsRunning ?? false) || _activeViewerId != null || _viewerWindow != null)
            {
                UpdateApplier.Log($"{info.Version} downloaded; not applied, a session started meanwhile");
                SetRelayStatus(loc.T("Status_Connected"), StatusKind.Good);
                return;
            }
            // Passes the install folder without a trailing separator, plus !IsVisible, which is
            // true when this instance is running hidden in the tray.
            if (!UpdateService.LaunchApplier(package, AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), !IsVisible))
            {
                SetRelayStatus(loc.T("Update_Failed"), StatusKind.Bad);
                return;
            }
            SetRelayStatus(loc.T("Update_Restarting"), StatusKind.Working);
            ExitApplication();
        }

        // ---------- relay connection ----------

        private async Task ConnectAndRegisterAsync()
        {
            // Opens the relay socket and identifies this device. With no saved client ID it
            // requests one; otherwise it registers the saved ID. Either way the device hash is
            // sent along, and the reply is handled later in Ws_MessageReceived. On success the
            // backoff counter resets and a linked account is re-linked. Any exception, from
            // connecting or from sending, shows the server as unreachable and schedules another
            // attempt.
            try
            {
                await _ws.ConnectAsync(_settings.ServerUrl);
                string deviceHash = DeviceIdentity.GetDeviceHash();
                if (string.IsNullOrEmpty(_settings.ClientId))
                {
                    await _ws.SendAsync(new WsMessage { Type = "RequestId", DeviceHash = deviceHash });
                }
                else
                {
                    await _ws.SendAsync(new WsMessage { Type = "Register", ClientId = _settings.ClientId, DeviceHash = deviceHash });
                }
                _reconnectAttempt = 0;
                SetHostStatus(Localization.Instance.T("Status_Waiting"), StatusKind.Neutral);
                SetRelayStatus(Localization.Instance.T("Status_Connected"), StatusKind.Good);
                if (_account != null)
                {
                    await _account.TryRelinkAsync();
                }
            }
            catch (Exception)
            {
                SetHostStatus(Localization.Instance.T("Status_ServerUnreachable"), StatusKind.Bad);
                SetRelayStatus(Localization.Instance.T("Status_ServerUnreachable"), StatusKind.Bad);
                ScheduleReconnect();
            }
        }

        private void Ws_Disconnected(object? sender, EventArgs e)
        {
            // Ignored during shutdown, because MainWindow_Closing closes the socket itself.
            // Otherwise the hosted session is stopped and torn down, and reconnection starts.
            if (_closing)
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                SetHostStatus(Localization.Instance.T("Status_Disconnected"), StatusKind.Bad);
                SetRelayStatus(Localization.Instance.T("Status_Disconnected"), StatusKind.Bad);
                _hostService?.Stop();
                ResetHostSessionState();
                ScheduleReconnect();
            });
        }

        private void ResetHostSessionState()
        {
            // Tears down everything tied to the hosted session: the viewer's overlay entry and
            // socket crypto, the frame, chats, clipboard transfer and audio, the host send hooks,
            // any pending direct-offer retry, the direct channels and key pair, the drawing and
            // privacy overlays, and the toolbar toggles. It may be called with no active session,
            // since every step checks for null.
            if (_activeViewerId != null)
            {
                _sessionOverlay.RemoveSession(_activeViewerId);
                _ws.ClearSessionCrypto(_activeViewerId);
                _activeViewerId = null;
            }
            _sessionFrame.Hide();
            // Loops over a copy because each Close raises Closed, and that handler removes the
            // entry from _chatWindows.
            foreach (var chat in new List<HostChatWindow>(_chatWindows.Values))
            {
                chat.Close();
            }
            FileTransferButton.Visibility = Visibility.Collapsed;
            BlockViewerInputToggle.IsEnabled = false;
            PrivacyModeToggle.IsEnabled = false;
            _clipboardTransfer?.Dispose();
            _clipboardTransfer = null;
            _audioCapture?.Dispose();
            _audioCapture = null;
            if (_hostService != null)
            {
                _hostService.BinarySend = null;
                _hostService.ExpectedViewerId = null;
            }
            _directRetryCts?.Cancel();
            _hostDirect?.Dispose();
            _hostDirect = null;
            _hostUdp?.Dispose();
            _hostUdp = null;
            _hostEcdh?.Dispose();
            _hostEcdh = null;
            // Resets the reported path. RecomputeHostPath sets it again once a direct channel is
            // ready in a later session.
            _ws.TransportMode = "Relay";
            _drawOverlay.Hide();
            if (_hostService != null)
            {
                _hostService.ViewerInputBlocked = false;
            }
            _privacyOverlay.Hide();
            if (BlockViewerInputToggle != null)
            {
                BlockViewerInputToggle.IsChecked = false;
            }
            if (PrivacyModeToggle != null)
            {
                PrivacyModeToggle.IsChecked = false;
            }
        }

        private async void ScheduleReconnect()
        {
            // Waits with a linear backoff, then reconnects if that is still needed. Example: the
            // 3rd consecutive failure waits 6 s, and from the 15th failure on the wait stays at 30
            // s.
            if (_closing)
            {
                return;
            }
            // _reconnectPending keeps disconnect events and failed connects from starting parallel
            // waits. It covers the wait only, so a failed connect schedules the next attempt.
            if (_reconnectPending)
            {
                return;
            }
            _reconnectPending = true;
            try
            {
                _reconnectAttempt++;
                await Task.Delay(Math.Min(30000, 2000 * _reconnectAttempt));
            }
            finally
            {
                _reconnectPending = false;
            }
            // A connect made elsewhere during the wait, such as from the Apply server button,
            // makes this attempt unnecessary.
            if (_closing || _ws.IsConnected)
            {
                return;
            }
            await ConnectAndRegisterAsync();
        }

        private void Ws_MessageReceived(object? sender, WsMessage msg)
        {
            // Dispatches relay messages by type, and every UI-touching case is marshalled with
            // Dispatcher.Invoke. A viewer connect in progress also receives every message through
            // its own handler, so JPakeRound messages reach both. The host handlers drop them
            // unless the sender is the viewer pending on this host.
            switch (msg.Type)
            {
                case "ConnectRequest":
                    Dispatcher.Invoke(() => HandleIncomingConnectRequest(msg));
                    break;
                case "Disconnect":
                    // Cancels a pending prompt or key exchange from that peer.
                    // AbandonPendingHandshake ignores peers that have neither.
                    Dispatcher.Invoke(() => AbandonPendingHandshake(msg.FromId));
                    break;
                case "JPakeRound1":
                    Dispatcher.Invoke(() => HandleHostPakeRound1(msg));
                    break;
                case "JPakeRound2":
                    Dispatcher.Invoke(() => HandleHostPakeRound2(msg));
                    break;
                case "JPakeRound3":
                    Dispatcher.Invoke(() => HandleHostPakeRound3(msg));
                    break;
                case "IdAssigned":
                case "Registered":
                    // An ID reply without an ID is ignored. Otherwise the ID is saved, the
                    // identity-failed state is lifted, the entitlements carried in the same
                    // message are applied, and the update loop starts once.
                    if (string.IsNullOrEmpty(msg.ClientId))
                    {
                        break;
                    }
                    Dispatcher.Invoke(() =>
                    {
                        _settings.ClientId = msg.ClientId;
                        AppSettings.Save(_settings);
                        _tray?.SetStatus(FormatClientId(_settings.ClientId));
                        ExitIdentityFailedState();
                        YourIdTextBox.Text = FormatClientId(_settings.ClientId);
                        ApplyEntitlements(msg);
                        StartUpdateLoop();
                    });
                    break;
                case "ServerStats":
                    Dispatcher.Invoke(() => ApplyServerStats(msg));
                    break;
                case "LinkCodeIssued":
                    Dispatcher.Invoke(() => _account?.HandleLinkCodeIssued(msg));
                    break;
                case "AccountLinked":
                    Dispatcher.Invoke(() =>
                    {
                        _account?.HandleAccountLinked(msg);
                        ApplyEntitlements(msg);
                        UpdateAccountChip();
                        _ = RequestContactsAsync();
                    });
                    break;
                case "ContactsState":
                    Dispatcher.Invoke(() => ApplyContactsState(msg));
                    break;
                case "AccountUnlinked":
                    Dispatcher.Invoke(() =>
                    {
                        _account?.HandleAccountUnlinked();
                        UpdateAccountChip();
                        SetHostStatus(Localization.Instance.T("Account_SignedOutRemotely"), StatusKind.Neutral);
                    });
                    break;
                case "EntitlementsChanged":
                    Dispatcher.Invoke(() => ApplyEntitlements(msg));
                    break;
                case "DirectOffer":
                    Dispatcher.Invoke(() => HandleDirectOffer(msg));
                    break;
                case "DirectAnswer":
                    Dispatcher.Invoke(() => HandleDirectAnswer(msg));
                    break;
                case "RestartHost":
                    // Restart, drawing, chat and clear messages are accepted only from the viewer
                    // currently being hosted.
                    if (msg.FromId == null || msg.FromId != _activeViewerId)
                    {
                        break;
                    }
                    Dispatcher.Invoke(() => HandleRestartHostRequest(msg.FromId));
                    break;
                case "DrawStroke":
                    if (msg.FromId == null || msg.FromId != _activeViewerId)
                    {
                        break;
                    }
                    // A stroke chunk must have between 1 and 4000 points and a stroke ID.
                    // HandleDrawStroke relies on that ID being non-null.
                    if (msg.DrawPoints == null || msg.DrawPoints.Count <= 0 || msg.DrawPoints.Count > 4000)
                    {
                        break;
                    }
                    if (msg.StrokeId == null)
                    {
                        break;
                    }
                    Dispatcher.Invoke(() => HandleDrawStroke(msg));
                    break;
                case "ChatMessage":
                    if (msg.FromId == null || msg.FromId != _activeViewerId || string.IsNullOrEmpty(msg.ChatText))
                    {
                        break;
                    }
                    Dispatcher.Invoke(() =>
                    {
                        // A chat message opens a window only when none exists for that viewer. If
                        // a window already exists, nothing is done here.
                        if (_chatWindows.ContainsKey(msg.FromId))
                        {
                            return;
                        }
                        OpenHostChat(msg.FromId).ShowIncoming(msg.ChatText);
                    });
                    break;
                case "DrawClear":
                    if (msg.FromId == null || msg.FromId != _activeViewerId)
                    {
                        break;
                    }
                    Dispatcher.Invoke(() => _drawOverlay.ClearAll());
                    break;
                case "Error":
                    // Link-code errors belong to the account flow. Every other error is shown in
                    // the host status, and identity codes also lock the ID and password controls
                    // until registration succeeds.
                    if (msg.Code is "TooManyLinkRequests" or "LinkCodeFailed" or "NotIdentified")
                    {
                        Dispatcher.Invoke(() => _account?.HandleLinkFailed(msg.Code));
                        break;
                    }
                    Dispatcher.Invoke(() =>
                    {
                        SetHostStatus(TranslateServerMessage(msg), StatusKind.Bad);
                        if (IsIdentityFailureCode(msg.Code))
                        {
                            EnterIdentityFailedState();
                        }
                    });
                    break;
            }
        }

        private void ApplyServerStats(WsMessage msg)
        {
            // Messages without an online-client count are ignored. Load figures are shown only to
            // admin accounts; for others the label is cleared. CPU load is formatted to one
            // decimal place, with "?" when it is missing.
            if (msg.OnlineClients == null)
            {
                return;
            }
            if (!_settings.AccountIsAdmin)
            {
                RelayLoadText.Text = string.Empty;
                return;
            }
            RelayLoadText.Text = string.Format(Localization.Instance.T("ServerLoad_Format"),
                msg.OnlineClients,
                msg.ActiveSessions ?? 0,
                msg.CpuLoad1?.ToString("0.0") ?? "?",
                msg.MemUsedPct ?? 0);
        }

        private void ApplyEntitlements(WsMessage msg)
        {
            // Merges entitlements from any message that carries them. Each field that is present
            // overwrites the current value, missing fields keep it, and numeric values are clamped
            // through EntitlementBounds. The UI is then refreshed to match the tier. Called for
            // IdAssigned or Registered, AccountLinked and EntitlementsChanged.
            _tier = msg.Tier ?? _tier;
            _allowFileTransfer = msg.AllowFileTransfer ?? _allowFileTransfer;
            _audioSampleRateHz = EntitlementBounds.AudioSampleRate(msg.AudioSampleRateHz ?? _audioSampleRateHz);
            _allowUnattended = msg.AllowUnattended ?? _allowUnattended;
            _maxQuality = EntitlementBounds.Quality(msg.MaxQuality ?? _maxQuality);
            _maxDistinctDevices = EntitlementBounds.Count(msg.MaxDistinctDevices ?? _maxDistinctDevices);
            _deviceWindowDays = EntitlementBounds.Count(msg.DeviceWindowDays ?? _deviceWindowDays);
            _devicesUsed = EntitlementBounds.Count(msg.DevicesUsed ?? _devicesUsed);
            _allowRecording = msg.AllowRecording ?? _allowRecording;
            if (_hostService != null)
            {
                // The session time limit changes only when the message includes one; no cached
                // value is kept for it.
                if (msg.SessionLimitMinutes is int limit)
                {
                    _hostService.SessionTimeLimit = EntitlementBounds.SessionLimit(limit);
                }
                _hostService.MaxQuality = _maxQuality;
            }
            bool isPro = _tier.Equals("pro", StringComparison.OrdinalIgnoreCase);
            TierButton.Content = isPro ? Localization.Instance.T("Tier_Pro") : Localization.Instance.T("Tier_Free");
            TierButton.ToolTip = isPro ? null : Localization.Instance.T("Upgrade_Tooltip");
            // The toggle is disabled while IsChecked is set, because its Checked and Unchecked
            // handlers return early when it is disabled. Without this, forcing the free tier to
            // checked would overwrite the pro user's saved choice. Pro re-enables it afterwards.
            AutoUpdateToggle.IsEnabled = false;
            AutoUpdateToggle.IsChecked = isPro ? _settings.AutoUpdateEnabled : true;
            AutoUpdateToggle.IsEnabled = isPro;
            // Unattended access needs both the entitlement and a working identity.
            PermPasswordBox.IsEnabled = _allowUnattended && !_identityFailed;
            SetPasswordButton.IsEnabled = _allowUnattended && !_identityFailed;
            UpdateDeviceBudgetHint();
            _accountWindow?.RefreshTier();
        }

        private void UpdateDeviceBudgetHint()
        {
            // Shows the hint only when a limit exists and usage is at most one below it. Example:
            // with a limit of 5, 3 devices used keeps it hidden, and 4 used shows "4 of 5".
            if (_maxDistinctDevices <= 0 || _devicesUsed < _maxDistinctDevices - 1)
            {
                DeviceBudgetText.Visibility = Visibility.Collapsed;
                return;
            }
            DeviceBudgetText.Text = string.Format(Localization.Instance.T("DeviceBudget_Format"), _devicesUsed, _maxDistinctDevices, _deviceWindowDays);
            DeviceBudgetText.Visibility = Visibility.Visible;
        }

        private static bool IsIdentityFailureCode(string? code)
        {
            // The codes that make EnterIdentityFailedState lock the ID, password and connect
            // controls.
            return code is "IdAlreadyConnected" or "IdBelongsToAnotherDevice" or "AssignIdFailed"
                or "PersistIdFailed" or "PersistRegistrationFailed" or "InvalidIdFormat";
        }

        private void EnterIdentityFailedState()
        {
            // Blanks the ID and temporary password with "—", which CopyToClipboardWithFeedback
            // refuses to copy, and disables hosting and connecting until ExitIdentityFailedState
            // runs. A repeated call is ignored, so only one retry loop starts.
            if (_identityFailed)
            {
                return;
            }
            _identityFailed = true;
            YourIdTextBox.Text = "—";
            TempPasswordTextBox.Text = "—";
            YourIdTextBox.IsEnabled = false;
            TempPasswordTextBox.IsEnabled = false;
            PermPasswordBox.IsEnabled = false;
            SetPasswordButton.IsEnabled = false;
            PartnerIdTextBox.IsEnabled = false;
            PartnerPasswordBox.IsEnabled = false;
            ConnectButton.IsEnabled = false;
            SetViewerStatus(Localization.Instance.T("Status_RelayIdentityUnavailable"), StatusKind.Bad);
            StartIdentityRetryLoop();
        }

        private void ExitIdentityFailedState()
        {
            // Undoes EnterIdentityFailedState when the relay confirms an ID; the caller restores
            // the ID text itself. The permanent-password controls come back only when unattended
            // access is allowed.
            if (!_identityFailed)
            {
                return;
            }
            _identityFailed = false;
            YourIdTextBox.IsEnabled = true;
            TempPasswordTextBox.IsEnabled = true;
            TempPasswordTextBox.Text = _temporaryPassword;
            PermPasswordBox.IsEnabled = _allowUnattended;
            SetPasswordButton.IsEnabled = _allowUnattended;
            PartnerIdTextBox.IsEnabled = true;
            PartnerPasswordBox.IsEnabled = true;
            ConnectButton.IsEnabled = true;
            SetViewerStatus(string.Empty, StatusKind.Neutral);
        }

        private async void StartIdentityRetryLoop()
        {
            // Every 5 s while the identity has failed, it sends Register or RequestId again over a
            // live socket, or reconnects when the socket is down, which sends the same message. It
            // stops when the state clears or the window closes.
            if (_identityRetryRunning)
            {
                return;
            }
            _identityRetryRunning = true;
            try
            {
                while (!_closing && _identityFailed)
                {
                    await Task.Delay(5000);
                    if (_closing || !_identityFailed)
                    {
                        break;
                    }
                    if (_ws.IsConnected)
                    {
                        string deviceHash = DeviceIdentity.GetDeviceHash();
                        WsMessage request = !string.IsNullOrEmpty(_settings.ClientId)
                            ? new WsMessage { Type = "Register", ClientId = _settings.ClientId, DeviceHash = deviceHash }
                            : new WsMessage { Type = "RequestId", DeviceHash = deviceHash };
                        await _ws.SendAsync(request);
                    }
                    else
                    {
                        await ConnectAndRegisterAsync();
                    }
                }
            }
            finally
            {
                _identityRetryRunning = false;
            }
        }

        private static string TranslateServerMessage(WsMessage msg)
        {
            // Prefers the localized text for a known code, then the message's Reason or Message,
            // then a generic text. The substring check maps a free-text "Unknown message type"
            // reason to its localized text even when no code was sent.
            if (!string.IsNullOrEmpty(msg.Code) && ErrorCodeToLocaleKey.TryGetValue(msg.Code, out var key))
            {
                return Localization.Instance.T(key);
            }
            string? text = msg.Reason ?? msg.Message;
            if (!string.IsNullOrEmpty(text) && text.Contains("Unknown message type", StringComparison.OrdinalIgnoreCase))
            {
                return Localization.Instance.T("Error_UnknownMessageType");
            }
            return text ?? Localization.Instance.T("Error_Generic");
        }

        private async void HandleRestartHostRequest(string viewerId)
        {
            // Acknowledges the viewer's restart request with the delay, then restarts this
            // computer once the delay has passed. The acknowledgement is awaited first, so it is
            // sent before the restart timer starts.
            await _ws.SendAsync(new WsMessage { Type = "RestartAck", TargetId = viewerId, RestartDelaySeconds = RestartAckDelaySeconds });
            DebugLog.Write("Restart", $"restart requested by viewer {viewerId}, restarting in {RestartAckDelaySeconds}s");
            // Runs as a thread-pool continuation without the dispatcher. A failure in RestartNow
            // is only logged.
            _ = Task.Delay(TimeSpan.FromSeconds(RestartAckDelaySeconds)).ContinueWith(_ =>
            {
                try
                {
                    RemoteRestart.RestartNow();
                }
                catch (Exception ex)
                {
                    DebugLog.Write("Restart", "RestartNow failed: " + ex.GetType().Name + " " + ex.Message);
                }
            });
        }

        private void HandleDrawStroke(WsMessage msg)
        {
            // Shows the drawing overlay on the monitor being shared, creating it if needed, and
            // adds the stroke points. StrokeId was already checked for null in Ws_MessageReceived.
            var bounds = MonitorEnumerator.GetBounds(_settings.MonitorIndex);
            _drawOverlay.EnsureShown(bounds);
            _drawOverlay.AddStrokePoints(msg.StrokeId!.Value, msg.DrawPoints, msg.DrawColor);
        }

        // ---------- host toolbar and settings toggles ----------

        private void FileTransferButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing with no session or when the tier does not allow file transfer.
            if (_activeViewerId == null || !_allowFileTransfer)
            {
                return;
            }
            new FileTransferWindow(_ws, _activeViewerId, _activeViewerId) { Owner = this }.Show();
        }

        private void AudioToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Starts capture only if a session's audio service exists. The toggle state itself is
            // read again in FinalizeAcceptedConnection when the next session starts.
            _audioCapture?.StartCapture();
            if (_settings == null)
            {
                return;
            }
            _settings.AudioEnabled = true;
            AppSettings.Save(_settings);
        }

        private void AudioToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _audioCapture?.StopCapture();
            if (_settings == null)
            {
                return;
            }
            _settings.AudioEnabled = false;
            AppSettings.Save(_settings);
        }

        private void BlockViewerInputToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Blocks the viewer's input locally and sends the new state to the viewer. With no
            // session there is nothing to block.
            if (_hostService == null || _activeViewerId == null)
            {
                return;
            }
            _hostService.ViewerInputBlocked = true;
            _ = _ws.SendAsync(new WsMessage { Type = "ViewerInputBlocked", TargetId = _activeViewerId, Blocked = true });
        }

        private void BlockViewerInputToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unblocking always clears the local flag, even with no session. The viewer is told
            // only when one is active.
            if (_hostService == null)
            {
                return;
            }
            _hostService.ViewerInputBlocked = false;
            if (_activeViewerId != null)
            {
                _ = _ws.SendAsync(new WsMessage { Type = "ViewerInputBlocked", TargetId = _activeViewerId, Blocked = false });
            }
        }

        private void PrivacyModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Covers the monitor being shared with the privacy overlay and its message.
            var bounds = MonitorEnumerator.GetBounds(_settings.MonitorIndex);
            _privacyOverlay.Show(bounds, Localization.Instance.T("Privacy_ScreenMessage"));
        }

        private void PrivacyModeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _privacyOverlay.Hide();
        }

        private void DiagnosticsToggle_Checked(object sender, RoutedEventArgs e)
        {
            DebugLog.Enabled = true;
            _settings.DiagnosticsEnabled = true;
            AppSettings.Save(_settings);
        }

        private void DiagnosticsToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            DebugLog.Enabled = false;
            _settings.DiagnosticsEnabled = false;
            AppSettings.Save(_settings);
        }

        private void StatsHudDefaultToggle_Checked(object sender, RoutedEventArgs e)
        {
            _settings.StatsHudByDefault = true;
            AppSettings.Save(_settings);
        }

        private void AutoUpdateToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored while the toggle is disabled. ApplyEntitlements disables it while forcing
            // the free-tier value, so that forced value is never saved.
            if (_settings == null || !AutoUpdateToggle.IsEnabled)
            {
                return;
            }
            _settings.AutoUpdateEnabled = true;
            AppSettings.Save(_settings);
        }

        private void AutoUpdateToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_settings == null || !AutoUpdateToggle.IsEnabled)
            {
                return;
            }
            _settings.AutoUpdateEnabled = false;
            AppSettings.Save(_settings);
        }

        private void ConnectionRequestsToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            _settings.AllowConnectionRequests = ConnectionRequestsToggle.IsChecked == true;
            AppSettings.Save(_settings);
        }

        private void ScreenRecordingToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            _settings.AutoRecordSessions = ScreenRecordingToggle.IsChecked == true;
            AppSettings.Save(_settings);
        }

        private void ClipboardSyncToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            _settings.ClipboardSyncEnabled = ClipboardSyncToggle.IsChecked == true;
            AppSettings.Save(_settings);
        }

        private void AutoStartToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Saves the setting first, then registers the autostart entry.
            if (_settings == null)
            {
                return;
            }
            _settings.AutoStartOnLogin = true;
            AppSettings.Save(_settings);
            RemoteRestart.SetAutoStartRegistered(true);
        }

        private void AutoStartToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            _settings.AutoStartOnLogin = false;
            AppSettings.Save(_settings);
            RemoteRestart.SetAutoStartRegistered(false);
        }

        private void StatsHudDefaultToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _settings.StatsHudByDefault = false;
            AppSettings.Save(_settings);
        }

        private void UpdateFirewallWarning()
        {
            // Shows the warning only when App reports that the firewall rule is not in place.
            FirewallWarningText.Visibility = App.FirewallRuleOk ? Visibility.Collapsed : Visibility.Visible;
            if (!App.FirewallRuleOk)
            {
                FirewallWarningText.Text = Localization.Instance.T("Firewall_RuleMissing");
                FirewallWarningText.Foreground = BrushForStatus(StatusKind.Bad);
            }
        }

        private void FirewallWarningText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the warning tries to create the rule again and then re-evaluates the
            // warning.
            App.RetryFirewallRule();
            UpdateFirewallWarning();
        }

        // ---------- account and tier ----------

        private string LocalizedTier()
        {
            // Passed to AccountWindow as a callback, so the window reads the current tier each
            // time it displays it.
            return Localization.Instance.T(_tier.Equals("pro", StringComparison.OrdinalIgnoreCase) ? "Tier_Pro" : "Tier_Free");
        }

        private void TierButton_Click(object sender, RoutedEventArgs e)
        {
            ShowUpgradeDialog();
        }

        private void AccountChip_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally. _accountWindow is set only while it is open, so ApplyEntitlements
            // can refresh its tier text during that time.
            if (_account == null)
            {
                return;
            }
            var window = new AccountWindow(_account, LocalizedTier) { Owner = this };
            _accountWindow = window;
            window.ShowDialog();
            _accountWindow = null;
            UpdateAccountChip();
        }

        private void UpdateAccountChip()
        {
            var loc = Localization.Instance;
            // A linked account shows its display name, or the e-mail address when no name is set.
            if (_account != null && _account.IsLinked)
            {
                string label = string.IsNullOrWhiteSpace(_settings.AccountDisplayName) ? _settings.AccountEmail : _settings.AccountDisplayName;
                AccountChip.Content = label;
                AccountChip.ToolTip = _settings.AccountEmail;
                return;
            }
            AccountChip.Content = loc.T("Account_SignIn");
            AccountChip.ToolTip = loc.T("Account_SignInBody");
        }

        private void OpenDashboard(string fragment = "")
        {
            string baseUrl = (_settings.ServerUrl ?? "wss://branomex.example")
                .Replace("wss://", "https://")
                .Replace("ws://", "http://")
                .TrimEnd('/');
            try
            {
                var uri = new Uri(baseUrl + "/dashboard.html" + fragment, UriKind.Absolute);
                // Any scheme other than http or https is refused inside the try, so it is logged
                // and reported like any other failure instead of being passed to the shell.
                if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                {
                    throw new InvalidOperationException("refusing to open " + uri.Scheme + ": URL");
                }
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DebugLog.Write("Account", "could not open the dashboard: " + ex.Message);
                SetRelayStatus(Localization.Instance.T("Upgrade_OpenWebFailed"), StatusKind.Bad);
            }
        }

        private void ShowUpgradeDialog()
        {
            // Pro users go straight to the dashboard; free users see an explanation first.
            if (_tier.Equals("pro", StringComparison.OrdinalIgnoreCase))
            {
                OpenDashboard("#predplatne");
                return;
            }
            var loc = Localization.Instance;
            if (Dialog.Confirm(loc.T("Upgrade_Title"), loc.T("Upgrade_Body"), loc.T("Upgrade_OpenWeb"), loc.T("Dialog_Close"), DialogKind.Info, this))
            {
                OpenDashboard("#predplatne");
            }
        }

        private void ProxyButton_Click(object sender, RoutedEventArgs e)
        {
            Dialog.Info(Localization.Instance.T("Proxy"), Localization.Instance.T("NotImplementedYet"), this);
        }

        // ---------- permanent password ----------

        private void SetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // Stores a hash of the new permanent password, or clears it when the box is empty. A
            // non-empty password shorter than 8 characters is refused. The plaintext is cleared
            // from the box right after hashing, and the status line briefly confirms the change.
            string password = PermPasswordBox.Password;
            if (!string.IsNullOrEmpty(password) && password.Length < 8)
            {
                Dialog.Warn(Localization.Instance.T("PermanentPassword"), string.Format(Localization.Instance.T("PermPassword_TooShort"), 8), this);
                return;
            }
            _settings.PermanentPasswordHash = string.IsNullOrEmpty(password) ? string.Empty : PasswordHasher.Hash(password);
            AppSettings.Save(_settings);
            PermPasswordBox.Clear();
            UpdatePasswordStrengthUi();
            UpdatePermPasswordStatus();
            FlashPermPasswordStatus(Localization.Instance.T(_settings.HasPermanentPassword ? "PermPassword_Saved" : "PermPassword_Cleared"));
        }

        private void PermPasswordBox_FocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus changes matter here because the "set" badge is hidden while the box has
            // keyboard focus.
            UpdatePermPasswordStatus();
        }

        private void PermPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdatePasswordStrengthUi();
            UpdatePermPasswordStatus();
        }

        private void UpdatePasswordStrengthUi()
        {
            // Hidden when the box is empty. Otherwise it lights one to four segments by score in
            // the level's colour and names the level; Good and Strong share one label.
            string password = PermPasswordBox.Password;
            if (string.IsNullOrEmpty(password))
            {
                PasswordStrengthPanel.Visibility = Visibility.Collapsed;
                return;
            }
            PasswordStrengthPanel.Visibility = Visibility.Visible;
            var (score, level) = PasswordStrength.Score(password);
            var active = BrushForStrengthLevel(level);
            var inactive = (System.Windows.Media.Brush)Application.Current.Resources["FieldBorder"];
            StrengthSegment1.Fill = score >= 1 ? active : inactive;
            StrengthSegment2.Fill = score >= 2 ? active : inactive;
            StrengthSegment3.Fill = score >= 3 ? active : inactive;
            StrengthSegment4.Fill = score >= 4 ? active : inactive;
            var loc = Localization.Instance;
            PasswordStrengthText.Text = level switch
            {
                PasswordStrength.Level.Fair => loc.T("PasswordStrength_Fair"),
                PasswordStrength.Level.Good or PasswordStrength.Level.Strong => loc.T("PasswordStrength_Strong"),
                _ => loc.T("PasswordStrength_Weak"),
            };
            PasswordStrengthText.Foreground = active;
        }

        /// <summary>
        /// Weak uses the bad status brush and Fair the working one; every stronger level uses the
        /// good one.
        /// </summary>
        private static System.Windows.Media.Brush BrushForStrengthLevel(PasswordStrength.Level level) => level switch
        {
            PasswordStrength.Level.Weak => StatusBadBrush,
            PasswordStrength.Level.Fair => StatusWorkingBrush,
            _ => StatusGoodBrush,
        };

        private async void ApplyServerButton_Click(object sender, RoutedEventArgs e)
        {
            string url = ServerUrlTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
            {
                SetRelayStatus(Localization.Instance.T("ServerUrl_Invalid"), StatusKind.Bad);
                return;
            }
            _settings.ServerUrl = url;
            AppSettings.Save(_settings);
            _reconnectAttempt = 0;
            await _ws.CloseAsync();
            await ConnectAndRegisterAsync();
        }

        // ---------- viewer: connecting to a partner ----------

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs one viewer connection attempt. The local functions below share this attempt's
            // state. Finish unsubscribes and re-enables the UI exactly once. OnConnectMessage
            // follows the host's replies until an accept, reject, error, cancel or timeout ends
            // the attempt.
            if (_connecting)
            {
                return;
            }
            // Removes the spaces of the 3-3-3 display format before validating.
            string partnerId = PartnerIdTextBox.Text.Replace(" ", "").Trim();
            string partnerPassword = PartnerPasswordBox.Password;
            if (string.IsNullOrWhiteSpace(partnerId))
            {
                return;
            }
            // With no password the viewer knocks, and the user at the host decides. With a
            // password the viewer runs the key exchange.
            bool knocking = string.IsNullOrEmpty(partnerPassword);
            // Nine digits, the first not 0. Example: "123 456 789" becomes "123456789" and passes;
            // "012345678" fails on its leading zero.
            if (!Regex.IsMatch(partnerId, "^[1-9][0-9]{8}$"))
            {
                SetViewerStatus(Localization.Instance.T("ClientNotFound"), StatusKind.Bad);
                return;
            }
            if (partnerId == _settings.ClientId)
            {
                SetViewerStatus(Localization.Instance.T("Status_CannotConnectSelf"), StatusKind.Bad);
                return;
            }
            // Only a well-formed ID other than this computer's own is remembered, and it is
            // written back to the box in grouped form.
            _settings.RememberPartnerId(partnerId);
            AppSettings.Save(_settings);
            RefreshRecentPartnerIds();
            PartnerIdTextBox.Text = FormatClientId(partnerId);
            _connecting = true;
            ConnectButton.IsEnabled = false;
            CancelConnectButton.Visibility = Visibility.Visible;
            SetViewerStatus(Localization.Instance.T(knocking ? "Status_WaitingForApproval" : "Status_Connecting"), StatusKind.Working);

            // Per-attempt state used by the local functions: whether the attempt has ended, the
            // permanent-password exchange (created only if the host offers one), what the host's
            // first round showed about its version, and the keys confirmed for each kind.
            bool finished = false;
            PakeSession? viewerPakePerm = null;
            bool hostIsV4 = false;
            bool hostIsLegacy = false;
            var confirmedKeys = new Dictionary<string, byte[]>();

            // Runs once only, because accept, reject, error, cancel and timeout can all race to
            // call it. The UI part goes through the dispatcher because the timeout calls it from a
            // thread-pool continuation.
            void Finish()
            {
                if (finished)
                {
                    return;
                }
                finished = true;
                _ws.MessageReceived -= OnConnectMessage;
                _connecting = false;
                _cancelPendingConnect = null;
                Dispatcher.Invoke(() =>
                {
                    ConnectButton.IsEnabled = true;
                    CancelConnectButton.Visibility = Visibility.Collapsed;
                });
            }

            // Any kind other than "perm", including null from a legacy host, maps to the
            // temporary-password session.
            PakeSession? PakeFor(string? kind) => kind == "perm" ? viewerPakePerm : _viewerPake;

            // Receives every relay message during the attempt, alongside Ws_MessageReceived, so
            // each branch filters on both message type and partner ID.
            async void OnConnectMessage(object? sender, WsMessage msg)
            {
                if (msg.Type == "ConnectAccept" && msg.FromId == partnerId)
                {
                    Finish();
                    DirectCrypto? sessionKeys = null;
                    // For a protocol-4 host reached with a password, the accept must name a kind
                    // whose key was confirmed, and must carry E2E. Otherwise the session is
                    // refused and the host is told to disconnect. Knocks and legacy hosts go ahead
                    // without session keys.
                    if (!knocking && hostIsV4)
                    {
                        if (msg.E2E != true || msg.PakeKind == null || !confirmedKeys.TryGetValue(msg.PakeKind, out var key))
                        {
                            DebugLog.Write("Pake", "accepted without a usable end-to-end key — refusing the session");
                            _ = _ws.SendAsync(new WsMessage { Type = "Disconnect", TargetId = partnerId });
                            Dispatcher.Invoke(() => SetViewerStatus(Localization.Instance.T("Status_SecureSessionFailed"), StatusKind.Bad));
                            return;
                        }
                        // false marks the viewer side; FinalizeAcceptedConnection passes true for
                        // the same key on the host.
                        sessionKeys = SessionKeys.Create(key, false);
                    }
                    if (sessionKeys != null)
                    {
                        _ws.SetSessionCrypto(partnerId, sessionKeys);
                    }
                    Dispatcher.Invoke(() =>
                    {
                        SetViewerStatus(Localization.Instance.T("Status_Connected"), StatusKind.Good);
                        // The previous viewer window is closed only after the new one is stored,
                        // so its own Closed handler returns early. SuppressDisconnectOnClose is
                        // set only when the old window belongs to the same host.
                        var previous = _viewerWindow;
                        _viewerHostId = partnerId;
                        var window = new ViewerWindow(_ws, partnerId, msg.MaxQuality ?? 100, msg.HostName, msg.SupportsOpus ?? false, _allowRecording, _allowFileTransfer);
                        _viewerWindow = window;
                        // Clears the socket crypto and direct channels and returns to the relay,
                        // but only if this is still the current window.
                        window.Closed += (_, _) =>
                        {
                            if (_viewerWindow != window)
                            {
                                return;
                            }
                            _ws.ClearSessionCrypto(partnerId);
                            _viewerWindow = null;
                            DisposeViewerDirect();
                            _ws.TransportMode = "Relay";
                            SetViewerStatus(Localization.Instance.T("Status_Idle"), StatusKind.Neutral);
                        };
                        if (previous != null)
                        {
                            previous.SuppressDisconnectOnClose = previous.HostId == partnerId;
                            previous.Close();
                        }
                        // After a host restart, the same password is reused to reconnect
                        // automatically.
                        _viewerWindow.RestartRequested += (_, hostId) => RetryConnectAfterRestart(hostId, partnerPassword);
                        _viewerWindow.Show();
                    });
                    return;
                }
                if (msg.Type == "ConnectReject" && msg.FromId == partnerId)
                {
                    Finish();
                    // A legacy host, whose first round carried no kind, that answers
                    // InvalidPassword is reported as too old rather than as a wrong password.
                    string text = hostIsLegacy && msg.Code == "InvalidPassword"
                        ? Localization.Instance.T("Status_HostTooOld")
                        : TranslateServerMessage(msg);
                    Dispatcher.Invoke(() => SetViewerStatus(text, StatusKind.Bad));
                    return;
                }
                if (msg.Type == "ConnectError")
                {
                    Finish();
                    Dispatcher.Invoke(() =>
                    {
                        SetViewerStatus(TranslateServerMessage(msg), StatusKind.Bad);
                        // The device-limit error also opens the upgrade dialog.
                        if (msg.Code == "DeviceLimitReached")
                        {
                            ShowUpgradeDialog();
                        }
                    });
                    return;
                }
                if (msg.Type == "JPakeRound1" && msg.FromId == partnerId && msg.PakePayload != null && _viewerPake != null)
                {
                    // The first round shows the host's version: a kind means protocol 4, no kind
                    // means a legacy host.
                    string? kind = msg.PakeKind;
                    if (kind == null)
                    {
                        hostIsLegacy = true;
                    }
                    else
                    {
                        hostIsV4 = true;
                    }
                    // The perm run carries salt and parameters, from which the viewer derives its
                    // secret from the raw typed password when the run first appears. If derivation
                    // returns null, the perm run is skipped and the temp run continues.
                    if (kind == "perm" && viewerPakePerm == null)
                    {
                        string? secret = PasswordHasher.DerivePakeSecret(partnerPassword, msg.PakeSalt);
                        if (secret == null)
                        {
                            return;
                        }
                        viewerPakePerm = PakeSession.CreateForViewer(secret);
                    }
                    var session = PakeFor(kind);
                    if (session == null)
                    {
                        return;
                    }
                    try
                    {
                        session.ReceiveRound1(msg.PakePayload);
                        string round1 = session.CreateRound1();
                        await _ws.SendAsync(new WsMessage { Type = "JPakeRound1", TargetId = partnerId, PakeKind = kind, PakePayload = round1 });
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Write("Pake", "viewer round1 (" + (kind ?? "legacy") + ") failed: " + ex.Message);
                        // Only a legacy failure ends the attempt. With two kinds running in
                        // parallel, the one password the viewer typed usually matches only one of
                        // them, so the host makes the final decision.
                        if (kind == null)
                        {
                            Finish();
                            Dispatcher.Invoke(() => SetViewerStatus(Localization.Instance.T("InvalidPassword"), StatusKind.Bad));
                        }
                    }
                    return;
                }
                if (msg.Type == "JPakeRound2" && msg.FromId == partnerId && msg.PakePayload != null && PakeFor(msg.PakeKind) != null)
                {
                    string? kind = msg.PakeKind;
                    var session = PakeFor(kind)!;
                    try
                    {
                        session.ReceiveRound2(msg.PakePayload);
                        string round2 = session.CreateRound2();
                        await _ws.SendAsync(new WsMessage { Type = "JPakeRound2", TargetId = partnerId, PakeKind = kind, PakePayload = round2 });
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Write("Pake", "viewer round2 (" + (kind ?? "legacy") + ") failed: " + ex.Message);
                        if (kind == null)
                        {
                            Finish();
                            Dispatcher.Invoke(() => SetViewerStatus(Localization.Instance.T("InvalidPassword"), StatusKind.Bad));
                        }
                    }
                    return;
                }
                if (msg.Type == "JPakeRound3" && msg.FromId == partnerId && msg.PakePayload != null && msg.PakeKind != null && PakeFor(msg.PakeKind) != null)
                {
                    // The viewer's own round 3 is built first; if it cannot be built, nothing is
                    // sent for this kind. The host's confirmation is checked next, and only a
                    // confirmed kind's key is added to confirmedKeys. Our round 3 is sent even
                    // when confirmation failed, so the host can finish or fail that run itself.
                    string kind = msg.PakeKind;
                    var session = PakeFor(kind)!;
                    string round3;
                    try
                    {
                        round3 = session.CreateRound3();
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Write("Pake", "viewer round3 (" + kind + ") not producible: " + ex.Message);
                        return;
                    }
                    try
                    {
                        session.ReceiveRound3(msg.PakePayload);
                        confirmedKeys[kind] = session.DerivedKeyMaterial;
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Write("Pake", "viewer round3 (" + kind + ") did not confirm: " + ex.Message);
                    }
                    await _ws.SendAsync(new WsMessage { Type = "JPakeRound3", TargetId = partnerId, PakeKind = kind, PakePayload = round3 });
                    return;
                }
                if (msg.Type == "JPakeRound3" && msg.FromId == partnerId && msg.PakePayload != null && _viewerPake != null)
                {
                    // Legacy third round, with no kind: our confirmation goes out first, then the
                    // host's is checked. A failed check is only logged, because
                    // HandleHostPakeRound3 can still accept through its permanent-password
                    // fallback.
                    try
                    {
                        await _ws.SendAsync(new WsMessage { Type = "JPakeRound3", TargetId = partnerId, PakePayload = _viewerPake.CreateRound3() });
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Write("Pake", "viewer round3 could not be sent: " + ex.Message);
                        Finish();
                        Dispatcher.Invoke(() => SetViewerStatus(Localization.Instance.T("InvalidPassword"), StatusKind.Bad));
                        return;
                    }
                    try
                    {
                        _viewerPake.ReceiveRound3(msg.PakePayload);
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Write("Pake", "viewer round3 key confirmation failed — waiting for the host's verdict (a permanent-password login fails here legitimately): " + ex.Message);
                    }
                }
            }

            // Ends the attempt locally first, so later replies are ignored, then withdraws the
            // request. The host handles this Disconnect in AbandonPendingHandshake.
            _cancelPendingConnect = async () =>
            {
                Finish();
                SetViewerStatus(Localization.Instance.T("Status_Idle"), StatusKind.Neutral);
                await _ws.SendAsync(new WsMessage { Type = "Disconnect", TargetId = partnerId });
            };
            // The typed password is upper-cased before it enters the temporary-password exchange;
            // the perm kind derives its secret from the raw input instead.
            _viewerPake = knocking ? null : PakeSession.CreateForViewer(partnerPassword.ToUpperInvariant());
            // Subscribes before sending, so a fast reply cannot be missed.
            _ws.MessageReceived += OnConnectMessage;
            // The Password field carries a random "pake:" token rather than the typed password,
            // which is used only inside the key exchange. A knock sends no password and no
            // key-exchange or E2E flags.
            await _ws.SendAsync(new WsMessage
            {
                Type = "ConnectRequest",
                TargetId = partnerId,
                Password = knocking ? null : "pake:" + SecureRandom.AlphanumericCode(24),
                SupportsE2E = knocking ? null : true,
                Username = Environment.UserName,
                SupportsDelta = true,
                SupportsDirect = _settings.TransportMode != "RelayOnly",
                SupportsH264 = _settings.VideoCodec != "JPEG" && CapabilityProbe.Get().H264Decode,
                SupportsPake = !knocking,
                ProtocolVersion = ProtocolVersion.Current,
                SupportsOpus = true,
            });
            // Gives up after 15 s with a password, or 45 s for a knock, since a knock waits for a
            // person at the host. The continuation runs off the UI thread, hence the dispatch, and
            // does nothing once the attempt has finished.
            _ = Task.Delay(knocking ? 45000 : 15000).ContinueWith(_ =>
            {
                if (finished)
                {
                    return;
                }
                Finish();
                Dispatcher.Invoke(() => SetViewerStatus(Localization.Instance.T("Status_NoResponse"), StatusKind.Bad));
            });
        }

        private void PartnerField_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in a partner field connects, unless Connect is disabled because an attempt is
            // running or the identity has failed.
            if (e.Key != Key.Enter || !ConnectButton.IsEnabled)
            {
                return;
            }
            e.Handled = true;
            ConnectButton_Click(ConnectButton, new RoutedEventArgs());
        }

        private async void CancelConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no attempt is pending.
            if (_cancelPendingConnect != null)
            {
                await _cancelPendingConnect();
            }
        }

        private async void RetryConnectAfterRestart(string hostId, string password)
        {
            // After the host announces a restart, retries up to 30 times: wait 10 s, fill in the
            // ID and password, click Connect, then allow 16 s before the next round, about 13
            // minutes in all. A knock-only session has no password to reuse, so the user is asked
            // to reconnect manually. A newer restart retry cancels this one.
            if (string.IsNullOrEmpty(password))
            {
                SetViewerStatus(Localization.Instance.T("Status_RestartReconnectManually"), StatusKind.Neutral);
                return;
            }
            _restartRetryCts?.Cancel();
            var cts = new CancellationTokenSource();
            _restartRetryCts = cts;
            var restartingWindow = _viewerWindow;

            bool Superseded() => _viewerWindow != null && _viewerWindow != restartingWindow;

            for (int attempt = 0; attempt < 30; attempt++)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), cts.Token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                if (cts.Token.IsCancellationRequested)
                {
                    return;
                }
                // Stops once a different viewer window exists, or once the restarting window has
                // been unloaded.
                if (Superseded())
                {
                    return;
                }
                if (restartingWindow != null && !restartingWindow.IsLoaded)
                {
                    return;
                }
                Dispatcher.Invoke(() =>
                {
                    SetViewerStatus(Localization.Instance.T("Status_WaitingForRestart"), StatusKind.Working);
                    PartnerIdTextBox.Text = FormatClientId(hostId);
                    PartnerPasswordBox.Password = password;
                });
                // Goes through the normal connect path, including its _connecting guard.
                Dispatcher.Invoke(() => ConnectButton_Click(this, new RoutedEventArgs()));
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(16), cts.Token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                if (Superseded())
                {
                    return;
                }
            }
        }

        // ---------- settings combo boxes ----------

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            // Loads the chosen language, saves it, and relabels every control.
            if (LanguageComboBox.SelectedItem is ComboBoxItem item && item.Tag is string lang)
            {
                Localization.Instance.Load(lang);
                _settings.Language = lang;
                AppSettings.Save(_settings);
                ApplyLocalization();
                UpdatePermPasswordStatus();
            }
        }

        private void SelectLanguageInCombo(string lang)
        {
            foreach (var entry in LanguageComboBox.Items)
            {
                if (entry is ComboBoxItem item && item.Tag as string == lang)
                {
                    item.IsSelected = true;
                    return;
                }
            }
        }

        private void LocalizeTransportItems(Localization loc)
        {
            foreach (var entry in TransportComboBox.Items)
            {
                if (entry is ComboBoxItem item && item.Tag is string tag)
                {
                    // Unknown tags, "Auto" among them, get the Auto label.
                    item.Content = tag switch
                    {
                        "RelayOnly" => loc.T("Transport_RelayOnly"),
                        "LanOnly" => loc.T("Transport_LanOnly"),
                        "P2POnly" => loc.T("Transport_P2POnly"),
                        _ => loc.T("Transport_Auto"),
                    };
                }
            }
        }

        private void TransportComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            // A new mode applies at once: whichever role is active picks its path again.
            if (TransportComboBox.SelectedItem is ComboBoxItem item && item.Tag is string mode)
            {
                _settings.TransportMode = mode;
                AppSettings.Save(_settings);
                DebugLog.Write("Direct", "transport override set to " + mode);
                if (_activeViewerId != null)
                {
                    RecomputeHostPath();
                }
                if (_viewerWindow != null)
                {
                    RecomputeViewerPath();
                }
            }
        }

        private void MaxFpsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            // Tag 0 means automatic. A running host service gets the new cap immediately.
            if (MaxFpsComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag && int.TryParse(tag, out int fps))
            {
                _settings.MaxFps = fps;
                AppSettings.Save(_settings);
                if (_hostService != null)
                {
                    _hostService.MaxFps = fps;
                }
                DebugLog.Write("Perf", "max fps set to " + (fps == 0 ? "auto" : fps.ToString()));
            }
        }

        private void SelectMaxFpsInCombo(int fps)
        {
            SelectTagInCombo(MaxFpsComboBox, fps.ToString());
        }

        private void SelectTransportInCombo(string mode)
        {
            SelectTagInCombo(TransportComboBox, mode);
        }

        private void CaptureBackendComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            // Only saved and logged here; no running session is changed.
            if (CaptureBackendComboBox.SelectedItem is ComboBoxItem item && item.Tag is string backend)
            {
                _settings.CaptureBackend = backend;
                AppSettings.Save(_settings);
                DebugLog.Write("Codec", "capture backend pinned to " + backend);
            }
        }

        private void SelectCaptureBackendInCombo(string mode)
        {
            SelectTagInCombo(CaptureBackendComboBox, mode);
        }

        private void VideoCodecComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            // Only saved and logged here, like the capture backend.
            if (VideoCodecComboBox.SelectedItem is ComboBoxItem item && item.Tag is string codec)
            {
                _settings.VideoCodec = codec;
                AppSettings.Save(_settings);
                DebugLog.Write("Codec", "video codec pinned to " + codec);
            }
        }

        private void SelectVideoCodecInCombo(string mode)
        {
            SelectTagInCombo(VideoCodecComboBox, mode);
        }

        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            if (ThemeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string theme)
            {
                _settings.Theme = theme;
                AppSettings.Save(_settings);
                ThemeManager.Apply(theme);
            }
        }

        private void SelectThemeInCombo(string theme)
        {
            SelectTagInCombo(ThemeComboBox, theme);
        }

        /// <summary>Selects the item whose tag matches, or the first item when none does.</summary>
        private static void SelectTagInCombo(ComboBox combo, string tag)
        {
            foreach (var entry in combo.Items)
            {
                if (entry is ComboBoxItem item && item.Tag as string == tag)
                {
                    item.IsSelected = true;
                    return;
                }
            }
            if (combo.Items.Count > 0)
            {
                ((ComboBoxItem)combo.Items[0]).IsSelected = true;
            }
        }

        private void RefreshMonitorComboBox()
        {
            // Rebuilds the list: a "primary" entry tagged -1, then one entry per monitor, labelled
            // with a 1-based number but tagged with its 0-based index. Example: two monitors give
            // tags -1, 0 and 1. The previous selection is kept if its tag still exists, otherwise
            // the saved index, otherwise the primary entry.
            var monitors = MonitorEnumerator.GetAll();
            string? previous = (MonitorComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            MonitorComboBox.Items.Clear();
            var primary = new ComboBoxItem { Tag = "-1", Content = Localization.Instance.T("Monitor_Primary") };
            MonitorComboBox.Items.Add(primary);
            foreach (var monitor in monitors)
            {
                string label = $"{Localization.Instance.T("Monitor_Label")} {monitor.Index + 1} — {monitor.Bounds.Width}x{monitor.Bounds.Height}"
                    + (monitor.IsPrimary ? " (" + Localization.Instance.T("Monitor_Primary") + ")" : "");
                MonitorComboBox.Items.Add(new ComboBoxItem { Tag = monitor.Index.ToString(), Content = label });
            }
            string wanted = previous ?? _settings.MonitorIndex.ToString();
            foreach (var entry in MonitorComboBox.Items)
            {
                if (entry is ComboBoxItem item && item.Tag as string == wanted)
                {
                    item.IsSelected = true;
                    return;
                }
            }
            primary.IsSelected = true;
        }

        private void MonitorComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }
            // Saves the monitor. While hosting, it switches capture to the new monitor and moves
            // the session frame and, if on, the privacy overlay. The drawing overlay is hidden and
            // shows up again on the next stroke through HandleDrawStroke.
            if (MonitorComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag && int.TryParse(tag, out int index))
            {
                _settings.MonitorIndex = index;
                AppSettings.Save(_settings);
                DebugLog.Write("Codec", $"monitor selection -> index {index}");
                if ((_hostService?.IsRunning ?? false) && _activeViewerId != null && _hostService.MonitorIndex != index)
                {
                    _hostService.SetMonitor(index);
                    var bounds = MonitorEnumerator.GetBounds(index);
                    _drawOverlay.Hide();
                    if (PrivacyModeToggle.IsChecked == true)
                    {
                        _privacyOverlay.Show(bounds, Localization.Instance.T("Privacy_ScreenMessage"));
                    }
                    _sessionFrame.Hide();
                    _sessionFrame.Show(bounds);
                }
            }
        }

        private void ApplyLocalization()
        {
            // Sets every visible string from the current language; it runs at startup and on each
            // language change. It also rebuilds parts whose text was made from the previous
            // language: the contacts list, strength meter, device hint, account chip and tray
            // menu.
            var loc = Localization.Instance;
            Title = loc.T("AppTitle");
            bool isPro = _tier.Equals("pro", StringComparison.OrdinalIgnoreCase);
            TierButton.Content = isPro ? loc.T("Tier_Pro") : loc.T("Tier_Free");
            TierButton.ToolTip = isPro ? null : loc.T("Upgrade_Tooltip");
            HostGroupBox.Header = loc.T("AllowRemoteControl");
            ViewerGroupBox.Header = loc.T("ControlRemoteComputer");
            YourIdLabel.Text = loc.T("YourId");
            TempPasswordLabel.Text = loc.T("TemporaryPassword");
            PermPasswordLabel.Text = loc.T("PermanentPassword");
            SetPasswordButton.Content = loc.T("SetPassword");
            PartnerIdLabel.Text = loc.T("PartnerId");
            PartnerPasswordLabel.Text = loc.T("PartnerPassword");
            ContactsButton.Content = loc.T("Contacts_Button");
            ContactsPanel.Header = loc.T("Contacts_Header");
            HideContactsButton.Content = loc.T("Contacts_Hide");
            ContactsSearchPlaceholder.Text = loc.T("Contacts_SearchPlaceholder");
            ContactsSearchButton.ToolTip = loc.T("Contacts_Search");
            AutomationProperties.SetName(ContactsSearchButton, loc.T("Contacts_Search"));
            AddContactButton.ToolTip = loc.T("Contacts_AddLabel");
            AutomationProperties.SetName(AddContactButton, loc.T("Contacts_AddLabel"));
            RefreshContactsList();
            ConnectButton.Content = loc.T("Connect");
            CancelConnectButton.Content = loc.T("Cancel");
            LanguageLabel.Text = loc.T("Language") + ":";
            ServerLabel.Text = loc.T("Server") + ":";
            SettingsGearButton.ToolTip = loc.T("Settings");
            RegenerateTempPasswordButton.ToolTip = loc.T("RegenerateTempPassword");
            ApplyServerButton.Content = loc.T("Apply");
            AudioToggle.Content = loc.T("Audio");
            FileTransferButton.Content = loc.T("FileTransfer");
            FileTransferButton.ToolTip = loc.T("FileTransfer_AvailableDuringSession");
            BlockViewerInputToggle.Content = loc.T("BlockViewerInput");
            BlockViewerInputToggle.ToolTip = loc.T("BlockViewerInput_Tooltip");
            PrivacyModeToggle.Content = loc.T("PrivacyMode");
            PrivacyModeToggle.ToolTip = loc.T("PrivacyMode_Tooltip");
            ScreenRecordingToggle.Content = loc.T("ScreenRecording");
            RecordingFolderLabel.Text = loc.T("RecordingFolder");
            CloseToTrayToggle.Content = loc.T("CloseToTray");
            SessionWindowsLabel.Text = loc.T("SessionWindows");
            ((ComboBoxItem)SessionWindowsComboBox.Items[0]).Content = loc.T("SessionWindows_Grouped");
            ((ComboBoxItem)SessionWindowsComboBox.Items[1]).Content = loc.T("SessionWindows_Separate");
            PermPasswordSetBadge.Text = loc.T("PermPasswordSetBadge");
            RecordingFolderButton.Content = loc.T("RecordingFolder_Choose");
            ProxyButton.Content = loc.T("Proxy");
            TwoFactorToggle.Content = loc.T("TwoFactorAuth");
            DiagnosticsToggle.Content = loc.T("DiagnosticsLogging");
            StatsHudDefaultToggle.Content = loc.T("StatsHudByDefault");
            AutoStartToggle.Content = loc.T("AutoStartOnLogin");
            AutoUpdateToggle.Content = loc.T("AutoUpdateCheck");
            AutoUpdateHelp.ToolTip = new ToolTip
            {
                Content = new TextBlock
                {
                    Text = loc.T("AutoUpdate_Tooltip"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 280,
                },
            };
            UpdateIntervalLabel.Text = loc.T("UpdateInterval");
            foreach (ComboBoxItem item in UpdateIntervalComboBox.Items)
            {
                // Tags are minutes. Any tag not listed gets the one-day label.
                item.Content = (string)item.Tag switch
                {
                    "0" => loc.T("UpdateInterval_0"),
                    "15" => loc.T("UpdateInterval_15"),
                    "30" => loc.T("UpdateInterval_30"),
                    "60" => loc.T("UpdateInterval_60"),
                    "480" => loc.T("UpdateInterval_480"),
                    "720" => loc.T("UpdateInterval_720"),
                    _ => loc.T("UpdateInterval_1440"),
                };
            }
            ConnectionRequestsToggle.Content = loc.T("AllowConnectionRequests");
            ConnectionRequestsToggle.ToolTip = loc.T("AllowConnectionRequests_Tooltip");
            ClipboardSyncToggle.Content = loc.T("ClipboardSync");
            ClipboardSyncToggle.ToolTip = loc.T("ClipboardSync_Tooltip");
            MonitorLabel.Text = loc.T("Monitor_Label") + ":";
            TransportLabel.Text = loc.T("Transport") + ":";
            LocalizeTransportItems(loc);
            MaxFpsLabel.Text = loc.T("MaxFps") + ":";
            foreach (var entry in MaxFpsComboBox.Items)
            {
                if (entry is ComboBoxItem item && item.Tag as string == "0")
                {
                    item.Content = loc.T("MaxFps_Auto");
                }
            }
            CaptureBackendLabel.Text = loc.T("CaptureBackend") + ":";
            foreach (var entry in CaptureBackendComboBox.Items)
            {
                if (entry is ComboBoxItem item && item.Tag as string == "Auto")
                {
                    item.Content = loc.T("Codec_Auto");
                }
            }
            VideoCodecLabel.Text = loc.T("VideoCodec") + ":";
            foreach (var entry in VideoCodecComboBox.Items)
            {
                if (entry is ComboBoxItem item && item.Tag as string == "Auto")
                {
                    item.Content = loc.T("Codec_Auto");
                }
            }
            ThemeLabel.Text = loc.T("Theme") + ":";
            foreach (var entry in ThemeComboBox.Items)
            {
                if (entry is ComboBoxItem item && item.Tag is string theme)
                {
                    // Every tag other than "Dark" gets the light label.
                    item.Content = theme == "Dark" ? loc.T("Theme_Dark") : loc.T("Theme_Light");
                }
            }
            if (!App.FirewallRuleOk)
            {
                FirewallWarningText.Text = loc.T("Firewall_RuleMissing");
            }
            HelpButton.ToolTip = loc.T("Help_ShowOnboarding");
            _tray?.Localize();
            CopyIdButton.ToolTip = loc.T("Copy_Tooltip");
            CopyTempPasswordButton.ToolTip = loc.T("Copy_Tooltip");
            UpdatePasswordStrengthUi();
            UpdateDeviceBudgetHint();
            UpdateAccountChip();
        }

        private void FlashPermPasswordStatus(string message)
        {
            // Shows a confirmation in the status line for 2.5 s, then UpdatePermPasswordStatus
            // restores the normal text. An earlier flash still running is stopped, so its tick
            // cannot cut this one short.
            PermPasswordStatus.Text = message;
            PermPasswordStatus.Foreground = BrushForStatus(StatusKind.Good);
            _permPasswordFlashTimer?.Stop();
            _permPasswordFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _permPasswordFlashTimer.Tick += (_, _) =>
            {
                _permPasswordFlashTimer?.Stop();
                _permPasswordFlashTimer = null;
                UpdatePermPasswordStatus();
            };
            _permPasswordFlashTimer.Start();
        }

        private void UpdatePermPasswordStatus()
        {
            // The "set" badge appears only when a password is stored, the box is empty and the box
            // does not have keyboard focus.
            bool isSet = _settings.HasPermanentPassword;
            PermPasswordStatus.Text = isSet ? Localization.Instance.T("PermPasswordSet") : Localization.Instance.T("PermPasswordNotSet");
            PermPasswordStatus.Foreground = isSet ? BrushForStatus(StatusKind.Good) : BrushForStatus(StatusKind.Neutral);
            PermPasswordSetBadge.Visibility = isSet && PermPasswordBox.Password.Length == 0 && !PermPasswordBox.IsKeyboardFocused
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        internal static string FormatClientId(string id)
        {
            // Groups a nine-character ID as 3-3-3, for example "123456789" becomes "123 456 789".
            // Any other length is returned unchanged.
            if (id.Length != 9)
            {
                return id;
            }
            return $"{id.Substring(0, 3)} {id.Substring(3, 3)} {id.Substring(6, 3)}";
        }

        private void RefreshRecentPartnerIds()
        {
            PartnerIdTextBox.ItemsSource = _settings.RecentPartnerIds.ConvertAll(FormatClientId);
        }

        // ---------- contacts ----------

        private void ContactsButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleContactsPanel(ContactsPanel.Visibility != Visibility.Visible);
        }

        private void HideContactsButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleContactsPanel(false);
        }

        private void ToggleContactsPanel(bool open)
        {
            // Opens or closes the contacts column, widening or narrowing the window by 320 and
            // moving MinWidth by the same amount, so the main area keeps its size. A call that
            // would not change the state returns at once, which keeps MinWidth from drifting.
            if (open == (ContactsPanel.Visibility == Visibility.Visible))
            {
                return;
            }
            double delta = ContactsPanelWidth + ContactsPanelGap;
            double width = ActualWidth;
            if (open)
            {
                RefreshContactsList();
                ContactsGapColumn.Width = new GridLength(ContactsPanelGap);
                ContactsColumn.Width = new GridLength(ContactsPanelWidth);
                ContactsPanel.Visibility = Visibility.Visible;
                // MinWidth is raised after Width grows and lowered before Width shrinks, so Width
                // is never below MinWidth in between. A window pushed past the work area's right
                // edge is moved left, but never past the left edge.
                Width = width + delta;
                MinWidth += delta;
                Rect workArea = SystemParameters.WorkArea;
                if (Left + Width > workArea.Right)
                {
                    Left = Math.Max(workArea.Left, workArea.Right - Width);
                }
            }
            else
            {
                ContactsPanel.Visibility = Visibility.Collapsed;
                ContactsGapColumn.Width = new GridLength(0);
                ContactsColumn.Width = new GridLength(0);
                MinWidth -= delta;
                Width = width - delta;
            }
        }

        private void RefreshContactsList()
        {
            // Lists the visible contacts that match the filter, sorted by name, as anonymous rows
            // for the XAML template. An unnamed contact shows its formatted ID, and a grouped one
            // is prefixed with its group in brackets. The wake button appears only when a MAC
            // address is stored.
            var loc = Localization.Instance;
            string wakeLabel = loc.T("Contacts_WakeLabel");
            string deleteLabel = loc.T("Contacts_Delete");
            string editLabel = loc.T("Contacts_Edit");
            string connectLabel = loc.T("Contacts_Connect");
            List<Contact> all = _settings.VisibleContacts;
            List<Contact> shown = all.FindAll(MatchesContactsFilter);
            shown.Sort((p, q) => string.Compare(p.Name, q.Name, StringComparison.CurrentCultureIgnoreCase));
            ContactsListBox.ItemsSource = shown.ConvertAll(c => new
            {
                Id = c.Id,
                DisplayName = string.IsNullOrWhiteSpace(c.Name)
                    ? FormatClientId(c.Id)
                    : string.IsNullOrWhiteSpace(c.Group) ? c.Name : "[" + c.Group + "] " + c.Name,
                FormattedId = FormatClientId(c.Id),
                WakeVisibility = string.IsNullOrWhiteSpace(c.MacAddress) ? Visibility.Collapsed : Visibility.Visible,
                WakeLabel = wakeLabel,
                DeleteLabel = deleteLabel,
                EditLabel = editLabel,
                ConnectLabel = connectLabel,
            });
            // The empty text tells "no contacts at all" apart from "no matches".
            ContactsEmptyText.Text = loc.T(all.Count == 0 ? "Contacts_Empty" : "Contacts_NoMatch");
            ContactsEmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool MatchesContactsFilter(Contact c)
        {
            // Matches the name or group case-insensitively, or the ID after spaces are removed
            // from the filter. Example: a filter of "123 456" matches ID "123456789".
            if (_contactsFilter.Length == 0)
            {
                return true;
            }
            if ((c.Name ?? string.Empty).Contains(_contactsFilter, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            if ((c.Group ?? string.Empty).Contains(_contactsFilter, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            string digits = _contactsFilter.Replace(" ", "");
            return digits.Length > 0 && c.Id.Contains(digits, StringComparison.Ordinal);
        }

        private void ApplyContactsSearch()
        {
            // Filtering runs only on Enter or the search button. Clearing the box is the one case
            // that resets the filter without them.
            _contactsFilter = ContactsSearchBox.Text.Trim();
            RefreshContactsList();
        }

        private void ContactsSearchButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyContactsSearch();
        }

        private void ContactsSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyContactsSearch();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && ContactsSearchBox.Text.Length > 0)
            {
                ContactsSearchBox.Text = string.Empty;
                e.Handled = true;
            }
        }

        private void ContactsSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ContactsSearchPlaceholder.Visibility = ContactsSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Emptying the box, including with Escape, restores the full list without pressing
            // Enter.
            if (ContactsSearchBox.Text.Trim().Length == 0 && _contactsFilter.Length > 0)
            {
                ApplyContactsSearch();
            }
        }

        private void AddContactButton_Click(object sender, RoutedEventArgs e)
        {
            string id = PartnerIdTextBox.Text.Replace(" ", "").Trim();
            // Prefills the ID only when the partner box holds exactly nine ASCII digits.
            string prefill = id.Length != 9 || !id.All(char.IsAsciiDigit) ? string.Empty : FormatClientId(id);
            var dialog = new ContactEditWindow(false, prefill, string.Empty, string.Empty) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                SaveContactFromDialog(dialog);
            }
        }

        private void SaveContactFromDialog(ContactEditWindow dlg)
        {
            // Saves the name and MAC address, refreshes the list, and pushes all contacts when an
            // account is linked.
            _settings.SaveContact(dlg.PartnerId, dlg.ContactName, null, null);
            _settings.SetContactMac(dlg.PartnerId, dlg.MacAddress);
            AppSettings.Save(_settings);
            RefreshContactsList();
            PushContactsIfLinked();
        }

        private void PushContactsIfLinked()
        {
            // Pushes the full list, deleted contacts included, when an account e-mail is set. The
            // list reference is taken on the UI thread before the background send, and send errors
            // are caught and dropped.
            if (string.IsNullOrEmpty(_settings.AccountEmail))
            {
                return;
            }
            List<Contact> contacts = _settings.Contacts;
            _ = Task.Run(async () =>
            {
                try
                {
                    await _ws.SendAsync(new WsMessage { Type = "PushContacts", Contacts = contacts });
                }
                catch
                {
                }
            });
        }

        private async Task RequestContactsAsync()
        {
            try
            {
                await _ws.SendAsync(new WsMessage { Type = "RequestContacts" });
            }
            catch
            {
            }
        }

        private void ApplyContactsState(WsMessage msg)
        {
            // Merges the account's contacts with the local ones, saves and shows the result, and
            // pushes it back only when it differs from what the server sent. That way two devices
            // settle on the same list without sending an unchanged list back and forth.
            List<Contact> merged = ContactSync.Merge(_settings.Contacts, msg.Contacts);
            List<Contact> remote = msg.Contacts ?? new List<Contact>();
            _settings.Contacts = merged;
            AppSettings.Save(_settings);
            RefreshContactsList();
            if (!ContactSync.Differs(merged, remote))
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    await _ws.SendAsync(new WsMessage { Type = "PushContacts", Contacts = merged });
                }
                catch
                {
                }
            });
        }

        private async void WakeContactButton_Click(object sender, RoutedEventArgs e)
        {
            // Buttons carry the contact ID in Tag. Sends a Wake-on-LAN packet to the stored MAC
            // address and reports whether the send succeeded.
            if (sender is not Button { Tag: string contactId })
            {
                return;
            }
            var contact = _settings.Contacts.Find(c => c.Id == contactId);
            if (contact?.MacAddress == null)
            {
                return;
            }
            bool sent = await WakeOnLan.SendAsync(contact.MacAddress);
            SetViewerStatus(Localization.Instance.T(sent ? "Contacts_WakeSent" : "Contacts_WakeFailed"), sent ? StatusKind.Good : StatusKind.Bad);
        }

        private void DeleteContactButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string contactId })
            {
                return;
            }
            var contact = _settings.Contacts.Find(c => c.Id == contactId);
            if (contact == null)
            {
                return;
            }
            var loc = Localization.Instance;
            if (!Dialog.Confirm(loc.T("Contacts_DeleteConfirmTitle"),
                    string.Format(loc.T("Contacts_DeleteConfirmBody"), contact.Name, FormatClientId(contact.Id)),
                    loc.T("Contacts_DeleteConfirmButton"), loc.T("Cancel"), DialogKind.Warning, this))
            {
                return;
            }
            // A soft delete: the contact stays in Contacts, which is what gets pushed, stamped
            // with DeletedUtc and touched, so other devices linked to the account learn of the
            // deletion.
            contact.DeletedUtc = DateTime.UtcNow;
            contact.Touch();
            AppSettings.Save(_settings);
            RefreshContactsList();
            PushContactsIfLinked();
        }

        private void ConnectContactButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string contactId })
            {
                return;
            }
            // Ignored while Connect is disabled, that is, during an attempt or in the
            // identity-failed state.
            if (!ConnectButton.IsEnabled)
            {
                return;
            }
            PartnerIdTextBox.Text = FormatClientId(contactId);
            ConnectButton_Click(ConnectButton, new RoutedEventArgs());
        }

        private void EditContactButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string contactId })
            {
                return;
            }
            var contact = _settings.Contacts.Find(c => c.Id == contactId);
            if (contact == null)
            {
                return;
            }
            var dialog = new ContactEditWindow(true, FormatClientId(contact.Id), contact.Name ?? string.Empty, contact.MacAddress ?? string.Empty) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                SaveContactFromDialog(dialog);
            }
        }

        private async void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Either hides to the tray or shuts down. Hiding cancels the close and shows the
            // balloon only the first time.
            if (!_exitRequested && ShouldStayInTray())
            {
                e.Cancel = true;
                Hide();
                if (!_settings.TrayHintShown)
                {
                    _settings.TrayHintShown = true;
                    AppSettings.Save(_settings);
                    _tray?.ShowBalloon("BranoMex.cc", Localization.Instance.T("Tray_StillRunning"));
                }
                return;
            }
            // Set first, so the loops and the Disconnected handler stop. Then the hosted viewer is
            // told the session is over, capture stops, the overlays are closed and disposed (the
            // session overlay needs AllowClose), the relay is closed, and the application is ended
            // explicitly.
            _closing = true;
            _viewerWindow?.Close();
            if (_activeViewerId != null)
            {
                try
                {
                    await _ws.SendAsync(new WsMessage { Type = "Disconnect", TargetId = _activeViewerId });
                }
                catch
                {
                }
            }
            _hostService?.Stop();
            _clipboardTransfer?.Dispose();
            _audioCapture?.Dispose();
            _sessionOverlay.AllowClose = true;
            _sessionOverlay.Close();
            _sessionFrame.Dispose();
            _drawOverlay.Dispose();
            _privacyOverlay.Dispose();
            await _ws.CloseAsync();
            _ws.Dispose();
            _tray?.Dispose();
            _tray = null;
            Application.Current.Shutdown();
        }

        // ---------- direct connection ----------

        private string StunHost()
        {
            // Uses the relay's host name as the STUN server, with a fixed fallback when the URL
            // does not parse.
            try
            {
                return new Uri(_settings.ServerUrl).Host;
            }
            catch
            {
                return "branomex.example";
            }
        }

        /// <summary>
        /// Fixed STUN port, whatever port the relay URL uses.
        /// </summary>
        private static int StunPort() => 8080;

        // Host side: listen, and offer the result to the connecting viewer.
        private async void TryStartHostDirect(string viewerId)
        {
            // Starts a TCP listener bound to a fresh token, gathers UDP candidates through STUN,
            // and sends an offer with both endpoint lists, an ECDH public key and the token. A
            // channel becoming ready or closing makes the host choose its path again. The 30 s
            // retry is armed right after the offer.
            try
            {
                // Clears earlier channels of both roles, so any viewer-side direct path is dropped
                // as well.
                DisposeDirect();
                var token = DirectChannel.NewToken();
                var tcp = new DirectChannel();
                int lanPort = tcp.StartHostListener(token);
                var lanEndpoints = DirectChannel.GetLanEndpoints(lanPort);
                tcp.Ready += (_, _) => Dispatcher.Invoke(RecomputeHostPath);
                tcp.Closed += (_, _) => Dispatcher.Invoke(RecomputeHostPath);
                _hostDirect = tcp;
                _hostEcdh = DirectCrypto.NewKeyPair();
                var udp = new UdpDirectChannel(token);
                udp.Ready += (_, _) => Dispatcher.Invoke(RecomputeHostPath);
                udp.Closed += (_, _) => Dispatcher.Invoke(RecomputeHostPath);
                _hostUdp = udp;
                var candidates = await udp.GatherCandidatesAsync(StunHost(), StunPort(), CancellationToken.None);
                DebugLog.Write("Direct", "LAN candidates: " + string.Join(", ", lanEndpoints) +
                    "; UDP candidates: " + string.Join(", ", candidates));
                DebugLog.Write("Direct", "sending DirectOffer to " + viewerId);
                // Sent without awaiting; the retry covers an offer that gets lost.
                _ = _ws.SendAsync(new WsMessage
                {
                    Type = "DirectOffer",
                    TargetId = viewerId,
                    Endpoints = lanEndpoints,
                    UdpCandidates = candidates,
                    PubKey = Convert.ToBase64String(DirectCrypto.ExportPublicKey(_hostEcdh)),
                    DirectToken = Convert.ToBase64String(token),
                });
                ScheduleDirectOfferRetry(viewerId);
            }
            catch (Exception ex)
            {
                DebugLog.Write("Direct", "TryStartHostDirect failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>Re-offers the direct path once if the session is still on the relay after a while.</summary>
        private void ScheduleDirectOfferRetry(string viewerId)
        {
            _directRetryCts?.Cancel();
            var cts = new CancellationTokenSource();
            _directRetryCts = cts;
            _ = RetryAfterDelayAsync(viewerId, cts.Token);
        }

        private async Task RetryAfterDelayAsync(string viewerId, CancellationToken ct)
        {
            // After 30 s, re-offers only if neither direct channel is ready, the retry budget is
            // not used up, and the same viewer is still being hosted. A newer
            // ScheduleDirectOfferRetry cancels this wait.
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            if (ct.IsCancellationRequested)
            {
                return;
            }
            if (_hostDirect?.IsReady == true || (_hostUdp?.IsReady ?? false))
            {
                return;
            }
            if (_directOfferRetries >= MaxDirectOfferRetries)
            {
                DebugLog.Write("Direct", "retry budget exhausted, staying on relay");
                return;
            }
            if (_activeViewerId != viewerId)
            {
                return;
            }
            _directOfferRetries++;
            DebugLog.Write("Direct", $"retry {_directOfferRetries}/{MaxDirectOfferRetries} for {viewerId}");
            TryStartHostDirect(viewerId);
        }

        // Host side: the viewer's answer to our offer.
        private void HandleDirectAnswer(WsMessage msg)
        {
            // Ignored when no offer is in progress, or when the answer comes from anyone but the
            // hosted viewer. The host derives the UDP keys passing 1, where HandleDirectOffer
            // passes 0 with the same two public keys, then tries the viewer's candidates for up to
            // 4 s.
            if (_hostUdp == null || _hostEcdh == null || string.IsNullOrEmpty(msg.PubKey))
            {
                return;
            }
            if (msg.FromId == null || msg.FromId != _activeViewerId)
            {
                return;
            }
            try
            {
                var traffic = DirectCrypto.Derive(_hostEcdh, Convert.FromBase64String(msg.PubKey), 1, null);
                if (traffic == null)
                {
                    return;
                }
                _hostUdp.SetCrypto(traffic);
                _ = _hostUdp.ConnectAsync(msg.UdpCandidates ?? new List<string>(), TimeSpan.FromSeconds(4), CancellationToken.None);
            }
            catch (Exception ex)
            {
                DebugLog.Write("Direct", "HandleDirectAnswer failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // Viewer side: the host's offer. Answer at once, then go and find it.
        private async void HandleDirectOffer(WsMessage msg)
        {
            // Only offers from the host of the open viewer window, with both a token and a key,
            // are handled. Invalid base64 drops the offer.
            if (string.IsNullOrEmpty(msg.DirectToken) || string.IsNullOrEmpty(msg.PubKey))
            {
                return;
            }
            if (_viewerWindow == null || msg.FromId == null || msg.FromId != _viewerHostId)
            {
                return;
            }
            byte[] token;
            byte[] hostPub;
            try
            {
                token = Convert.FromBase64String(msg.DirectToken);
                hostPub = Convert.FromBase64String(msg.PubKey);
            }
            catch
            {
                return;
            }
            try
            {
                DisposeViewerDirect();
                // TCP is tried only when the host listed LAN endpoints, with a 1.5 s timeout. Both
                // channels feed received frames into the socket's normal binary event, so the
                // viewer reads them the same way as relay frames.
                if (msg.Endpoints != null && msg.Endpoints.Count > 0)
                {
                    var tcp = new DirectChannel();
                    tcp.BinaryReceived += (_, mem) => _ws.RaiseBinaryReceived(mem);
                    tcp.Ready += (_, _) => Dispatcher.Invoke(RecomputeViewerPath);
                    tcp.Closed += (_, _) => Dispatcher.Invoke(RecomputeViewerPath);
                    _viewerDirect = tcp;
                    _ = tcp.ConnectAsViewerAsync(msg.Endpoints, token, TimeSpan.FromMilliseconds(1500), CancellationToken.None);
                }

                var udp = new UdpDirectChannel(token);
                _viewerUdp = udp;
                // Candidates are gathered before the answer, so the host learns where to reach
                // this side. The answer is sent before our own UDP connect starts.
                var candidates = await udp.GatherCandidatesAsync(StunHost(), StunPort(), CancellationToken.None);
                _viewerEcdh = DirectCrypto.NewKeyPair();
                var traffic = DirectCrypto.Derive(_viewerEcdh, hostPub, 0, null);
                if (traffic == null)
                {
                    return;
                }
                udp.SetCrypto(traffic);
                udp.BinaryReceived += (_, mem) => _ws.RaiseBinaryReceived(mem);
                udp.Ready += (_, _) => Dispatcher.Invoke(RecomputeViewerPath);
                udp.Closed += (_, _) => Dispatcher.Invoke(RecomputeViewerPath);
                await _ws.SendAsync(new WsMessage
                {
                    Type = "DirectAnswer",
                    TargetId = msg.FromId,
                    UdpCandidates = candidates,
                    PubKey = Convert.ToBase64String(DirectCrypto.ExportPublicKey(_viewerEcdh)),
                });
                _ = udp.ConnectAsync(msg.UdpCandidates ?? new List<string>(), TimeSpan.FromSeconds(4), CancellationToken.None);
            }
            catch (Exception ex)
            {
                DebugLog.Write("Direct", "HandleDirectOffer failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        // Which path the host actually uses: LAN beats P2P beats the relay.
        private void RecomputeHostPath()
        {
            if (_hostService == null)
            {
                return;
            }
            // Auto allows both paths, LanOnly and P2POnly one each, and RelayOnly neither, so it
            // always uses the relay. Example: Auto with both channels ready picks LAN.
            string mode = _settings.TransportMode;
            bool wantLan = mode == "Auto" || mode == "LanOnly";
            bool wantP2P = mode == "Auto" || mode == "P2POnly";

            string path;
            if (wantLan && (_hostDirect?.IsReady ?? false))
            {
                _hostService.BinarySend = _hostDirect.SendBinaryAsync;
                _hostService.BinarySendTiming = () => _hostDirect.LastBinarySendTiming;
                path = "Direct (LAN)";
            }
            else if (wantP2P && (_hostUdp?.IsReady ?? false))
            {
                _hostService.BinarySend = _hostUdp.SendBinaryAsync;
                // UDP datagrams carry no send timings.
                _hostService.BinarySendTiming = () => default;
                path = "Direct (P2P)";
            }
            else
            {
                _hostService.BinarySend = null;
                _hostService.BinarySendTiming = () => _ws.LastBinarySendTiming;
                path = "Relay";
            }
            // Falling back to the relay while direct paths are allowed arms the offer retry again.
            // A keyframe is forced on every evaluation, so the viewer gets a full frame on the
            // chosen path.
            if (_ws.TransportMode != path)
            {
                DebugLog.Write("Direct", "path -> " + path);
                if (path == "Relay" && _activeViewerId != null && mode != "RelayOnly")
                {
                    ScheduleDirectOfferRetry(_activeViewerId);
                }
            }
            _ws.TransportMode = path;
            _hostService.ForceKeyframe();
        }

        // Which path the viewer actually uses.
        private void RecomputeViewerPath()
        {
            // The viewer only records the path label; frames from every channel already arrive
            // through the socket's events.
            string mode = _settings.TransportMode;
            bool wantLan = mode == "Auto" || mode == "LanOnly";
            bool wantP2P = mode == "Auto" || mode == "P2POnly";
            if (wantLan && (_viewerDirect?.IsReady ?? false))
            {
                _ws.TransportMode = "Direct (LAN)";
                return;
            }
            if (wantP2P && (_viewerUdp?.IsReady ?? false))
            {
                _ws.TransportMode = "Direct (P2P)";
                return;
            }
            _ws.TransportMode = "Relay";
        }

        // ---------- helpers ----------

        private void DisposeDirect()
        {
            // Closes both roles' direct channels and key pairs and returns host sending to the
            // relay.
            if (_hostService != null)
            {
                _hostService.BinarySend = null;
            }
            _ws.TransportMode = "Relay";
            _hostDirect?.Dispose();
            _hostDirect = null;
            _hostUdp?.Dispose();
            _hostUdp = null;
            _hostEcdh?.Dispose();
            _hostEcdh = null;
            DisposeViewerDirect();
        }

        private void DisposeViewerDirect()
        {
            _viewerDirect?.Dispose();
            _viewerDirect = null;
            _viewerUdp?.Dispose();
            _viewerUdp = null;
            _viewerEcdh?.Dispose();
            _viewerEcdh = null;
        }

        /// <summary>
        /// Any kind other than "perm" selects the temporary-password session.
        /// </summary>
        private PakeSession? HostPakeFor(string kind) => kind == "perm" ? _hostPakePerm : _hostPakeTemp;

        private void ClearHostPake()
        {
            // Forgets the pending request and all key-exchange state. Called before a new exchange
            // starts, on success and on rejection.
            _hostPakePendingRequest = null;
            _hostPakeTemp = null;
            _hostPakePerm = null;
            _hostPakeTempFailed = _hostPakePermFailed = false;
            _hostPakeV4 = false;
        }

        /// <summary>The viewer withdrew its request — stop whatever is waiting on it.</summary>
        private void AbandonPendingHandshake(string? fromId)
        {
            // Closes the prompt if it belongs to this peer; otherwise cancels a key exchange
            // pending for it. A Disconnect from any other peer leaves both untouched.
            if (fromId == null)
            {
                return;
            }
            if (_accessPrompt?.ViewerId == fromId)
            {
                var window = _accessPrompt;
                _accessPrompt = null;
                window.Close();
                SetHostStatus(Localization.Instance.T("Status_ConnectCancelledByPartner"), StatusKind.Neutral);
                return;
            }
            if (_hostPakePendingRequest?.FromId != fromId)
            {
                return;
            }
            ClearHostPake();
            SetHostStatus(Localization.Instance.T("Status_ConnectCancelledByPartner"), StatusKind.Neutral);
        }

        // ---------- host: session control ----------

        /// <summary>
        /// A viewer asked without a password; the user at this computer decides whether to let it in.
        /// </summary>
        private async Task HandleAccessRequestAsync(WsMessage msg)
        {
            // Rejections are checked in order: requests turned off, peer still in its deny
            // cooldown, host busy. An allowed request is accepted like an authenticated one but
            // without keys; a denial starts the cooldown for that viewer ID.
            string? viewerId = msg.FromId;
            if (viewerId == null)
            {
                return;
            }
            if (!_settings.AllowConnectionRequests)
            {
                await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = viewerId, Code = "RequestsDisabled" });
                return;
            }
            if (_accessDeniedUntil.TryGetValue(viewerId, out var until) && DateTime.UtcNow < until)
            {
                await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = viewerId, Code = "AccessDenied" });
                return;
            }
            // One prompt at a time; a different peer is turned away rather than queued.
            if (_accessPrompt != null || (_activeViewerId != null && _activeViewerId != viewerId && (_hostService?.IsRunning ?? false)))
            {
                await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = viewerId, Code = "HostBusy" });
                return;
            }
            // The peer's self-reported user name is sanitized before it is shown; a blank name is
            // shown as unknown.
            string peerName = PeerLabel.Sanitize(msg.Username);
            string peerLabel = string.IsNullOrWhiteSpace(peerName) ? Localization.Instance.T("ConnectRequest_UnknownPeer") : peerName;
            var prompt = new ConnectRequestWindow(viewerId, peerLabel);
            _accessPrompt = prompt;
            SetHostStatus(Localization.Instance.T("Status_AccessRequested"), StatusKind.Working);
            prompt.Decided += async (_, allowed) =>
            {
                // A prompt that was replaced or withdrawn (AbandonPendingHandshake clears
                // _accessPrompt) no longer decides anything.
                if (!ReferenceEquals(_accessPrompt, prompt))
                {
                    return;
                }
                _accessPrompt = null;
                try
                {
                    if (allowed)
                    {
                        _accessDeniedUntil.Remove(viewerId);
                        await FinalizeAcceptedConnection(msg);
                    }
                    else
                    {
                        _accessDeniedUntil[viewerId] = DateTime.UtcNow + AccessDenyCooldown;
                        SetHostStatus(Localization.Instance.T("Status_AccessDenied"), StatusKind.Neutral);
                        await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = viewerId, Code = "AccessDenied" });
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.Write("Access", "answering the connection request failed: " + ex.Message);
                    SetHostStatus(Localization.Instance.T("Status_ConnectionLost"), StatusKind.Bad);
                }
            };
            prompt.Show();
            prompt.Activate();
        }

        private async void HandleIncomingConnectRequest(WsMessage msg)
        {
            // Routes the request by the viewer's protocol. A protocol-4 viewer without
            // key-exchange support, or an older viewer without a password, goes to the accept
            // prompt. Protocol 4 runs two exchanges in parallel, one per password kind. Older
            // viewers with key-exchange support get one unlabelled temp run, and the rest fall
            // back to comparing the sent password.
            bool viewerIsV4 = (msg.ProtocolVersion ?? 0) >= 4;
            if (viewerIsV4 ? msg.SupportsPake != true : string.IsNullOrEmpty(msg.Password))
            {
                await HandleAccessRequestAsync(msg);
                return;
            }
            if (viewerIsV4 && msg.FromId != null)
            {
                // Only one viewer may be mid-exchange at a time. A new request from the same
                // viewer restarts its exchange.
                if (_hostPakePendingRequest != null && _hostPakePendingRequest.FromId != msg.FromId)
                {
                    await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = msg.FromId, Code = "HostBusy" });
                    return;
                }
                ClearHostPake();
                _hostPakeV4 = true;
                _hostPakePendingRequest = msg;
                _hostPakeTemp = PakeSession.CreateForHost(_temporaryPassword);
                await _ws.SendAsync(new WsMessage { Type = "JPakeRound1", TargetId = msg.FromId, PakeKind = "temp", PakePayload = _hostPakeTemp.CreateRound1() });

                // The stored hash gives both the secret the host uses and the parameters the
                // viewer needs to derive the same secret from its typed password. The perm run is
                // offered only with unattended access and both values present.
                string? secret = PasswordHasher.PakeSecretFromStored(_settings.PermanentPasswordHash);
                string? pakeParams = PasswordHasher.PakeParamsFromStored(_settings.PermanentPasswordHash);
                if (_allowUnattended && secret != null && pakeParams != null)
                {
                    _hostPakePerm = PakeSession.CreateForHost(secret);
                    await _ws.SendAsync(new WsMessage
                    {
                        Type = "JPakeRound1",
                        TargetId = msg.FromId,
                        PakeKind = "perm",
                        PakeSalt = pakeParams,
                        PakePayload = _hostPakePerm.CreateRound1(),
                    });
                }
                else
                {
                    _hostPakePermFailed = true; // unattended off or no permanent password set
                }
                return;
            }
            if (msg.SupportsPake == true && msg.FromId != null)
            {
                _hostPakePendingRequest = msg;
                _hostPakeTemp = PakeSession.CreateForHost(_temporaryPassword);
                string round1 = _hostPakeTemp.CreateRound1();
                await _ws.SendAsync(new WsMessage { Type = "JPakeRound1", TargetId = msg.FromId, PakePayload = round1 });
                return;
            }
            await AuthenticateAndFinalizeAsync(msg, msg.Password ?? string.Empty);
        }

        private async void HandleHostPakeRound1(WsMessage msg)
        {
            // Answers the viewer's round 1 with round 2 for the same kind; for protocol 4, a
            // message without a kind counts as temp. Messages from anyone but the pending viewer,
            // or for a kind with no session, are ignored. A failure marks that kind as failed.
            string? kind = _hostPakeV4 ? (msg.PakeKind ?? "temp") : null;
            var session = _hostPakeV4 ? HostPakeFor(kind!) : _hostPakeTemp;
            if (session == null || _hostPakePendingRequest?.FromId != msg.FromId || msg.PakePayload == null)
            {
                return;
            }
            try
            {
                session.ReceiveRound1(msg.PakePayload);
                string round2 = session.CreateRound2();
                await _ws.SendAsync(new WsMessage { Type = "JPakeRound2", TargetId = msg.FromId, PakeKind = kind, PakePayload = round2 });
            }
            catch (Exception ex)
            {
                DebugLog.Write("Pake", "host round1 (" + (kind ?? "legacy") + ") failed: " + ex.Message);
                await FailHostPakeRunAsync(msg.FromId, kind);
            }
        }

        private async void HandleHostPakeRound2(WsMessage msg)
        {
            // The same as round 1, one step later: the viewer's round 2 is answered with the
            // host's round 3.
            string? kind = _hostPakeV4 ? (msg.PakeKind ?? "temp") : null;
            var session = _hostPakeV4 ? HostPakeFor(kind!) : _hostPakeTemp;
            if (session == null || _hostPakePendingRequest?.FromId != msg.FromId || msg.PakePayload == null)
            {
                return;
            }
            try
            {
                session.ReceiveRound2(msg.PakePayload);
                string round3 = session.CreateRound3();
                await _ws.SendAsync(new WsMessage { Type = "JPakeRound3", TargetId = msg.FromId, PakeKind = kind, PakePayload = round3 });
            }
            catch (Exception ex)
            {
                DebugLog.Write("Pake", "host round2 (" + (kind ?? "legacy") + ") failed: " + ex.Message);
                await FailHostPakeRunAsync(msg.FromId, kind);
            }
        }

        private async Task FailHostPakeRunAsync(string fromId, string? kind)
        {
            // A legacy run is rejected on its first failure. Protocol 4 rejects only once both
            // kinds have failed. The perm flag is already set at the start when no perm run was
            // offered, so then a temp failure alone rejects.
            if (!_hostPakeV4)
            {
                await RejectPakeAsync(fromId);
                return;
            }
            if (kind == "perm") { _hostPakePermFailed = true; }
            else { _hostPakeTempFailed = true; }
            if (_hostPakeTempFailed && _hostPakePermFailed)
            {
                await RejectPakeAsync(fromId);
            }
        }

        /// <summary>
        /// The viewer finished its side of the exchange; a confirmed key accepts the session.
        /// </summary>
        private async void HandleHostPakeRound3(WsMessage msg)
        {
            // Protocol 4: the first kind whose confirmation succeeds wins. Its key is kept for
            // end-to-end encryption, all exchange state is cleared so the other kind's late
            // messages are ignored, and the session is accepted under that kind. A failed
            // confirmation counts towards rejection.
            var pending = _hostPakePendingRequest;
            if (_hostPakeV4)
            {
                string kind = msg.PakeKind ?? "temp";
                var session = HostPakeFor(kind);
                if (session == null || pending == null || pending.FromId != msg.FromId || msg.PakePayload == null)
                {
                    return;
                }
                try
                {
                    session.ReceiveRound3(msg.PakePayload);
                }
                catch (Exception ex)
                {
                    DebugLog.Write("Pake", "host round3 (" + kind + ") did not confirm: " + ex.Message);
                    await FailHostPakeRunAsync(msg.FromId, kind);
                    return;
                }
                byte[] key = session.DerivedKeyMaterial;
                ClearHostPake();
                await FinalizeAcceptedConnection(pending, kind, key);
                return;
            }

            // Legacy: a confirmed temp run accepts without session keys. On failure, the request's
            // Password field is checked against the permanent-password hash when unattended access
            // is allowed; otherwise InvalidPassword is sent.
            if (_hostPakeTemp == null || pending == null || pending.FromId != msg.FromId || msg.PakePayload == null)
            {
                return;
            }
            try
            {
                _hostPakeTemp.ReceiveRound3(msg.PakePayload);
                _hostPakePendingRequest = null;
                _hostPakeTemp = null;
                await FinalizeAcceptedConnection(pending);
            }
            catch (Exception)
            {
                _hostPakePendingRequest = null;
                _hostPakeTemp = null;
                if (_allowUnattended && PasswordHasher.Verify(pending.Password ?? string.Empty, _settings.PermanentPasswordHash))
                {
                    await FinalizeAcceptedConnection(pending);
                    return;
                }
                DebugLog.Write("Pake", "host round3 key confirmation failed and no permanent-password fallback matched — rejecting.");
                await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = msg.FromId, Code = "InvalidPassword" });
            }
        }

        private async Task RejectPakeAsync(string targetId)
        {
            // State is cleared before rejecting, so the viewer's next try starts clean.
            ClearHostPake();
            await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = targetId, Code = "InvalidPassword" });
        }

        /// <summary>
        /// Checks the password and, if it matches, accepts the session.
        /// </summary>
        private async Task AuthenticateAndFinalizeAsync(WsMessage msg, string suppliedPassword)
        {
            // Plain-password path for viewers without key exchange. The permanent password counts
            // only with unattended access. The temporary one must match exactly, ordinal and
            // case-sensitive, and an empty supplied value never matches.
            bool matchesPermanent = _allowUnattended && PasswordHasher.Verify(suppliedPassword, _settings.PermanentPasswordHash);
            bool matchesTemporary = !string.IsNullOrEmpty(suppliedPassword) && string.Equals(suppliedPassword, _temporaryPassword, StringComparison.Ordinal);
            if (!matchesPermanent && !matchesTemporary)
            {
                await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = msg.FromId, Code = "InvalidPassword" });
                return;
            }
            await FinalizeAcceptedConnection(msg);
        }

        private async Task FinalizeAcceptedConnection(WsMessage msg, string? pakeKind = null, byte[]? pakeKey = null)
        {
            // Accepts a viewer and starts hosting. A different viewer is turned away while capture
            // runs, and a stale session of another viewer is torn down first.
            if (_activeViewerId != null && _activeViewerId != msg.FromId && (_hostService?.IsRunning ?? false))
            {
                await _ws.SendAsync(new WsMessage { Type = "ConnectReject", TargetId = msg.FromId, Code = "HostBusy" });
                return;
            }
            if (_activeViewerId != null && _activeViewerId != msg.FromId)
            {
                ResetHostSessionState();
            }
            // End-to-end crypto needs a confirmed key, the viewer's support for it and a sender
            // ID.
            bool e2e = pakeKey != null && msg.SupportsE2E == true && msg.FromId != null;
            await _ws.SendAsync(new WsMessage
            {
                Type = "ConnectAccept",
                TargetId = msg.FromId,
                PakeKind = pakeKind,
                E2E = e2e ? true : null,
                MaxQuality = _maxQuality,
                HostName = Environment.MachineName,
                SupportsPake = true,
                ProtocolVersion = ProtocolVersion.Current,
                SupportsOpus = msg.SupportsOpus ?? false,
            });
            // Installed only after ConnectAccept has been sent.
            if (e2e)
            {
                _ws.SetSessionCrypto(msg.FromId!, SessionKeys.Create(pakeKey!, true));
            }
            if (_hostService != null)
            {
                _hostService.ExpectedViewerId = msg.FromId;
            }
            // Capture options follow the viewer's declared capabilities; missing flags count as
            // unsupported.
            _hostService?.SetDeltaEnabled(msg.SupportsDelta ?? false);
            _hostService?.SetH264Enabled(msg.SupportsH264 ?? false);
            _hostService?.Start();
            // When a viewer can decode H.264 but this host has neither a hardware nor a software
            // encoder, a provisioning prompt is queued to show once the UI is idle.
            if (msg.SupportsH264 == true)
            {
                var caps = CapabilityProbe.Get();
                if (!caps.HardwareH264Encode && !caps.SoftwareH264Encode)
                {
                    Dispatcher.BeginInvoke(new Action(() => OpenH264Provisioning.ShowOnceIfNeeded(this)), DispatcherPriority.ApplicationIdle);
                }
            }
            SetHostStatus(Localization.Instance.T("Status_Connected"), StatusKind.Good);
            if (msg.FromId != null)
            {
                _activeViewerId = msg.FromId;
                // Each session starts with a fresh direct-offer retry budget.
                _directOfferRetries = 0;
                _sessionOverlay.AddSession(msg.FromId, PeerLabel.Sanitize(msg.Username));
                var hostBounds = MonitorEnumerator.GetBounds(_settings.MonitorIndex);
                _sessionFrame.Show(hostBounds);
                FileTransferButton.Visibility = _allowFileTransfer ? Visibility.Visible : Visibility.Collapsed;
                BlockViewerInputToggle.IsEnabled = true;
                PrivacyModeToggle.IsEnabled = true;

                _clipboardTransfer?.Dispose();
                _clipboardTransfer = new ClipboardFileTransfer(_ws, msg.FromId, this, false);

                _audioCapture?.Dispose();
                // Audio is sent over the socket's binary path at the entitled sample rate, using
                // Opus only if the viewer supports it. Capture starts now only if the toggle is
                // on.
                _audioCapture = new AudioService(_ws.SendBinaryAsync, _audioSampleRateHz)
                {
                    UseOpus = msg.SupportsOpus == true,
                };
                if (AudioToggle.IsChecked == true)
                {
                    _audioCapture.StartCapture();
                }

                // Offer a LAN/P2P path; the relay keeps carrying the session until it is ready.
                if (msg.SupportsDirect == true)
                {
                    TryStartHostDirect(msg.FromId);
                }
            }
        }

        /// <summary>
        /// Status brushes are looked up each time they are read, so a theme change shows on the
        /// next status update.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush StatusGoodBrush =>
            ThemeBrush("StatusGood", 0x1E, 0xA0, 0x5A);
        private static System.Windows.Media.SolidColorBrush StatusBadBrush =>
            ThemeBrush("StatusBad", 0xE5, 0x4B, 0x4B);
        private static System.Windows.Media.SolidColorBrush StatusWorkingBrush =>
            ThemeBrush("StatusWorking", 0xE0, 0x9A, 0x1E);

        /// <summary>Reads a status brush from the active theme's resources, with a fixed colour as fallback.</summary>
        private static System.Windows.Media.SolidColorBrush ThemeBrush(string key, byte r, byte g, byte b)
        {
            // Falls back to the fixed RGB colour when the theme has no brush under the key, or
            // when there is no application.
            return System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.SolidColorBrush
                   ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        }

        private enum StatusKind { Neutral, Good, Bad, Working }

        /// <summary>
        /// Neutral uses the theme's secondary text brush, which has no fallback.
        /// </summary>
        private static System.Windows.Media.Brush BrushForStatus(StatusKind kind) => kind switch
        {
            StatusKind.Good => StatusGoodBrush,
            StatusKind.Bad => StatusBadBrush,
            StatusKind.Working => StatusWorkingBrush,
            _ => (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextSecondary"],
        };

        private void SetHostStatus(string text, StatusKind kind = StatusKind.Neutral)
        {
            HostStatusText.Text = text;
            HostStatusText.Foreground = BrushForStatus(kind);
        }

        private void SetViewerStatus(string text, StatusKind kind = StatusKind.Neutral)
        {
            ViewerStatusText.Text = text;
            ViewerStatusText.Foreground = BrushForStatus(kind);
        }

        private void SetRelayStatus(string text, StatusKind kind)
        {
            // The relay status is a text label plus a dot coloured by kind.
            RelayStatusLabel.Text = text;
            RelayStatusDot.Fill = BrushForStatus(kind);
        }
    }
}
