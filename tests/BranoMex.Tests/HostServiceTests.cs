using System.Threading.Channels;
using BranoMex.Models;
using BranoMex.Services;

namespace BranoMex.Tests;

/// <summary>
/// HostService on a host's WebSocketManager, with viewers on their own, all through the relay
/// stand-in. Capture has no screen here: its failures are noted and the session goes on.
/// </summary>
public class HostServiceTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private sealed class Peer : IAsyncDisposable
    {
        public readonly WebSocketManager Ws = new();
        public readonly Channel<WsMessage> Messages = Channel.CreateUnbounded<WsMessage>();
        public string Id = "";

        public static async Task<Peer> RegisterAsync(string url)
        {
            var peer = new Peer();
            peer.Ws.MessageReceived += (_, m) => peer.Messages.Writer.TryWrite(m);
            await peer.Ws.ConnectAsync(url);
            await peer.Ws.SendAsync(new WsMessage { Type = "RequestId", DeviceHash = Guid.NewGuid().ToString("N") });
            peer.Id = (await peer.NextAsync()).ClientId!;
            return peer;
        }

        public async Task<WsMessage> NextAsync()
        {
            using var timeout = new CancellationTokenSource(5000);
            return await Messages.Reader.ReadAsync(timeout.Token);
        }

        public async ValueTask DisposeAsync()
        {
            await Ws.CloseAsync();
            Ws.Dispose();
        }
    }

    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(5));

    [Fact]
    public async Task OnlyTheExpectedViewersPingIsAnswered()
    {
        await using var host = await Peer.RegisterAsync(relay.Url);
        await using var viewer = await Peer.RegisterAsync(relay.Url);
        await using var other = await Peer.RegisterAsync(relay.Url);
        var service = new HostService(host.Ws) { ExpectedViewerId = viewer.Id };

        await other.Ws.SendAsync(new WsMessage { Type = "SessionPing", TargetId = host.Id });
        await viewer.Ws.SendAsync(new WsMessage { Type = "SessionPing", TargetId = host.Id });
        var pong = await viewer.NextAsync();
        Assert.Equal(("SessionPong", host.Id), (pong.Type, pong.FromId));
        await Task.Delay(300);
        Assert.False(other.Messages.Reader.TryRead(out _));
    }

    [Fact]
    public async Task ViewerDisconnectEndsTheSession()
    {
        await using var host = await Peer.RegisterAsync(relay.Url);
        await using var viewer = await Peer.RegisterAsync(relay.Url);
        var service = new HostService(host.Ws) { ExpectedViewerId = viewer.Id };
        var ended = new TaskCompletionSource<bool>();
        service.SessionEnded += (_, _) => ended.TrySetResult(service.IsRunning);

        service.Start();
        Assert.True(service.IsRunning);
        await viewer.Ws.SendAsync(new WsMessage { Type = "Disconnect", TargetId = host.Id });
        Assert.False(await Within(ended.Task));
    }

    [Fact]
    public async Task TimeLimitWarnsThenDisconnectsTheViewer()
    {
        await using var host = await Peer.RegisterAsync(relay.Url);
        await using var viewer = await Peer.RegisterAsync(relay.Url);
        var service = new HostService(host.Ws) { ExpectedViewerId = viewer.Id, SessionTimeLimit = TimeSpan.FromSeconds(1) };
        var warned = new TaskCompletionSource();
        var ended = new TaskCompletionSource<bool>();
        service.SessionTimeWarning += (_, _) => warned.TrySetResult();
        service.SessionEnded += (_, _) => ended.TrySetResult(service.IsRunning);

        service.Start();
        await warned.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var warning = await viewer.NextAsync();
        Assert.Equal(("SessionTimeWarning", host.Id), (warning.Type, warning.FromId));
        Assert.False(await Within(ended.Task));
        var disconnect = await viewer.NextAsync();
        Assert.Equal(("Disconnect", host.Id), (disconnect.Type, disconnect.FromId));
    }
}
