/*
 * Adds requests keyed by a refresh token to the access-token helper. GetCurrentToken returns a
 * CachedOAuth2AccessToken for a refresh token, and forceRefresh is false unless the caller passes
 * true. The request methods take the refresh token in place of an access token. There are GET,
 * HEAD and DELETE shortcuts, plus overloads that add an entity, state or HttpCallConfig.
 */
using System;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2
{
    public interface IOAuth2WithRefreshTokenAPIHelper : IOAuth2APIHelper
    {
        CachedOAuth2AccessToken GetCurrentToken(string refresh_token, bool forceRefresh = false);
        IHttpHelperBasicResponse GetWithRefreshToken(string url, string refresh_token, TrackingInfo trackingInfo);
        IHttpHelperBasicResponse HeadWithRefreshToken(string url, string refresh_token, TrackingInfo trackingInfo);
        IHttpHelperBasicResponse DeleteWithRefreshToken(string url, string refresh_token, TrackingInfo trackingInfo);
        IHttpHelperBasicResponse MakeRequestWithRefreshToken(eHTTPMethod method, string url, 
            string refresh_token, object enclosedEntity, Object state, TrackingInfo trackingInfo);

        IHttpHelperBasicResponse MakeRequestWithRefreshToken(eHTTPMethod method, string url, string refresh_token,
            object enclosedEntity,
            object state,
            HttpCallConfig callConfig,  TrackingInfo trackingInfo);
        IHttpHelperBasicResponse MakeRequestWithRefreshToken(eHTTPMethod method, string url, string refresh_token, TrackingInfo trackingInfo);
    }
}
