/*
 * Lets a connector choose its default response format, or return null instead.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IWantToControlMyResponseFormats : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        eResponseFormat? GetDefaultResponseFormat();
    }
}
