using System;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace FacebookInsightsConnector
{
    /// <summary>
    /// Page and post insights need the page's own access token. It is asked for with the user token
    /// (GET {page-id}?fields=access_token) and kept in the access-token cache under a hash of the user token and
    /// the page id, so each page's token is fetched once per user token. A page token obtained with a
    /// long-lived user token does not expire; it is asked for again after MaxAge all the same.
    /// </summary>
    public class FacebookPageAccessTokenCache
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

        private readonly string _rootUrl;
        private readonly IOAuth2APIHelper _oauth2APIHelper;
        private readonly IOAuth2AccessTokenCachingService _cache;
        private readonly ILogger _logger;

        public FacebookPageAccessTokenCache(string rootUrl, IOAuth2APIHelper oauth2APIHelper, IOAuth2AccessTokenCachingService cache, ILogger logger)
        {
            _rootUrl = rootUrl;
            _oauth2APIHelper = oauth2APIHelper;
            _cache = cache;
            _logger = logger;
        }

        public string GetPageAccessToken(string userAccessToken, string objectId, string tableName)
        {
            var key = "facebook-page-token-" + Util.Sha1HashNotSecure(userAccessToken + "|" + objectId);
            var cached = _cache.Get(key);
            if (cached != null && !string.IsNullOrEmpty(cached.AccessToken) && (!cached.Expires.HasValue || DateTime.Now < cached.Expires.Value))
                return cached.AccessToken;

            var json = _oauth2APIHelper.RequestWithAccessToken(eHTTPMethod.GET, _rootUrl + objectId + "?fields=access_token", userAccessToken,
                TrackingInfo.Table(tableName, ExtraInfo.Create("page access token"))).ReadString();
            var pageToken = Json.FromJson<PageToken>(json);
            if (string.IsNullOrEmpty(pageToken.access_token))
                throw new APIConnectorException("No page access token was returned for " + objectId + ". Please ensure the user manages this page and has granted the connector's permissions.", this);

            _logger.Trace(this, "Page access token fetched for " + objectId);
            _cache.Save(key, new CachedOAuth2AccessToken { AccessToken = pageToken.access_token, Expires = DateTime.Now + MaxAge, Notes = "Page " + objectId });
            return pageToken.access_token;
        }

        private class PageToken
        {
            public string access_token { get; set; }
        }
    }
}
