/*
 * Extends an OAuth 2 implementation with exchanging a refresh token for a new OAuth2Token.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2
{
    public interface IOAuth2ImplementationRefreshToken : IOAuth2Implementation
    {
        OAuth2Token RefreshAccessToken(string refresh_token);
    }
}
