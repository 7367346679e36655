/*
 * Implements refresh-token OAuth2. A login URL is built from the client id, URL-encoded scope,
 * redirect and caller-supplied state. The returned code is exchanged for tokens by form POST, then
 * the user-details endpoint is queried to label the stored token. RefreshAccessToken later posts
 * the stored refresh token to the same token endpoint for a new access token and expiry. Each
 * outbound call is timed from just before the request and reported to the tracker given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using System.Text;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace OneDriveConnector
{
    /// <summary>
    /// This OneDrive OAuth2 implementation makes use of of Refresh Tokens.
    /// You MUST check the links provided in the GetOAuthUrls() call are valid as this is auto-extracted for use in networking permissions checks,
    /// and irrelevant URLs should be removed/replaced.
    /// </summary>
    public class OneDriveOAuth2 : IOAuth2ImplementationRefreshToken
    {
        //If you plan on using this connector code as a base for another connector
        //Be very clear in your documentation that URLs are NOT controlled by Garvovex as they can change.
        private static readonly string oAuthUrl = "https://login.live.com/oauth20_authorize.srf";
        private static readonly string oAuthTokenUrl = "https://login.live.com/oauth20_token.srf";
        private static readonly string oAuthUserDetailsUrl = "https://apis.live.net/v5.0/me";
        private static readonly string redirectUrl = CONSTS.GARVOVEX_REDIRECT_URL_v2;
        /// <summary>
        /// The scope is kept URL-encoded so it can be dropped straight into the login URL.
        /// GetMetaData decodes it, giving "offline_access onedrive.readonly".
        /// </summary>
        private static readonly string _scope = "offline_access%20onedrive.readonly";

        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly IAPIUsageTracker _tracker;

        public OneDriveOAuth2(string clientId, string clientSecret, IAPIUsageTracker tracker)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _tracker = tracker;
        }

        public OAuth2MetaData GetMetaData()
        {
            return new OAuth2MetaData
            {
                ClientID = _clientId,
                PreventEmbeddingTokenInRequestUrl = PreventEmbeddingTokenInRequestUrl,
                RedirectURL = redirectUrl,
                Scope = _scope.Replace("%20", " "),
                UsesRefreshToken = this is IOAuth2ImplementationRefreshToken
            };
        }

        public List<string> GetOAuthUrls()
        {
            // These endpoints are the ones checked for networking permissions, so this list must
            // match the URLs actually called below.
            return new List<string> { oAuthUrl, oAuthTokenUrl, oAuthUserDetailsUrl, redirectUrl };
        }

        /// <summary>
        /// This is an explicit interface implementation, callable only through
        /// IOAuth2Implementation. Values are concatenated as given; only the scope arrives
        /// pre-encoded.
        /// </summary>
        OAuth2LoginScreenInfo IOAuth2Implementation.GetOAuthInfo(bool usePopup, string state)
        {
            return new OAuth2LoginScreenInfo(usePopup,
                oAuthUrl
                + "?client_id=" + _clientId
                + "&scope=" + _scope
                + "&response_type=code" +
                "&redirect_uri=" + redirectUrl +
                "&state=" + state);
        }

        public bool SupportsStateVerification
        {
            get { return true; }
        }

        /// <summary>
        /// Tokens are not read from the redirect; the authorization code is exchanged in
        /// ConvertCodeToToken instead.
        /// </summary>
        public bool HasTokenInRedirect
        {
            get { return false; }
        }

        /// <summary>
        /// Exchanges the code with an authorization_code grant, sending the client credentials and
        /// the same redirect URL used at login. It then fetches user details with the new access
        /// token.
        /// </summary>
        public OAuth2Token ConvertCodeToToken(string code)
        {
            var sb = new StringBuilder();
            sb.Append("client_id=" + _clientId);
            sb.Append("&client_secret=" + _clientSecret);
            sb.Append("&redirect_uri=" + redirectUrl);
            sb.Append("&code=" + code);
            sb.Append("&grant_type=authorization_code");

            var before = DateTime.Now;
            string response = Web.HttpWebRequestPost(oAuthTokenUrl, sb.ToString(), "application/x-www-form-urlencoded");
            // Tracking is reached only when the POST returns; a thrown request is not recorded.
            _tracker.TrackAPICall(before, TrackingInfo.Operation(nameof(ConvertCodeToToken)));
            var tokensObj = response.FromJson<OneDriveOAuthToken>();
            // The user-details response is parsed with the same DTO, and only name and id are read
            // from it.
            var userInfo = GetUserInfo(tokensObj.access_token).FromJson<OneDriveOAuthToken>();
            // Only the refresh token, a user label and the user id are kept; the access token from
            // the exchange is not placed in the result.
            var token = new OAuth2Token
            {
                refresh_token = tokensObj.refresh_token,
                ExtraInfoForUI = "User: " + userInfo.name,
                user_id = userInfo.id
            };

            return token;
        }

        /// <summary>
        /// Passes the access token in the query string. Any failure is rethrown as an
        /// APIConnectorException carrying the original message.
        /// </summary>
        private string GetUserInfo(string access_token)
        {
            try
            {
                var before = DateTime.Now;
                string response = Web.HttpWebRequestGet(oAuthUserDetailsUrl + "?access_token="  + access_token);
                _tracker.TrackAPICall(before, TrackingInfo.Operation(nameof(GetUserInfo)));
                return response;
            }
            catch (Exception ex)
            {
                throw new APIConnectorException(ex.Message, this);
            }
        }

        public string[] GetSensitiveUrlParams()
        {
            //When spooling this data POST request, keep these fields hidden.
            return new[] { "access_token", "refresh_token", "client_secret" };
        }

        /// <summary>
        /// Uses a refresh_token grant and returns the new access token, the refresh token the
        /// endpoint sends back, and expires_in as the expiry in seconds.
        /// </summary>
        public OAuth2Token RefreshAccessToken(string refresh_token)
        {
            var postData = new StringBuilder();
            postData.Append("client_id=" + _clientId);
            postData.Append("&client_secret=" + _clientSecret);
            postData.Append("&redirect_uri=" + redirectUrl);
            postData.Append("&refresh_token=" + refresh_token);
            postData.Append("&grant_type=refresh_token");

            var before = DateTime.Now;
            string response = Web.HttpWebRequestPost(oAuthTokenUrl, postData.ToString(), "application/x-www-form-urlencoded");
            _tracker.TrackAPICall(before, TrackingInfo.Operation(nameof(RefreshAccessToken)));

            var tokensObj = response.FromJson<OneDriveOAuthToken>();
            var token = new OAuth2Token
            {
                access_token = tokensObj.access_token,
                refresh_token = tokensObj.refresh_token,
                expires_in_seconds = tokensObj.expires_in
            };
            return token;
        }

        public void OnOAuthFlowFinished()
        {
        }

        public void OnOAuthFlowStarting()
        {
        }

        public bool PreventEmbeddingTokenInRequestUrl
        {
            get { return false; }
        }

        /// <summary>
        /// A shared deserialization target for both token and user-details responses, with property
        /// names matching the JSON keys. Fields absent from a given response are simply left unset.
        /// </summary>
        private class OneDriveOAuthToken
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public string name { get; set; }
            public string id { get; set; }
            public int expires_in { get; set; }
        }
    }
}
