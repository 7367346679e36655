/*
 * Lets a connector report quota information for its API.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IProvideAPIQuotaInfo : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        APIQuotaInfo GetAPIQuotaInfo();
    }
}
