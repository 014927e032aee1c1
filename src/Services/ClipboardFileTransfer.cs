/*
 * Syncs the clipboard with one remote peer during a session. A low-level keyboard hook turns
 * Ctrl+C into sending the copied text, or announcing the first copied file, to the peer. It turns
 * Ctrl+V into pulling a file the peer announced into an Explorer folder or a chosen folder.
 * Incoming text goes straight onto the local clipboard, finished receives land on it as a file
 * drop list, and ordinary file offers ask the user to accept and pick a save path. Clipboard work
 * runs on the owner window's dispatcher, and the copy, text and clipboard-offer paths re-read the
 * sync setting each time.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Threading;
using BranoMex.Dialogs;
using BranoMex.Models;

namespace BranoMex.Services
{
    public sealed class ClipboardFileTransfer : IDisposable
    {
        private readonly FileTransferService _transfers;
        private readonly WebSocketManager _ws;
        private readonly string _peerId;
        private readonly Window _owner;
        private string? _lastCopiedLocalPath;

        /// <summary>
        /// A clipboard file offer waiting for Ctrl+V; a newer offer overwrites it, so only the
        /// latest one is kept.
        /// </summary>
        private string? _pendingOfferTransferId;
        private string? _pendingOfferFileName;

        /// <summary>
        /// Text longer than 300,000 characters is cut to that length both when it is sent and when
        /// it is received.
        /// </summary>
        private const int MaxClipboardTextLength = 300_000;

        // When true, only copies made while the owner window is active are sent.
        private readonly bool _sendCopiesOnlyWhenOwnerActive;
        private readonly LowLevelKeyboardHook _hook = new LowLevelKeyboardHook();

        public ClipboardFileTransfer(
            WebSocketManager ws,
            string peerId,
            Window owner,
            bool sendCopiesOnlyWhenOwnerActive = false)
        {
            _owner = owner;
            _sendCopiesOnlyWhenOwnerActive = sendCopiesOnlyWhenOwnerActive;
            _ws = ws;
            _peerId = peerId;
            _transfers = new FileTransferService(ws, peerId);

            _transfers.ClipboardOfferReceived += OnClipboardOfferReceived;
            _transfers.ReceiveCompleted += OnReceiveCompleted;
            _transfers.FileOfferReceived += OnFileOfferReceived;
            _ws.MessageReceived += OnMessageReceived;

            _hook.CtrlCPressed += OnCtrlCPressed;
            _hook.CtrlVPressed += OnCtrlVPressed;
            _hook.Install();
        }

        private void OnFileOfferReceived(string transferId, string fileName, long fileSize)
        {
            // Invoke returns once the async lambda reaches its first await; the dialogs and the
            // rest of the lambda run on the UI thread.
            _owner.Dispatcher.Invoke(async () =>
            {
                bool accept = Dialog.Confirm(
                    Localization.Instance.T("FileTransfer_OfferTitle"),
                    Localization.Instance.T("FileTransfer_OfferPrompt", fileName, FileTransferService.FormatSize(fileSize)),
                    Localization.Instance.T("FileTransfer_Receive"),
                    Localization.Instance.T("FileTransfer_Decline"),
                    DialogKind.Question,
                    _owner);

                // Declining, or cancelling the save dialog, falls through to rejecting the offer,
                // so a cancelled save still tells the peer no.
                if (accept)
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog { FileName = fileName };
                    if (dlg.ShowDialog() == true)
                    {
                        await _transfers.AcceptOfferAsync(transferId, dlg.FileName);
                        return;
                    }
                }
                await _transfers.RejectOfferAsync(transferId);
            });
        }

        private void OnCtrlCPressed()
        {
            _owner.Dispatcher.Invoke(async () =>
            {
                // Settings are loaded on each press, so turning sync off takes effect at once.
                if (!AppSettings.Load().ClipboardSyncEnabled) return;
                // With the owner-only option set, copies made in other windows are ignored.
                if (_sendCopiesOnlyWhenOwnerActive && !_owner.IsActive) return;

                if (System.Windows.Clipboard.ContainsFileDropList())
                {
                    StringCollection? files = System.Windows.Clipboard.GetFileDropList();
                    // Only the first file of a multi-file copy is announced.
                    if (files.Count == 0 || files[0] == null) return;
                    _lastCopiedLocalPath = files[0]!;
                    await _transfers.AnnounceClipboardFileAsync(_lastCopiedLocalPath);
                    return;
                }

                if (!System.Windows.Clipboard.ContainsText()) return;
                string? text = System.Windows.Clipboard.GetText();
                if (string.IsNullOrEmpty(text)) return;
                if (text.Length > MaxClipboardTextLength)
                    text = text.Substring(0, MaxClipboardTextLength);

                await _ws.SendAsync(new WsMessage
                {
                    Type = "ClipboardText",
                    TargetId = _peerId,
                    ClipboardText = text
                });
            });
        }

        private void OnMessageReceived(object? sender, WsMessage msg)
        {
            // Only text from this session's peer is applied; other message types and senders pass
            // through untouched.
            if (msg.Type != "ClipboardText" || msg.FromId != _peerId || msg.ClipboardText == null)
                return;
            if (!AppSettings.Load().ClipboardSyncEnabled) return;

            string text = msg.ClipboardText;
            if (text.Length > MaxClipboardTextLength)
                text = text.Substring(0, MaxClipboardTextLength);

            // The WPF clipboard is used from the UI thread, and any failure to set it is ignored.
            _owner.Dispatcher.Invoke(() =>
            {
                try { System.Windows.Clipboard.SetText(text); }
                catch { }
            });
        }

        private void OnCtrlVPressed()
        {
            _owner.Dispatcher.Invoke(async () =>
            {
                if (_pendingOfferTransferId == null) return;
                string transferId = _pendingOfferTransferId;
                string fileName = _pendingOfferFileName ?? "file";
                // The pending offer is cleared before any await, so it is used once; cancelling
                // the folder prompt discards it.
                _pendingOfferTransferId = null;
                _pendingOfferFileName = null;

                // The folder of the active Explorer window is preferred, and the prompt appears
                // only when none is found.
                string? destFolder = ExplorerFolderDetector.TryGetActiveExplorerFolder() ?? PromptForFolder(fileName);
                if (destFolder == null) return;

                await _transfers.RequestClipboardPasteAsync(transferId, destFolder);
            });
        }

        private void OnClipboardOfferReceived(string transferId, string fileName, long fileSize)
        {
            // The setting is checked before the offer is stored, so offers that arrive while sync
            // is off are never pasted.
            if (!AppSettings.Load().ClipboardSyncEnabled) return;
            _owner.Dispatcher.Invoke(() =>
            {
                _pendingOfferTransferId = transferId;
                _pendingOfferFileName = fileName;
                // No toast — Ctrl+V triggers the actual drop and prompts for a folder.
            });
        }

        private void OnReceiveCompleted(string transferId, string destPath)
        {
            _owner.Dispatcher.Invoke(() =>
            {
                try { System.Windows.Clipboard.SetFileDropList(new StringCollection { destPath }); }
                catch { }
                // No toast — the file just lands on the clipboard, ready to paste with Ctrl+V.
            });
        }

        private string? PromptForFolder(string fileName)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Localization.Instance.T("FileTransfer_ClipboardPasteFolderPrompt", fileName)
            };
            if (dlg.ShowDialog(_owner) != true) return null;
            return dlg.FolderName;
        }

        /// <summary>
        /// Unhooks the socket handler and the keyboard hook and detaches the transfer service; the
        /// owner window is left alone.
        /// </summary>
        public void Dispose()
        {
            _ws.MessageReceived -= OnMessageReceived;
            _hook.Dispose();
            _transfers.Detach();
        }
    }
}
