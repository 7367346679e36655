/*
 * Spaces out calls: set a minimum gap in milliseconds, then call Wait before each request.
 */
namespace APIConnectorInterfaces.SynchronisationAndThrottling.Throttling
{
    public interface ICallThrottler
    {
        void SetMinimumMilliSecondsBetweenRequests(int ms);
        void Wait();
    }
}
