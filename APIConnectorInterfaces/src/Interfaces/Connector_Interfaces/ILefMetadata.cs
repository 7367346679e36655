/*
 * Exposes a single attribute name string; IAPIConnector inherits it.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface ILefMetadata
    {
        string LefAttributeName { get; }
    }
}
