/*
 * Allows at most one retry, after a 500 ms pause, and only when the exception wraps a WebException
 * with status SecureChannelFailure.
 */
using System;
using System.Net;
using System.Security;
using System.Threading;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.Retry
{
    public class SSLFailureRetryStrategy : IRetryWebRequestStrategy
    {
        private int _retryAttempt = 0;

        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest, Exception ex)
        {
            // The counter is per instance and never reset, so a second call returns false even for
            // an SSL failure.
            _retryAttempt++;

            if (_retryAttempt>1)
            {
                return false; // only one retry.
            }

            var details = WebExceptionDetails.FindAndParseWebException(ex);

            // Max 1 retry, after 500ms if the exception was an SSL exception.
            if (details!=null && details.WebException.Status == WebExceptionStatus.SecureChannelFailure)
            {
                Thread.Sleep(500);
                return true;
            }
            else
            {
                return false;
            }
        }
    }



}
