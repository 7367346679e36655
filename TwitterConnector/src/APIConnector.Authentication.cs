/*
 * Holds the OAuth1 HTTP helper that every API call goes through, and the implementation whose
 * endpoints feed GetRequiredPermissions.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        private IOAuth1APIHelper _httpAPI;
        private IOAuth1Implementation _oauth1Implementation;
    }
}
