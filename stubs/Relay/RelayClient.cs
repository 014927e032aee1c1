// Stand-in for the BranoMex relay server: one program's WebSocket connection to it.

using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BranoMex.Relay;

/// <summary>
/// One connected program: its socket, the ID it holds, its session peer and its account link.
/// The state fields are guarded by the server's lock.
/// </summary>
internal sealed class RelayClient
{
    private readonly WebSocket _socket;
    // A WebSocket allows one send at a time; messages from several senders are queued here.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly byte[] _buffer = new byte[64 * 1024];

    /// <summary>Wraps an accepted socket.</summary>
    public RelayClient(WebSocket socket) => _socket = socket;

    /// <summary>The nine-digit ID this connection registered, or null before RequestId/Register.</summary>
    public string? Id { get; set; }

    /// <summary>The other side of the session that a ConnectAccept opened, or null.</summary>
    public RelayClient? Peer { get; set; }

    /// <summary>The device token that links this connection to an account, or null.</summary>
    public string? DeviceToken { get; set; }

    /// <summary>The host:port that the program used to reach the relay (for the link address).</summary>
    public string Authority { get; init; } = "";

    /// <summary>
    /// Reads the next whole message; null once the program closed the socket (the close is
    /// answered).
    /// </summary>
    public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(CancellationToken token)
    {
        using var ms = new MemoryStream();
        ValueWebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(_buffer.AsMemory(), token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            ms.Write(_buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, ms.ToArray());
    }

    /// <summary>Sends a JSON text message.</summary>
    public Task SendAsync(JsonObject message) =>
        SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text);

    /// <summary>Sends one frame; a socket that has gone away is skipped (its own loop drops it).</summary>
    public async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        await _sendLock.WaitAsync();
        try
        {
            await _socket.SendAsync(data, type, true, CancellationToken.None);
        }
        catch (Exception)
        {
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
