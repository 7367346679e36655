/*
 * Sends requests authorised by an OAuth 2 access token. SetAccessTokenMode chooses where the token
 * is placed, and UnderlyingHttpHelper exposes the IHttpHelper that actually carries the request.
 */
using System;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2
{
    /// <summary>
    /// Three placements, numbered 0 to 2. Every other name is an alias of InUrlAs_access_token (0),
    /// so they all compare equal to it, and Enum.ToString on value 0 may print any one of those
    /// names.
    /// </summary>
    public enum eOAuth2AccessTokenPlacement
    {
        InUrlAs_access_token,
        BearerHeader,
        tokenHeader,
        QueryString = InUrlAs_access_token,
        UrlParameter = InUrlAs_access_token,
        UrlParam = InUrlAs_access_token,
        URLAddParameter = InUrlAs_access_token,
        AsQueryStringParameter = InUrlAs_access_token,
        HTTP_Query_Param_access_token = InUrlAs_access_token,
        InQueryString = InUrlAs_access_token
    }

    public interface IOAuth2APIHelper
    {
        event EventHandler<HttpHelperBeforeRequestEventArgs> ConfigureRequest;
        IHttpHelperBasicResponse GetWithAccessToken(string url, string accessToken, TrackingInfo trackingInfo);
        IHttpHelperBasicResponse RequestWithAccessToken(eHTTPMethod method, string url, string accessToken, object enclosedEntity, Object state, TrackingInfo trackingInfo);
        IHttpHelperBasicResponse RequestWithAccessToken(eHTTPMethod method, string url, string accessToken, TrackingInfo trackingInfo);
        /// <summary>
        /// The URL parameter name defaults to access_token when the caller omits it.
        /// </summary>
        void SetAccessTokenMode(eOAuth2AccessTokenPlacement accessTokenMode, string parameterNameForUrl = "access_token");

        IHttpHelper UnderlyingHttpHelper { get; }
    }
}
