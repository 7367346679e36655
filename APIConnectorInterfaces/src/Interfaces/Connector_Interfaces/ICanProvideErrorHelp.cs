/*
 * Lets a connector turn a request's exception and its parsed web error details into
 * AdditionalInfo.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface ICanProvideErrorHelp : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        AdditionalInfo ParseError(RequestPackage rp, System.Exception originalException, WebExceptionDetails error);
    }
}
