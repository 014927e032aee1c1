/*
 * Checks that EntitlementBounds clamps server-sent values: quality into 20–100, sample rates onto
 * Opus rates, session limits into zero to 365 days, and counts to no less than zero.
 */
using BranoMex.Services;

namespace BranoMex.Tests;

public class EntitlementBoundsTests
{
    [Fact]
    public void ServerEntitlementsAreClampedIntoSupportedValues()
    {
        Assert.Equal((20, 100), (EntitlementBounds.Quality(5), EntitlementBounds.Quality(250)));
        // Unset gives 16 kHz; otherwise the nearest Opus rate, the lower one on a tie.
        Assert.Equal(16000, EntitlementBounds.AudioSampleRate(0));
        // 10000 lies 2000 from both 8000 and 12000, so the tie goes to the lower rate.
        Assert.Equal(8000, EntitlementBounds.AudioSampleRate(10000));
        Assert.Equal(48000, EntitlementBounds.AudioSampleRate(96000));
        Assert.Equal(TimeSpan.Zero, EntitlementBounds.SessionLimit(-1));
        Assert.Equal(TimeSpan.FromDays(365), EntitlementBounds.SessionLimit(int.MaxValue));
        Assert.Equal(0, EntitlementBounds.Count(-3));
    }
}
