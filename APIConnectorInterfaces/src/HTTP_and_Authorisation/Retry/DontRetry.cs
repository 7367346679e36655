/*
 * Retry strategy that declines every retry; one shared instance and a factory returning it are
 * exposed, and the private constructor blocks other instances.
 */
using System;
using System.Security;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.Retry
{
    public class DontRetry : IRetryWebRequestStrategy
    {
        private DontRetry() { }

        public static readonly IRetryWebRequestStrategy DONT_RETRY = new DontRetry();

        public static readonly Func<IRetryWebRequestStrategy> DONT_RETRY_FUNC = () => DONT_RETRY;

        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest, Exception ex)
        {
            return false;
        }
    }



}
