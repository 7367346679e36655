/*
 * Turns a plain string into its encrypted form.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IEncrypt
    {
        string Encrypt(string data);
    }
}
