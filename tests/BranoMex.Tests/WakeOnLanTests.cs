using BranoMex.Services;

namespace BranoMex.Tests;

public class WakeOnLanTests
{
    // Only malformed MACs: a well-formed one would broadcast.
    [Fact]
    public async Task MalformedMacsAreRefusedWithoutSending()
    {
        // Each case breaks one rule: group count or width, a non-hex digit, mixed separators, or
        // spaces.
        string[] malformed =
        [
            "", "00:11:22:33:44", "00:11:22:33:44:55:66", "00-11-22-33-44-5G",
            "00:11-22:33:44:55", "0:11:22:33:44:55", "00112233445", "00 11 22 33 44 55",
        ];
        foreach (var mac in malformed)
        {
            Assert.False(await WakeOnLan.SendAsync(mac), mac);
        }
    }
}
