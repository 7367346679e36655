namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    /// <summary>
    /// Encrypts and decrypts values such as secret parameters and tokens.
    /// </summary>
    public interface IEncryptor : IEncrypt, IDecrypt
    {
    }
}
