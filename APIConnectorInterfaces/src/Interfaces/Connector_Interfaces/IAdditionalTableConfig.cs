/*
 * Optional connector capability that returns extra query-string name/value pairs for a named
 * table.
 */
using System.Collections.Specialized;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IAdditionalTableConfig : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        NameValueCollection GetQueryStringParameters(string table);
    }
}
