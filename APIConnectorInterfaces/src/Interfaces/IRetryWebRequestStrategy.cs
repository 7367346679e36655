/*
 * Decides from the elapsed time and the failure whether a request is retried.
 */
using System;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IRetryWebRequestStrategy
    {
        bool ShouldRetry(TimeSpan timeSinceStartOfRequest, Exception ex);
    }
}
