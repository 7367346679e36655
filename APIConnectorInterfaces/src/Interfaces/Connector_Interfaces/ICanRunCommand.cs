/*
 * Lets a connector run a command by id, given connection properties and command data, and return
 * an untyped result.
 */
using System.Collections.Specialized;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface ICanRunCommand : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        object RunCommand(string dalnebexCommandID, NameValueCollection connectionProperties, string dalnebexCommandData);
    }
}
