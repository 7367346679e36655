using APIConnectorInterfaces.Interfaces;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// A throttler that never waits.
    /// </summary>
    public sealed class NoThrottler : ICallThrottler
    {
        /// <summary>
        /// The constructor is private, so this shared instance is the only one.
        /// </summary>
        public static readonly NoThrottler DEFAULT = new NoThrottler();

        private NoThrottler()
        {
        }

        public void SetMinimumMilliSecondsBetweenRequests(int ms)
        {
        }

        /// <summary>
        /// Returns 0 at once; any minimum set above is ignored.
        /// </summary>
        public int Wait() => 0;
    }
}
