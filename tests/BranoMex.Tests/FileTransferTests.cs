using System.Security.Cryptography;
using System.Threading.Channels;
using BranoMex.Models;
using BranoMex.Services;

namespace BranoMex.Tests;

public sealed class FileTransferTests(RelayFixture relay) : IClassFixture<RelayFixture>, IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Each test gets its own temporary folder, and DisposeAsync deletes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("branomex-ft-").FullName;
    private RelayPeer _a = null!, _b = null!;

    /// <summary>
    /// Two separate relay connections. Services built on _a address _b's id, and services built on
    /// _b address _a's.
    /// </summary>
    public async Task InitializeAsync()
    {
        _a = await RelayPeer.ConnectAsync(relay.Url);
        _b = await RelayPeer.ConnectAsync(relay.Url);
    }

    public async Task DisposeAsync()
    {
        await _a.DisposeAsync();
        await _b.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private string WriteFile(string name, int size)
    {
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "src")).FullName, name);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    [Fact]
    public async Task OfferedFileArrivesWholeWithProgressOnBothEnds()
    {
        string source = WriteFile("report.bin", 600_000);
        // window and toolbar share _a's socket. The sender's completed progress is expected on
        // toolbar, not only on the instance that sent.
        var window = new FileTransferService(_a.Ws, _b.Id);
        var toolbar = new FileTransferService(_a.Ws, _b.Id);
        var receiver = new FileTransferService(_b.Ws, _a.Id);
        var second = new FileTransferService(_b.Ws, _a.Id);
        // closed is detached before the send, so it must see no events from the shared socket.
        var closed = new FileTransferService(_b.Ws, _a.Id);
        string dest = Path.Combine(_dir, "in.bin"), secondDest = Path.Combine(_dir, "twice.bin");
        // Both instances answer the offer; only the first answer counts.
        receiver.FileOfferReceived += (id, _, _) => receiver.AcceptOfferAsync(id, dest);
        second.FileOfferReceived += (id, _, _) => second.AcceptOfferAsync(id, secondDest);
        var sent = new TaskCompletionSource<TransferProgress>();
        var received = new List<TransferProgress>();
        var done = new TaskCompletionSource<string>();
        bool closedSawEvents = false;
        toolbar.ProgressChanged += p => { if (p.IsComplete) sent.TrySetResult(p); };
        receiver.ProgressChanged += received.Add;
        receiver.ReceiveCompleted += (_, path) => done.TrySetResult(path);
        closed.ProgressChanged += _ => closedSawEvents = true;
        closed.Detach();

        await window.SendFileAsync(source);
        Assert.Equal(dest, await done.Task.WaitAsync(Wait));
        var last = await sent.Task.WaitAsync(Wait);

        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(dest));
        Assert.False(File.Exists(secondDest));
        Assert.False(closedSawEvents);
        Assert.Equal((600_000L, 600_000L, true, "report.bin"), (last.BytesDone, last.BytesTotal, last.IsSend, last.FileName));
        // Receiver progress must never go backwards.
        Assert.Equal(received.Select(p => p.BytesDone).Order(), received.Select(p => p.BytesDone));
        Assert.All(received, p => Assert.Equal((false, last.TransferId, "report.bin"), (p.IsSend, p.TransferId, p.FileName)));
        Assert.True(received[^1].IsComplete && received[^1].BytesDone == 600_000 && received[^1].MegabitsPerSecond > 0);
        // Only the finished file and the source folder remain, so no partial or temporary file is
        // left behind.
        Assert.Equal(new[] { "in.bin", "src" }, Directory.GetFileSystemEntries(_dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task RejectedOfferEndsOnTheSenderWithoutAFile()
    {
        string source = WriteFile("secret.bin", 1000);
        var sender = new FileTransferService(_a.Ws, _b.Id);
        var receiver = new FileTransferService(_b.Ws, _a.Id);
        receiver.FileOfferReceived += (id, _, _) => receiver.RejectOfferAsync(id);
        var failed = new TaskCompletionSource<string>();
        sender.TransferFailed += (_, reason) => failed.TrySetResult(reason);
        bool progress = false;
        sender.ProgressChanged += _ => progress = true;

        // The send call returns within the wait even though the offer is refused. The reason
        // arrives through TransferFailed.
        await sender.SendFileAsync(source).WaitAsync(Wait);

        Assert.Equal("rejected", await failed.Task.WaitAsync(Wait));
        Assert.False(progress);
        // Only the src folder exists: nothing was written for the rejected file.
        Assert.Single(Directory.GetFileSystemEntries(_dir));
    }

    [Fact]
    public async Task ReceiverRefusesBadOffersAndAlteredChunksAndLeavesNoFile()
    {
        var receiver = new FileTransferService(_b.Ws, _a.Id);
        // A service bound to another peer id on the same socket must ignore all of this traffic.
        var stranger = new FileTransferService(_b.Ws, "100000000");
        var failures = Channel.CreateUnbounded<string>();
        var offers = Channel.CreateUnbounded<string>();
        bool strangerSawEvents = false;
        receiver.TransferFailed += (_, reason) => failures.Writer.TryWrite(reason);
        receiver.FileOfferReceived += (id, name, _) =>
        {
            offers.Writer.TryWrite(name);
            receiver.AcceptOfferAsync(id, Path.Combine(_dir, name));
        };
        stranger.FileOfferReceived += (_, _, _) => strangerSawEvents = true;
        stranger.TransferFailed += (_, _) => strangerSawEvents = true;

        // The test sends in the sender's part of the protocol, from _a.
        async Task<string> Offer(string id, long size, int chunks, string name = "x.bin")
        {
            await _a.Ws.SendAsync(new WsMessage { Type = "FileOffer", TargetId = _b.Id, TransferId = id, FileName = name, FileSize = size, TotalChunks = chunks });
            var answer = await _a.NextAsync("FileAccept", "FileReject");
            // A reject carries a reason; an accept has none, so its type, FileAccept, is returned.
            return answer.Reason ?? answer.Type;
        }
        async Task<string> Failure()
        {
            using var timeout = new CancellationTokenSource(Wait);
            return await failures.Reader.ReadAsync(timeout.Token);
        }
        Task Send(string type, string id, string? data = null, string? sha = null) =>
            _a.Ws.SendAsync(new WsMessage { Type = type, TargetId = _b.Id, TransferId = id, ChunkIndex = 0, Data = data, Sha256 = sha });

        // A negative size and 3 chunks for 10 bytes count as implausible. 1L << 40 bytes, 1 TiB,
        // is over the size cap.
        Assert.Equal("implausible-offer", await Offer("t1", -1, 0));
        Assert.Equal("implausible-offer", await Offer("t2", 10, 3));
        Assert.Equal("size-exceeded", await Offer("t3", 1L << 40, 1));
        // Each refused offer also raises TransferFailed on the receiver, in the same order.
        Assert.Equal(new[] { "implausible-offer", "implausible-offer", "size-exceeded" }, new[] { await Failure(), await Failure(), await Failure() });

        // A peer's path is cut to a plain name, so the file stays in the chosen folder.
        Assert.Equal("FileAccept", await Offer("t4", 5, 1, @"..\..\evil.bin"));
        Assert.Equal("evil.bin", await offers.Reader.ReadAsync().AsTask().WaitAsync(Wait));
        // Data that is not valid Base64 fails the transfer, and the sender is told why by a
        // FileReject.
        await Send("FileChunk", "t4", "not base64!");
        Assert.Equal("corrupt-chunk", await Failure());
        Assert.Equal("corrupt-chunk", (await _a.NextAsync("FileReject")).Reason);

        byte[] original = { 1, 2, 3, 4, 5 };
        Assert.Equal("FileAccept", await Offer("t5", 5, 1));
        // The chunk has one changed byte and the same length. FileComplete carries the hash of the
        // original, and the failure expected is size-mismatch.
        await Send("FileChunk", "t5", Convert.ToBase64String(new byte[] { 1, 2, 9, 4, 5 }));
        await Send("FileComplete", "t5", sha: Convert.ToHexString(SHA256.HashData(original)));
        Assert.Equal("size-mismatch", await Failure());

        // No refused or altered file is left in the folder.
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
        Assert.False(strangerSawEvents);
    }

    [Fact]
    public async Task ClipboardFileAnnouncedThenPastedLandsInTheChosenFolder()
    {
        string source = WriteFile("copied.txt", 300_000);
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "paste")).FullName;
        var copier = new FileTransferService(_a.Ws, _b.Id);
        var paster = new FileTransferService(_b.Ws, _a.Id);
        var offer = new TaskCompletionSource<(string Id, string Name, long Size)>();
        var done = new TaskCompletionSource<string>();
        paster.ClipboardOfferReceived += (id, name, size) => offer.TrySetResult((id, name, size));
        paster.ReceiveCompleted += (_, path) => done.TrySetResult(path);

        // Announcing only offers the file. Nothing moves until the paster asks for it and names a
        // folder.
        await copier.AnnounceClipboardFileAsync(source);
        var (id, name, size) = await offer.Task.WaitAsync(Wait);
        Assert.Equal(("copied.txt", 300_000L), (name, size));
        await paster.RequestClipboardPasteAsync(id, folder);

        string landed = await done.Task.WaitAsync(Wait);
        Assert.Equal(Path.Combine(folder, "copied.txt"), landed);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(landed));

        // A second paste into that folder leaves the file that is there alone.
        File.WriteAllText(landed, "mine");
        var again = new TaskCompletionSource<string>();
        var failed = new TaskCompletionSource<string>();
        // A second handler is added. The first TaskCompletionSource is already set, so its
        // TrySetResult does nothing now.
        paster.ClipboardOfferReceived += (newId, _, _) => again.TrySetResult(newId);
        paster.TransferFailed += (_, reason) => failed.TrySetResult(reason);
        await copier.AnnounceClipboardFileAsync(source);
        await paster.RequestClipboardPasteAsync(await again.Task.WaitAsync(Wait), folder);
        // The existing file of the same name is not overwritten; the paste fails with
        // write-failed.
        Assert.Equal("write-failed", await failed.Task.WaitAsync(Wait));
        Assert.Equal("mine", File.ReadAllText(landed));
        Assert.Equal(new[] { landed }, Directory.GetFiles(folder));
    }
}
