using BranoMex.Models;
using BranoMex.Services;

namespace BranoMex.Tests;

/// <summary>
/// HostService on a host's WebSocketManager, with viewers on their own, all through the relay
/// stand-in. Capture has no screen here: its failures are noted and the session goes on.
/// Start reads AppSettings, whose path follows XDG_DATA_HOME, hence the Environment collection.
/// </summary>
[Collection("Environment")]
public class HostServiceTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    [Fact]
    public async Task OnlyTheExpectedViewersPingIsAnswered()
    {
        await using var host = await RelayPeer.ConnectAsync(relay.Url);
        await using var viewer = await RelayPeer.ConnectAsync(relay.Url);
        await using var other = await RelayPeer.ConnectAsync(relay.Url);
        var service = new HostService(host.Ws) { ExpectedViewerId = viewer.Id };

        // The relay keeps each sender's order: once other's note to itself is back, its ping is at
        // the host ahead of the viewer's, so a pong for it would come before the note sent after
        // the viewer's pong.
        async Task<string?> Note(string text)
        {
            await other.Ws.SendAsync(new WsMessage { Type = "ChatMessage", TargetId = other.Id, ChatText = text });
            var next = await other.NextAsync();
            return next.ChatText ?? next.Type;
        }
        await other.Ws.SendAsync(new WsMessage { Type = "SessionPing", TargetId = host.Id });
        Assert.Equal("1", await Note("1"));
        await viewer.Ws.SendAsync(new WsMessage { Type = "SessionPing", TargetId = host.Id });
        var pong = await viewer.NextAsync();
        Assert.Equal(("SessionPong", host.Id), (pong.Type, pong.FromId));
        Assert.Equal("2", await Note("2"));
    }

    [Fact]
    public async Task ViewerDisconnectEndsTheSession()
    {
        await using var host = await RelayPeer.ConnectAsync(relay.Url);
        await using var viewer = await RelayPeer.ConnectAsync(relay.Url);
        var service = new HostService(host.Ws) { ExpectedViewerId = viewer.Id };
        var ended = new TaskCompletionSource<bool>();
        service.SessionEnded += (_, _) => ended.TrySetResult(service.IsRunning);

        service.Start();
        Assert.True(service.IsRunning);
        await viewer.Ws.SendAsync(new WsMessage { Type = "Disconnect", TargetId = host.Id });
        Assert.False(await ended.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task TimeLimitWarnsThenDisconnectsTheViewer()
    {
        await using var host = await RelayPeer.ConnectAsync(relay.Url);
        await using var viewer = await RelayPeer.ConnectAsync(relay.Url);
        var service = new HostService(host.Ws) { ExpectedViewerId = viewer.Id, SessionTimeLimit = TimeSpan.FromSeconds(1) };
        var warned = new TaskCompletionSource();
        var ended = new TaskCompletionSource<bool>();
        service.SessionTimeWarning += (_, _) => warned.TrySetResult();
        service.SessionEnded += (_, _) => ended.TrySetResult(service.IsRunning);

        service.Start();
        await warned.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var warning = await viewer.NextAsync();
        Assert.Equal(("SessionTimeWarning", host.Id), (warning.Type, warning.FromId));
        Assert.False(await ended.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        var disconnect = await viewer.NextAsync();
        Assert.Equal(("Disconnect", host.Id), (disconnect.Type, disconnect.FromId));
    }
}
