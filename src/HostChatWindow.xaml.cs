/*
 * Shows a chat with one peer. Messages on the shared WebSocketManager are filtered to this peer's
 * ChatMessage entries, capped in length and appended on the UI thread. Outgoing text from the
 * button or the Enter key is trimmed, capped, echoed locally and sent to the peer. The
 * subscription is removed on close.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using BranoMex.Models;

namespace BranoMex;

public partial class HostChatWindow : Window
{
    private readonly WebSocketManager _ws;
    private readonly string _peerId;
    private readonly string _peerLabel;
    /// <summary>
    /// This is the ListBox's ItemsSource, so every add appears at once and must happen on the UI
    /// thread.
    /// </summary>
    private readonly ObservableCollection<string> _messages = new();

    public HostChatWindow(WebSocketManager ws, string peerId, string peerLabel)
    {
        InitializeComponent();
        _ws = ws;
        _peerId = peerId;
        _peerLabel = peerLabel;

        var loc = Localization.Instance;
        Title = loc.T("Chat_Title") + " — " + peerLabel;
        HeaderText.Text = Title;
        SendButton.Content = loc.T("Chat_Send");
        ChatMessagesListBox.ItemsSource = _messages;

        _ws.MessageReceived += OnMessageReceived;
        // Unsubscribing keeps the manager's event from holding on to a closed window and updating
        // it.
        Closed += (_, _) => _ws.MessageReceived -= OnMessageReceived;
    }

    /// <summary>
    /// This limit is counted in characters and applies both ways; a 2500-character message keeps
    /// its first 2000.
    /// </summary>
    private const int MaxChatMessageLength = 2000;

    private void OnMessageReceived(object? sender, WsMessage msg)
    {
        // Other message types, other senders and messages with no text are all ignored.
        if (msg.Type != "ChatMessage" || msg.FromId != _peerId || msg.ChatText is null)
            return;
        var text = msg.ChatText;
        if (text.Length > MaxChatMessageLength)
            text = text[..MaxChatMessageLength];

        Dispatcher.Invoke(() => AppendMessage(_peerLabel, text));
    }

    /// <summary>
    /// This path applies the same cap but appends directly, so callers must already be on the UI
    /// thread.
    /// </summary>
    public void ShowIncoming(string text)
    {
        if (text.Length > MaxChatMessageLength)
            text = text[..MaxChatMessageLength];
        AppendMessage(_peerLabel, text);
    }

    private void AppendMessage(string senderLabel, string text)
    {
        _messages.Add($"{senderLabel}: {text}");
        if (_messages.Count > 0)
            ChatMessagesListBox.ScrollIntoView(_messages[^1]);
    }

    private async void SendMessage()
    {
        var text = ChatInputBox.Text.Trim();
        if (text.Length == 0)
            return;
        if (text.Length > MaxChatMessageLength)
            text = text[..MaxChatMessageLength];
        // The box is cleared and the text echoed before the send is awaited, so the echo appears
        // even if the send later fails.
        ChatInputBox.Text = string.Empty;

        AppendMessage(Localization.Instance.T("Chat_You"), text);
        await _ws.SendAsync(new WsMessage
        {
            Type = "ChatMessage",
            TargetId = _peerId,
            ChatText = text,
        });
    }

    private void SendButton_Click(object sender, RoutedEventArgs e) => SendMessage();

    private void ChatInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        SendMessage();
        // Marking Enter as handled stops the text box from processing the key any further.
        e.Handled = true;
    }
}
