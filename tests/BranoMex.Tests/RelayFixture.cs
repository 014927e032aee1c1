using System.Threading.Channels;
using BranoMex.Models;
using BranoMex.Relay;

namespace BranoMex.Tests;

/// <summary>
/// The relay stand-in (stubs/Relay) on free loopback ports, one per test class that takes
/// <c>IClassFixture&lt;RelayFixture&gt;</c>.
/// </summary>
public sealed class RelayFixture : IAsyncLifetime
{
    private RelayServer? _relay;

    /// <summary>The WebSocket address for WebSocketManager.ConnectAsync, ws://127.0.0.1:port.</summary>
    public string Url => _relay!.Url;

    /// <summary>The UDP port on 127.0.0.1 that answers with the sender's "ip:port".</summary>
    public int StunPort => _relay!.StunPort;

    public async Task InitializeAsync() => _relay = await RelayServer.StartAsync("127.0.0.1", 0, 0);

    public async Task DisposeAsync() => await _relay!.DisposeAsync();
}

/// <summary>A WebSocketManager as MainWindow uses it, registered at the relay, with the messages it receives queued.</summary>
public sealed class RelayPeer : IAsyncDisposable
{
    private readonly Channel<WsMessage> _messages = Channel.CreateUnbounded<WsMessage>();
    public readonly WebSocketManager Ws = new();
    public string Id = "";

    public static async Task<RelayPeer> ConnectAsync(string url)
    {
        var peer = new RelayPeer();
        peer.Ws.MessageReceived += (_, m) => peer._messages.Writer.TryWrite(m);
        await peer.Ws.ConnectAsync(url);
        await peer.Ws.SendAsync(new WsMessage { Type = "RequestId", DeviceHash = Guid.NewGuid().ToString("N") });
        peer.Id = (await peer.NextAsync("IdAssigned")).ClientId!;
        return peer;
    }

    /// <summary>
    /// The next message of one of these types, others skipped; with no types, the next message
    /// other than the relay's periodic ServerStats.
    /// </summary>
    public async Task<WsMessage> NextAsync(params string[] types)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var message = await _messages.Reader.ReadAsync(timeout.Token);
            if (types.Length == 0 ? message.Type != "ServerStats" : types.Contains(message.Type)) return message;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Ws.CloseAsync();
        Ws.Dispose();
    }
}
