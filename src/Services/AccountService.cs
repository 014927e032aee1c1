/*
 * Keeps this machine's account link state in the shared settings object and exchanges it with the
 * server over the WebSocket connection. Outgoing requests for a link code, a relink with the saved
 * token, or an unlink go out through SendAsync. The Handle methods take the server's replies,
 * update and save the settings, then raise the matching event. Linked status, name and email are
 * read straight from the settings, so they show whatever the last handler saved.
 */
using System;
using System.Threading.Tasks;
using BranoMex.Models;

namespace BranoMex.Services
{
    public class AccountService
    {
        private readonly WebSocketManager _ws;
        private readonly AppSettingsData _settings;

        public event EventHandler<WsMessage>? AccountLinked;
        public event EventHandler<WsMessage>? LinkCodeIssued;
        public event EventHandler? AccountUnlinked;
        public event EventHandler<string>? LinkFailed;

        public void HandleLinkFailed(string code) => LinkFailed?.Invoke(this, code);

        /// <summary>
        /// Linked status depends only on a non-empty saved email; the token and display name are
        /// not checked.
        /// </summary>
        public bool IsLinked => !string.IsNullOrEmpty(_settings.AccountEmail);
        public string DisplayName => _settings.AccountDisplayName;
        public string Email => _settings.AccountEmail;

        public AccountService(WebSocketManager ws, AppSettingsData settings)
        {
            _ws = ws;
            _settings = settings;
        }

        public Task BeginLinkAsync() => _ws.SendAsync(new WsMessage
        {
            Type = "RequestLinkCode",
            DeviceHash = DeviceIdentity.GetDeviceHash(),
            DeviceName = Environment.MachineName,
            AppVersion = AppVersion.Current
        });

        /// <summary>
        /// Sends this machine's saved account refresh token to the server.
        /// Silently no-ops when the machine was never linked.
        /// </summary>
        public async Task TryRelinkAsync()
        {
            // The token is kept in settings in protected form and is only unprotected here, just
            // before it is sent.
            string? token = SecureStore.Unprotect(_settings.AccountRefreshToken);
            if (string.IsNullOrEmpty(token) && !IsLinked) return;
            await _ws.SendAsync(new WsMessage { Type = "LinkAccount", DeviceToken = token });
        }

        public void HandleLinkCodeIssued(WsMessage msg) => LinkCodeIssued?.Invoke(this, msg);

        public void HandleAccountLinked(WsMessage msg)
        {
            _settings.AccountEmail = msg.AccountEmail ?? string.Empty;
            _settings.AccountDisplayName = msg.DisplayName ?? string.Empty;
            _settings.AccountIsAdmin = msg.IsAdmin ?? false;
            // The stored token is replaced only when the reply carries one, so a reply without a
            // token keeps the earlier token.
            if (!string.IsNullOrEmpty(msg.DeviceToken))
                _settings.AccountRefreshToken = SecureStore.Protect(msg.DeviceToken);
            // Settings are saved before the event fires, so subscribers already see the persisted
            // account.
            AppSettings.Save(_settings);
            AccountLinked?.Invoke(this, msg);
        }

        public void HandleAccountUnlinked()
        {
            ClearLocalAccount();
            AccountUnlinked?.Invoke(this, EventArgs.Empty);
        }

        public async Task LogoutAsync()
        {
            // If the send throws, the exception leaves before the local account is cleared, and no
            // event is raised.
            await _ws.SendAsync(new WsMessage { Type = "UnlinkAccount" });
            ClearLocalAccount();
            AccountUnlinked?.Invoke(this, EventArgs.Empty);
        }

        private void ClearLocalAccount()
        {
            _settings.AccountEmail = string.Empty;
            _settings.AccountDisplayName = string.Empty;
            _settings.AccountRefreshToken = string.Empty;
            _settings.AccountIsAdmin = false;
            AppSettings.Save(_settings);
        }
    }
}
