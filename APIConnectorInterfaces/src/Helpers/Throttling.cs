using System;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Turns API rate limits into the minimum gap between calls, in milliseconds (rounded up).
    /// A limit of zero or less means no gap.
    /// </summary>
    public class Throttling
    {
        protected Throttling()
        {
        }

        public static int MsFromMaxCallsPerSecond(int maxCallsPerSecond)
        {
            return maxCallsPerSecond <= 0 ? 0 : (int)Math.Ceiling(1000.0 / maxCallsPerSecond);
        }

        public static int MsFromMaxCallsPerMinute(int maxCallsPerMinute)
        {
            return maxCallsPerMinute <= 0 ? 0 : (int)Math.Ceiling(60000.0 / maxCallsPerMinute);
        }
    }
}
