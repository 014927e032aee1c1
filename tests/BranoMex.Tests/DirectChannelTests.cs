using System.Net;
using System.Net.Sockets;
using BranoMex.Services;

namespace BranoMex.Tests;

public class DirectChannelTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Completes when the event fires, or fails after Wait. Continuations run asynchronously, so
    /// the thread raising the event never runs the test's code inline.
    /// </summary>
    private static Task Fired(Action<EventHandler> subscribe)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, _) => tcs.TrySetResult());
        return tcs.Task.WaitAsync(Wait);
    }

    /// <summary>
    /// The host listens and the viewer dials its loopback port with the same token. The pair is
    /// returned only after both Ready events have fired.
    /// </summary>
    private static async Task<(DirectChannel host, DirectChannel viewer)> ConnectedPairAsync()
    {
        var token = DirectChannel.NewToken();
        var host = new DirectChannel();
        var viewer = new DirectChannel();
        var hostReady = Fired(h => host.Ready += h);
        var viewerReady = Fired(h => viewer.Ready += h);
        var port = host.StartHostListener(token);
        await viewer.ConnectAsViewerAsync(new[] { $"127.0.0.1:{port}" }, token, Wait, CancellationToken.None);
        await Task.WhenAll(hostReady, viewerReady);
        return (host, viewer);
    }

    [Fact]
    public async Task HostAndViewerReachReadyAndFramesCrossBothWaysWholeAndInOrder()
    {
        var (host, viewer) = await ConnectedPairAsync();
        using var disposeHost = host;
        using var disposeViewer = viewer;
        var atViewer = new List<byte[]>();
        var atHost = new List<byte[]>();
        var allAtViewer = new TaskCompletionSource();
        viewer.BinaryReceived += (_, m) => { atViewer.Add(m.ToArray()); if (atViewer.Count == 4) allAtViewer.SetResult(); };
        var oneAtHost = new TaskCompletionSource();
        host.BinaryReceived += (_, m) => { atHost.Add(m.ToArray()); oneAtHost.SetResult(); };

        // Started together, the sends still arrive whole and in call order.
        var frames = new[] { 300_000, 1, 70_000, 0 }.Select((n, i) => Enumerable.Repeat((byte)(i + 1), n).ToArray()).ToArray();
        // Frame i is filled with byte i + 1, and the sizes include 0 and 1. A dropped, split or
        // reordered frame therefore changes the comparison below.
        await Task.WhenAll(frames.Select(f => host.SendBinaryAsync(f)));
        await viewer.SendBinaryAsync(new byte[] { 9, 8, 7 });
        await Task.WhenAll(allAtViewer.Task, oneAtHost.Task).WaitAsync(Wait);

        Assert.Equal(frames, atViewer);
        Assert.Equal(new byte[] { 9, 8, 7 }, Assert.Single(atHost));
    }

    [Fact]
    public async Task ViewersWithAWrongTokenOrNoAnswerNeverBecomeReadyAndTheHostKeepsListening()
    {
        var token = DirectChannel.NewToken();
        using var host = new DirectChannel();
        var hostReady = Fired(h => host.Ready += h);
        var port = host.StartHostListener(token);

        using var wrong = new DirectChannel();
        // A token the host did not issue lets the connect call finish, but the viewer never
        // becomes ready.
        await wrong.ConnectAsViewerAsync(new[] { $"127.0.0.1:{port}" }, DirectChannel.NewToken(), Wait, CancellationToken.None);
        Assert.False(wrong.IsReady);

        // A listener that takes the connection but never answers: the viewer gives up at the timeout.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var unanswered = new DirectChannel();
        var silentEndpoint = $"127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}";
        await unanswered.ConnectAsViewerAsync(new[] { silentEndpoint }, token, TimeSpan.FromMilliseconds(300), CancellationToken.None).WaitAsync(Wait);
        Assert.False(unanswered.IsReady);

        using var right = new DirectChannel();
        // The unparsable candidate is passed over and the next one is tried.
        await right.ConnectAsViewerAsync(new[] { "not an endpoint", $"127.0.0.1:{port}" }, token, Wait, CancellationToken.None);
        Assert.True(right.IsReady);
        await hostReady;

        // Once one viewer has become the channel, no other one does.
        using var late = new DirectChannel();
        // The short timeout keeps this refused attempt from holding the test for the full Wait.
        await late.ConnectAsViewerAsync(new[] { $"127.0.0.1:{port}" }, token, TimeSpan.FromMilliseconds(300), CancellationToken.None);
        Assert.False(late.IsReady);
    }

    [Fact]
    public async Task DisposingOneSideOrAnOversizedFrameClosesTheOtherSide()
    {
        var (host, viewer) = await ConnectedPairAsync();
        using var disposeHost = host;
        var hostClosed = Fired(h => host.Closed += h);
        var viewerClosed = 0;
        viewer.Closed += (_, _) => viewerClosed++;
        viewer.Dispose();
        // A second Dispose must not raise Closed again, so viewerClosed ends at exactly 1.
        viewer.Dispose();
        await hostClosed;
        Assert.False(host.IsReady);
        Assert.Equal(1, viewerClosed);

        // A length over the 16 MiB cap ends the channel without waiting for the bytes.
        var token = DirectChannel.NewToken();
        using var listener = new DirectChannel();
        var listenerClosed = Fired(h => listener.Closed += h);
        var port = listener.StartHostListener(token);
        using var raw = new TcpClient();
        await raw.ConnectAsync(IPAddress.Loopback, port);
        var stream = raw.GetStream();
        // The token goes first, and the listener answers with token-length bytes. The length
        // prefix is four bytes in the machine's byte order: 16 * 1024 * 1024 + 1 = 16,777,217, one
        // over the cap.
        await stream.WriteAsync(token);
        await stream.ReadExactlyAsync(new byte[token.Length]);
        await stream.WriteAsync(BitConverter.GetBytes(16 * 1024 * 1024 + 1));
        await listenerClosed;
    }

    [Fact]
    public async Task UdpChannelsLearnTheirLoopbackAddressConnectAndDeliverAFrameLargerThanADatagram()
    {
        var token = DirectChannel.NewToken();
        using var host = new UdpDirectChannel(token);
        using var viewer = new UdpDirectChannel(token);
        // Only the loopback candidate, the one the relay's address echo reported, is probed.
        var hostCandidates = (await host.GatherCandidatesAsync("127.0.0.1", relay.StunPort, CancellationToken.None)).Where(c => c.StartsWith("127.0.0.1:")).ToList();
        var viewerCandidates = (await viewer.GatherCandidatesAsync("127.0.0.1", relay.StunPort, CancellationToken.None)).Where(c => c.StartsWith("127.0.0.1:")).ToList();
        Assert.Single(hostCandidates);
        Assert.Single(viewerCandidates);

        using var hostKeys = DirectCrypto.NewKeyPair();
        using var viewerKeys = DirectCrypto.NewKeyPair();
        // Each side combines its own private key with the other's public key. The last argument
        // gives the role, 1 for the host and 0 for the viewer.
        host.SetCrypto(DirectCrypto.Derive(hostKeys, DirectCrypto.ExportPublicKey(viewerKeys), 1));
        viewer.SetCrypto(DirectCrypto.Derive(viewerKeys, DirectCrypto.ExportPublicKey(hostKeys), 0));
        var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.BinaryReceived += (_, m) => received.TrySetResult(m.ToArray());
        // Both sides probe each other's candidates at the same time, and both must report true.
        var connected = await Task.WhenAll(
            host.ConnectAsync(viewerCandidates, Wait, CancellationToken.None),
            viewer.ConnectAsync(hostCandidates, Wait, CancellationToken.None));
        Assert.Equal(new[] { true, true }, connected);

        // 5000 bytes cannot travel in one datagram here, so the viewer must rebuild the frame from
        // parts.
        var frame = new byte[5000];
        Random.Shared.NextBytes(frame);
        await host.SendBinaryAsync(frame);
        Assert.Equal(frame, await received.Task.WaitAsync(Wait));
    }
}
