/*
 * Turns an encrypted string back into plain text.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IDecrypt
    {
        string Decrypt(string data);
    }
}
