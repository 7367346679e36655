/*
 * Retry strategy that waits until a scheduled delay, measured from the start of the request, has
 * passed, plus random jitter. The waits array has one entry per allowed retry, so its length is
 * the retry limit; exceptions without web details are never retried, and a caller-supplied
 * predicate can veto the rest. The call count is kept per instance and never reset, so each
 * instance serves one request.
 */
using System;
using System.Security;
using System.Threading;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.Retry
{
    public class WaitRetryStrategy : IRetryWebRequestStrategy
    {
        private readonly int[] _retries;

        private int _retryNumber;
        private readonly Func<WebExceptionDetails, bool> _decideWhetherToRetry;
        /// <summary>
        /// Exclusive upper bound of the jitter; the predicate constructor leaves it at 1000.
        /// </summary>
        private readonly int _randomNumberMillisecondsMax = 1000;

        private static readonly Random Random = new Random();

        public WaitRetryStrategy(int[] waits, int randomNumberMillisecondsMax)
        {
            if (waits == null)
            {
                waits = new int[0];
            }

            _retries = waits;

            _decideWhetherToRetry = (ex) => true;

            this._randomNumberMillisecondsMax = randomNumberMillisecondsMax;
        }

        public WaitRetryStrategy(int[] waits,Func<WebExceptionDetails, bool> decideWhetherToRetry)
        {
            if (waits == null)
            {
                waits = new int[0];
            }
            _retries = waits;    
            this._decideWhetherToRetry = decideWhetherToRetry;
        }


        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest, Exception ex)
        {
            ++_retryNumber;

            if (_retryNumber <= _retries.Length)
            {
                var details = WebExceptionDetails.FindAndParseWebException(ex);

                if (details == null)
                {
                    return false;
                }
                else
                {
                    if (_decideWhetherToRetry(details))
                    {
                        // Example: third retry of the Google schedule with 2500 ms elapsed waits
                        // 4000 - 2500 = 1500 ms plus 0 to 999 ms of jitter; if elapsed time
                        // already exceeds schedule plus jitter, no sleep happens but the retry
                        // still goes ahead.
                        int waitFor = _retries[_retryNumber - 1] - (int) timeSinceStartOfRequest.TotalMilliseconds;
                        waitFor += Random.Next(0, _randomNumberMillisecondsMax);
                        if (waitFor > 0)
                        {
                            Thread.Sleep(waitFor);
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        public static WaitRetryStrategy GetGoogleExponentialStrategy(Func<WebExceptionDetails, bool> decideWhetherToRetry)
        {
            var strategy = new WaitRetryStrategy(new int[]
            {
                1 * 1000,
                2 * 1000,
                4 * 1000,
                8 * 1000,
                16 * 1000
            }, decideWhetherToRetry);

            return strategy;
        }




    }



}
