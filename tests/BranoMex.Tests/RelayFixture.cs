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
