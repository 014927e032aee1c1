using System;

namespace BranoMex.Services
{
    /// <summary>
    /// Pure clamps for entitlement values received from the server. Applying a
    /// clamp to its own result gives the same value again.
    /// </summary>
    public static class EntitlementBounds
    {
        public static int Quality(int value) => Math.Clamp(value, 20, 100);

        // Nearest supported Opus rate; on a tie the lower rate wins.
        private static readonly int[] OpusRates = { 8000, 12000, 16000, 24000, 48000 };
        public static int AudioSampleRate(int value)
        {
            // A non-positive value means unset, and 16000 is used.
            if (value <= 0) return 16000;
            int best = OpusRates[0];
            foreach (var r in OpusRates)
                if (Math.Abs(r - value) < Math.Abs(best - value)) best = r;
            return best;
        }

        /// <summary>
        /// Zero or less means "no cap" and yields TimeSpan.Zero; otherwise the
        /// limit is capped at one year.
        /// </summary>
        public static TimeSpan SessionLimit(int minutes)
        {
            if (minutes <= 0) return TimeSpan.Zero;
            // 525600 minutes is 365 days.
            return TimeSpan.FromMinutes(Math.Min(minutes, 525600));
        }

        public static int Count(int value) => Math.Clamp(value, 0, 100000);
    }
}
