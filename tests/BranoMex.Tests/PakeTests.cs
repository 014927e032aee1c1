using System.Security.Cryptography;
using BranoMex.Services;

namespace BranoMex.Tests;

public class PakeTests
{
    /// <summary>Host and viewer in MainWindow's order up to both round-3 payloads.</summary>
    private static (PakeSession host, PakeSession viewer, string hostRound3, string viewerRound3) RunToRound3(string hostSecret, string viewerSecret)
    {
        var host = PakeSession.CreateForHost(hostSecret);
        var viewer = PakeSession.CreateForViewer(viewerSecret);
        // Round 2 can be created only after the peer's round 1 has been received; otherwise
        // CreateRound2 throws.
        viewer.ReceiveRound1(host.CreateRound1());
        host.ReceiveRound1(viewer.CreateRound1());
        viewer.ReceiveRound2(host.CreateRound2());
        host.ReceiveRound2(viewer.CreateRound2());
        return (host, viewer, host.CreateRound3(), viewer.CreateRound3());
    }

    [Fact]
    public void WrongPasswordFailsRoundThreeOnBothSides()
    {
        // The passwords differ only in the last character. The mismatch shows only at round 3,
        // which throws on both sides.
        var (host, viewer, hostRound3, viewerRound3) = RunToRound3("K7Q2XZ", "K7Q2XY");
        Assert.Throws<CryptographicException>(() => viewer.ReceiveRound3(hostRound3));
        Assert.Throws<CryptographicException>(() => host.ReceiveRound3(viewerRound3));
        // After a failed round 3 no key material can be read.
        Assert.Throws<InvalidOperationException>(() => host.DerivedKeyMaterial);
    }

    [Fact]
    public void BrokenProofMalformedPayloadAndOutOfOrderCallAreRefused()
    {
        var parts = PakeSession.CreateForHost("A").CreateRound1().Split('.');
        (parts[2], parts[5]) = (parts[5], parts[2]); // each proof gets the other's response
        Assert.Throws<CryptographicException>(() => PakeSession.CreateForViewer("A").ReceiveRound1(string.Join('.', parts)));
        // Two fields are too few for a round-1 payload, giving a FormatException rather than a
        // CryptographicException.
        Assert.Throws<FormatException>(() => PakeSession.CreateForViewer("A").ReceiveRound1("AQ==.AQ=="));
        Assert.Throws<InvalidOperationException>(() => PakeSession.CreateForViewer("A").CreateRound2());
    }
}
