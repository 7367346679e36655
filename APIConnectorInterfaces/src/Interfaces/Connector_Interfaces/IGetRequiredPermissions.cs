/*
 * Lets a connector report its required permissions as a list of API endpoints.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IGetRequiredPermissions : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        IRequiredPermissions GetRequiredPermissions();
    }
}
