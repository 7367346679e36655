/*
 * Decides whether to retry a request, given the time since it started and the exception, which may
 * be null.
 */
using System;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.Retry
{
    public interface IRetryWebRequestStrategy
    {
        bool ShouldRetry(TimeSpan timeSinceStartOfRequest, Exception ex);
    }
}
