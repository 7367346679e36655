/*
 * Supplies a nonce string; OAuth 1.0 needs a fresh one for each signed request.
 */
namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1
{
    public interface INonceProvider
    {
        string Nonce { get; }
    }
}
