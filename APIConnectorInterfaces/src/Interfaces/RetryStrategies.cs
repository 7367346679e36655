using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using APIConnectorInterfaces.HTTP_and_Authorisation;

namespace APIConnectorInterfaces.Interfaces
{
    /// <summary> (Waits - Retries) count specifies:
    ///          Retry (count + 1) times that each take wait milliseconds
    /// (0-0)    (0 attempts, 0wait) = 0 retries - same as not re-trying, see DontRetry retry strategy
    /// (1-0)    (1 attempt, 0 seconds) = 1 retry with 0 seconds wait initially
    /// (1-1)    (1 attempt, 1000 seconds) = 1 retry with 1000 milliseconds wait initially
    /// (2-1,1)  (2 attempts, 1000 milliseconds) = 2 retries with 1000 milliseconds wait each
    /// (5-1,2,4,8,16)    (5 attempts,...) = 5 retries each successive retry gets twice the wait. Total retry time = 31 seconds.
    /// . 
    /// (30+ attempts) will probably take more than an hour, and likely transcend what's allowed by your API call limit.
    /// </summary>
    public class WaitRetryStrategy: IRetryWebRequestStrategy
    {
        /// <summary>
        /// The counter is never reset, so an instance serves one request's retries only.
        /// </summary>
        private int retryNumber = 0;
        private readonly Func<WebExceptionDetails, bool> _decideWhetherToRetry;
        public int[] Retries {get; private set;}

        private readonly Random _random = new Random();
        private readonly int random_number_milliseconds_MAX = 1000;
 
        /// <summary>
        /// This constructor always retries on any web error and uses a custom jitter bound.
        /// </summary>
        public WaitRetryStrategy(int[] waits, int random_number_milliseconds_MAX)
        {
            if (waits == null) waits = new int[] { };
            Retries = waits;
            _decideWhetherToRetry = ex => true;
            this.random_number_milliseconds_MAX = random_number_milliseconds_MAX;
        }
     
        /// <summary>
        /// First Retry waits 1 seconds. Second waits 2 — all the way (32 — 16 seconds) until final Retry. Total 31 seconds, 5 retries. Whole thing will require 63 seconds. Also adds a random number of milliseconds between 0 and 1000 to every wait.
        /// </summary>
        /// <param name="decideWhetherToRetry"></param>
        [SuppressMessage("ReSharper", "UnusedMember.Global")]
        public static WaitRetryStrategy GetGoogleExponentialStrategy(Func<WebExceptionDetails,bool> decideWhetherToRetry
            )
        {
            // The decision function is passed but the jitter stays at the default of 1000 ms.
            return new WaitRetryStrategy(new int[] { 1 * 1000, 2 * 1000, 4 * 1000, 8 * 1000, 16 * 1000 }, decideWhetherToRetry);
        }

        /// <summary>
        /// Waits
        /// </summary>
        /// <param name="decideWhetherToRetry"></param>
        /// <param name="waits"> List of wait times in milliseconds before Retry i.E. the first item is the wait time before the first relry</param>
        public WaitRetryStrategy(int[] waits, Func<WebExceptionDetails, bool> decideWhetherToRetry)
        {
            if (waits == null) waits = new int[] {};
            Retries = waits;
            _decideWhetherToRetry = decideWhetherToRetry;
        }

        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest,Exception ex)
        {
            retryNumber++;
            // The counter is incremented before the check, so the number of retries equals
            // Retries.Length.
            if (retryNumber > Retries.Length) return false;

            WebExceptionDetails details = WebExceptionDetails.FindAndParseWebException(ex);
            // Errors that are not web errors are never retried.
            if (details == null) return false;
            if (!_decideWhetherToRetry(details)) return false;

            // Time already spent on the failed request is subtracted from the wait. Example: a
            // 4000 ms wait after a request that took 1500 ms sleeps 2500 ms plus jitter.
            int milliSecondsToSleep = Retries[retryNumber - 1] - (int) timeSinceStartOfRequest.TotalMilliseconds;
            // Random.Next excludes the upper bound, so the jitter is 0 to MAX-1 ms.
            milliSecondsToSleep += _random.Next(0, random_number_milliseconds_MAX);
                //RANDOM! NEED THIS for google requirements
            if (milliSecondsToSleep > 0)
                Thread.Sleep(milliSecondsToSleep);
            
            return true;
        }

    }

    /// <summary>
    /// A dead simple retrier
    /// </summary>
    public class SimpleRetryWebRequestStrategy : IRetryWebRequestStrategy
    {
        private readonly Func<Exception, bool> _strategy;

        public SimpleRetryWebRequestStrategy(Func<Exception,bool> strategy)
        {
            _strategy = strategy;
        }

        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest,Exception ex)
        {
            return _strategy(ex);
        }
    }

    /// <summary>
    /// The constructor is private so that callers share the DONT_RETRY instance.
    /// </summary>
    public class DontRetry : IRetryWebRequestStrategy
    {
        public static readonly IRetryWebRequestStrategy DONT_RETRY = new DontRetry();
        public static readonly Func<IRetryWebRequestStrategy> DONT_RETRY_FUNC = () => DONT_RETRY;

        private DontRetry()
        {
        }

        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest,Exception ex)
        {
            return false;
        }
    }
}
