/*
 * Contract for spacing out requests by a minimum interval in milliseconds.
 */
namespace APIConnectorInterfaces.Interfaces
{
    public interface ICallThrottler
    {
        void SetMinimumMilliSecondsBetweenRequests(int ms);

        int Wait();
    }
}
