/*
 * Contract with a Wait that returns a boolean result and a matching Release.
 */
namespace APIConnectorInterfaces.SynchronisationAndThrottling
{
    public interface ISynchronisationPrimitive
    {
        bool Wait();

        void Release();
    }
}
