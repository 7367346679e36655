using System;
using System.Threading;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Used to stop a specific <see cref="APIConnectorInterfaces.Interfaces.ICallThrottler"/> from being used twice as far as the API is concerned i.E. to effect throttling.
    /// 
    /// It's a singleton in design and the choice for reusing the same throttler is made in the Decider
    /// </summary>
    public sealed class CallThrottler : ICallThrottler 
    {
        /// <summary>
        /// Holds the time of the last request under KEY. If several throttlers share one store and
        /// key, they space their calls against each other.
        /// </summary>
        private readonly ISerialisationService _storer;

        private int _minMsBetweenRequests;
        public static CallThrottler CreateFromMaxCallsPerMinute(int maxCallsPerMinute)
        {
            return new CallThrottler(FromMaxCallsPerMinute(maxCallsPerMinute));
        }

        /// <summary>
        /// Example: 120 calls per minute gives 60000 / 120 = 500 ms. A value of zero throws
        /// DivideByZeroException, and a negative value gives a negative gap, which turns throttling
        /// off.
        /// </summary>
        private static int FromMaxCallsPerMinute(int maxCallsPerMinute)
        {
            return (int) (60000m/maxCallsPerMinute);
        }

        private readonly String KEY = @"LastRequest";

        private readonly object _lock = new object();
        public CallThrottler(int minimumMilliSecondsBetweenRequests, ISerialisationService store, String key = @"LastRequest")
        {
            this.SetMinimumMilliSecondsBetweenRequests(minimumMilliSecondsBetweenRequests);
            this._storer = store;
            this.KEY = key;
        }

        /// <summary>
        /// Uses a private in-memory store, so the spacing applies only to this instance.
        /// </summary>
        public CallThrottler(int minimumMilliSecondsBetweenRequests)
            : this(minimumMilliSecondsBetweenRequests, new InMemorySerialisationService(@""), @"LastRequest")
        {
        }

        public void SetMaxCallsPerMinute(int maxCallsPerMinute)
        {
            this.SetMinimumMilliSecondsBetweenRequests(FromMaxCallsPerMinute(maxCallsPerMinute));
        }

        public void SetMinimumMilliSecondsBetweenRequests(int ms)
        {
            lock (this._lock)
            {
                this._minMsBetweenRequests = ms;
            }
        }

        /// <summary>
        /// Should be called anywhere between the creation of the threat using the token and before a call to a specific API.
        /// </summary>
        public int Wait()
        {
            // Holding the lock while sleeping makes callers queue, so each one is spaced from the
            // previous one.
            lock (this._lock)
            {
                DateTime now = DateTime.Now;
                try
                {
                    // A gap of zero or less turns off waiting, but the timestamp is still saved in
                    // finally.
                    if (this._minMsBetweenRequests > 0)
                    {
                        // The first call finds no stored time and uses MinValue, so it never
                        // waits. Local time is stored even though the variable name says UTC.
                        DateTime? _lastCalledAtUTC = this._storer.GetObject<DateTime>(this.KEY).SetIfNotFound(DateTime.MinValue).Value;
                        // Obtain TimeSpan by making a subtraction between DateTime instances
                        TimeSpan span = now - _lastCalledAtUTC.Value;
                        if (span < TimeSpan.Zero)
                        {
                            span = TimeSpan.Zero;
                        }

                        // Example: with a 500 ms gap and 200 ms since the last call, it sleeps 300
                        // ms.
                        int milliSecondsToSleep = (int) Math.Max(0, this._minMsBetweenRequests - span.TotalMilliseconds);
                        if (milliSecondsToSleep > 0)
                        {
                            Thread.Sleep(milliSecondsToSleep);
                            return milliSecondsToSleep;
                        }
                    }

                    return 0;
                }
                finally
                {
                    // The time is saved after any sleep, so the next gap is measured from when
                    // this caller was let through.
                    this._storer.SaveObject<DateTime>(this.KEY, () => DateTime.Now);
                }
            }
        }
         }
}
