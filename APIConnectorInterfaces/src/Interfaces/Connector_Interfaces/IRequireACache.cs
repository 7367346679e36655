/*
 * Lets a connector say whether it needs a cache and describe how it uses one.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IRequireACache : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        bool NeedCache { get; }

        object GetCacheUsageDescription();
    }
}
