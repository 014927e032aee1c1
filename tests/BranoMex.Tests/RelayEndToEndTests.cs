using System.Threading.Channels;
using BranoMex.Models;
using BranoMex.Services;

namespace BranoMex.Tests;

public class RelayEndToEndTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    [Fact]
    public async Task TwoProgramsFindEachOtherAndTalkThroughTheRelay()
    {
        await using var host = await RelayPeer.ConnectAsync(relay.Url);
        await using var viewer = await RelayPeer.ConnectAsync(relay.Url);
        // Relay ids are nine digits with no leading zero.
        Assert.Matches("^[1-9][0-9]{8}$", host.Id);
        Assert.Matches("^[1-9][0-9]{8}$", viewer.Id);
        Assert.NotEqual(host.Id, viewer.Id);

        await viewer.Ws.SendAsync(new WsMessage { Type = "ConnectRequest", TargetId = host.Id, SupportsPake = true });
        // The relay forwards the message with FromId set to the sender's id.
        var request = await host.NextAsync();
        Assert.Equal(("ConnectRequest", viewer.Id), (request.Type, request.FromId));

        // J-PAKE across the relay in MainWindow's order, then the session keys on both sides.
        string secret = SecureRandom.AlphanumericCode(8);
        var hostPake = PakeSession.CreateForHost(secret);
        var viewerPake = PakeSession.CreateForViewer(secret);
        async Task<string> Pass(RelayPeer from, RelayPeer to, string type, string payload)
        {
            await from.Ws.SendAsync(new WsMessage { Type = type, TargetId = to.Id, PakeKind = "temp", PakePayload = payload });
            var m = await to.NextAsync();
            Assert.Equal((type, from.Id), (m.Type, m.FromId));
            return m.PakePayload!;
        }
        viewerPake.ReceiveRound1(await Pass(host, viewer, "JPakeRound1", hostPake.CreateRound1()));
        hostPake.ReceiveRound1(await Pass(viewer, host, "JPakeRound1", viewerPake.CreateRound1()));
        viewerPake.ReceiveRound2(await Pass(host, viewer, "JPakeRound2", hostPake.CreateRound2()));
        hostPake.ReceiveRound2(await Pass(viewer, host, "JPakeRound2", viewerPake.CreateRound2()));
        string hostRound3 = await Pass(host, viewer, "JPakeRound3", hostPake.CreateRound3());
        // The viewer creates its round 3 before checking the host's, as RunToRound3 creates both
        // before either is received.
        string viewerRound3 = viewerPake.CreateRound3();
        viewerPake.ReceiveRound3(hostRound3);
        hostPake.ReceiveRound3(await Pass(viewer, host, "JPakeRound3", viewerRound3));

        await host.Ws.SendAsync(new WsMessage { Type = "ConnectAccept", TargetId = viewer.Id, E2E = true, PakeKind = "temp" });
        Assert.Equal("ConnectAccept", (await viewer.NextAsync()).Type);
        // true marks the host's half of the session keys, false the viewer's.
        host.Ws.SetSessionCrypto(viewer.Id, SessionKeys.Create(hostPake.DerivedKeyMaterial, true));
        viewer.Ws.SetSessionCrypto(host.Id, SessionKeys.Create(viewerPake.DerivedKeyMaterial, false));

        await viewer.Ws.SendAsync(new WsMessage { Type = "ChatMessage", TargetId = host.Id, ChatText = "hi" });
        var chat = await host.NextAsync();
        Assert.Equal(("ChatMessage", "hi", viewer.Id), (chat.Type, chat.ChatText, chat.FromId));
        // The session's binary frames go sealed.
        var frames = Channel.CreateUnbounded<byte[]>();
        viewer.Ws.BinaryReceived += (_, b) => frames.Writer.TryWrite(b.ToArray());
        await host.Ws.SendBinaryAsync(new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, await frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)));

        // A binary frame names no peer: beside a second session it is neither sent nor taken in.
        async Task BinaryThenPing(byte value)
        {
            await host.Ws.SendBinaryAsync(new byte[] { value });
            await host.Ws.SendAsync(new WsMessage { Type = "SessionPing", TargetId = viewer.Id });
            Assert.Equal("SessionPing", (await viewer.NextAsync()).Type);
        }
        // With a second session on the host, a binary send has no single peer, so byte 4 must not
        // go out. The ping shows the relay path still works.
        host.Ws.SetSessionCrypto("100000001", SessionKeys.Create(new byte[32], true));
        viewer.Ws.ClearSessionCrypto(host.Id);
        await BinaryThenPing(4);
        host.Ws.ClearSessionCrypto("100000001");
        viewer.Ws.SetSessionCrypto(host.Id, SessionKeys.Create(viewerPake.DerivedKeyMaterial, false));
        // Now the viewer holds two sessions, so byte 5 must not be taken in.
        viewer.Ws.SetSessionCrypto("100000001", SessionKeys.Create(new byte[32], false));
        await BinaryThenPing(5);
        viewer.Ws.ClearSessionCrypto("100000001");
        // Back to one session on each side, byte 6 arrives. Since it is the next frame read, 4 and
        // 5 were dropped.
        await BinaryThenPing(6);
        Assert.Equal(new byte[] { 6 }, await frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)));

        // A plain ChatMessage from the peer is dropped; the SessionPing after it, allowed plain, arrives.
        host.Ws.ClearSessionCrypto(viewer.Id);
        await host.Ws.SendAsync(new WsMessage { Type = "ChatMessage", TargetId = viewer.Id, ChatText = "plain" });
        await host.Ws.SendAsync(new WsMessage { Type = "SessionPing", TargetId = viewer.Id });
        Assert.Equal("SessionPing", (await viewer.NextAsync()).Type);

        // A closed socket ends the session: the peer hears Disconnect from it.
        await host.Ws.CloseAsync();
        var gone = await viewer.NextAsync();
        Assert.Equal(("Disconnect", host.Id), (gone.Type, gone.FromId));
    }
}
