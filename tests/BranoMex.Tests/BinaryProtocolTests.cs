using BranoMex.Services;

namespace BranoMex.Tests;

public class BinaryProtocolTests
{
    [Fact]
    public void HeaderReadsBackAndBadHeadersAreRefused()
    {
        var buffer = new byte[BinaryProtocol.HeaderSize + 4];
        // -7 checks that the last header value keeps its sign through the round trip.
        BinaryProtocol.WriteHeader(buffer, BinaryProtocol.Kind.H264Key, 1920, -7);
        Assert.True(BinaryProtocol.TryReadHeader(buffer, out var kind, out var a, out var b));
        Assert.Equal((BinaryProtocol.Kind.H264Key, 1920, -7), (kind, a, b));

        var wrongVersion = (byte[])buffer.Clone();
        // The test treats byte 1 as the version and byte 0 as the kind; either out of range fails
        // the read.
        wrongVersion[1] = BinaryProtocol.Version + 1;
        Assert.False(BinaryProtocol.TryReadHeader(wrongVersion, out _, out _, out _));
        var unknownKind = (byte[])buffer.Clone();
        unknownKind[0] = 200;
        Assert.False(BinaryProtocol.TryReadHeader(unknownKind, out _, out _, out _));
        Assert.False(BinaryProtocol.TryReadHeader(buffer.AsSpan(0, BinaryProtocol.HeaderSize - 1), out _, out _, out _));
    }
}
