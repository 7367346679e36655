/*
 * Retry policy that allows at most one retry for each instance. Only on the first call, and only
 * when the exception parses as an error classed WaitShortTime, does it sleep one second on the
 * calling thread and return true. WaitLongTime errors are not retried here.
 */
using System;
using System.Threading;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.Facebook
{
    public class FacebookRetryStrategy : IRetryWebRequestStrategy
    {
        private int attempt = 0;

        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest, Exception ex)
        {
            // The counter goes up before any check, so a call with a null or unparsable exception
            // still uses up the single allowed retry. A reused instance never retries again.
            attempt++;
            if (attempt > 1)
            {
                return false;
            }

            if (ex == null)
            {
                return false;
            }

            var fbError = FacebookError.FromException(ex);
            if (fbError == null)
            {
                return false;
            }
            if (fbError.ShouldRetry == FacebookError.eRetry.WaitShortTime)
            {
                Thread.Sleep(1000);
                return true;
            }

            return false;
        }
    }
}
