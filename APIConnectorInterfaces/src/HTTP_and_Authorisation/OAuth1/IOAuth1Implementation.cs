/*
 * Service-specific half of an OAuth 1 flow. It gets a temporary token and secret and builds the
 * authorisation URI from them. It then exchanges the token, secret and verifier for upgraded
 * credentials, and CreateRequest builds HTTP requests from those credentials.
 */
using System.Collections.Generic;
using System.Net;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1
{
    public interface IOAuth1Implementation
    {
        OAuth1MetaData GetMetaData();

        List<string> GetRequiredHTTPEndpoints();

        TokenAndTokenSecret GetTokenAndTokenSecret();

        string GetAuthUri(TokenAndTokenSecret tokenAndTokenSecret);

        UpgradedTokenAndTokenSecret UpgradeTokenAndTokenSecret(string token, string token_secret, string verifier);

        HttpWebRequest CreateRequest(string httpMethod, string urlWithoutQueryParams, IDictionary<string, string> unencodedUrlParams, string jsonPayload, string token, string token_secret);
    }
}
