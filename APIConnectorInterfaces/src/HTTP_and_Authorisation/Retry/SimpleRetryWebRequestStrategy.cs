/*
 * Retry strategy that delegates the decision to a supplied predicate over the exception alone;
 * elapsed time is ignored.
 */
using System;
using System.Security;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.Retry
{
    public class SimpleRetryWebRequestStrategy : IRetryWebRequestStrategy
    {
        private readonly Func<Exception, bool> _strategy;

        public SimpleRetryWebRequestStrategy(Func<Exception, bool> strategy)
        {
            _strategy = strategy;
        }

        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest, Exception ex)
        {
            return _strategy(ex);
        }
    }
}
