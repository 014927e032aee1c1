using System.Threading.Channels;
using BranoMex.Models;

namespace BranoMex.Tests;

public class RelayEndToEndTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    /// <summary>A WebSocketManager as MainWindow uses it, with what it receives queued.</summary>
    private sealed class Peer : IAsyncDisposable
    {
        public readonly WebSocketManager Ws = new();
        private readonly Channel<WsMessage> _messages = Channel.CreateUnbounded<WsMessage>();
        private readonly Channel<byte[]> _binary = Channel.CreateUnbounded<byte[]>();
        public string Id = "";

        public static async Task<Peer> RegisterAsync(string url)
        {
            var peer = new Peer();
            peer.Ws.MessageReceived += (_, m) => peer._messages.Writer.TryWrite(m);
            peer.Ws.BinaryReceived += (_, b) => peer._binary.Writer.TryWrite(b.ToArray());
            await peer.Ws.ConnectAsync(url);
            await peer.Ws.SendAsync(new WsMessage { Type = "RequestId", DeviceHash = "0123abcd" });
            var assigned = await peer.NextAsync();
            Assert.Equal("IdAssigned", assigned.Type);
            peer.Id = assigned.ClientId!;
            return peer;
        }

        public async Task<WsMessage> NextAsync()
        {
            using var timeout = new CancellationTokenSource(5000);
            return await _messages.Reader.ReadAsync(timeout.Token);
        }

        public async Task<byte[]> NextBinaryAsync()
        {
            using var timeout = new CancellationTokenSource(5000);
            return await _binary.Reader.ReadAsync(timeout.Token);
        }

        public async ValueTask DisposeAsync()
        {
            await Ws.CloseAsync();
            Ws.Dispose();
        }
    }

    [Fact]
    public async Task TwoProgramsFindEachOtherAndTalkThroughTheRelay()
    {
        await using var host = await Peer.RegisterAsync(relay.Url);
        await using var viewer = await Peer.RegisterAsync(relay.Url);
        Assert.Matches("^[1-9][0-9]{8}$", host.Id);
        Assert.Matches("^[1-9][0-9]{8}$", viewer.Id);
        Assert.NotEqual(host.Id, viewer.Id);

        string unknownId = host.Id == "100000000" || viewer.Id == "100000000" ? "100000001" : "100000000";
        await viewer.Ws.SendAsync(new WsMessage { Type = "ConnectRequest", TargetId = unknownId });
        var error = await viewer.NextAsync();
        Assert.Equal(("ConnectError", "ClientNotFound"), (error.Type, error.Code));

        // The relay stamps the sender's ID over whatever the sender wrote.
        await viewer.Ws.SendAsync(new WsMessage { Type = "ConnectRequest", TargetId = host.Id, FromId = "999999999", SupportsPake = true });
        var request = await host.NextAsync();
        Assert.Equal(("ConnectRequest", viewer.Id), (request.Type, request.FromId));

        await host.Ws.SendAsync(new WsMessage { Type = "ConnectAccept", TargetId = viewer.Id });
        Assert.Equal("ConnectAccept", (await viewer.NextAsync()).Type);

        await host.Ws.SendBinaryAsync(new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, await viewer.NextBinaryAsync());

        // A closed socket ends the session: the peer hears Disconnect from it.
        await host.Ws.CloseAsync();
        var gone = await viewer.NextAsync();
        Assert.Equal(("Disconnect", host.Id), (gone.Type, gone.FromId));
    }
}
