/*
 * Runs the OAuth2 authorization-code flow against Box, using refresh tokens. The host builds the
 * login URL with GetOAuthInfo and passes the returned code to ConvertCodeToToken. That method
 * posts the code to the token endpoint, then uses the new access token to fetch the user's
 * details. Later, RefreshAccessToken trades a stored refresh token for a new access token. Each
 * outbound request is timed and reported to the injected usage tracker. Token responses and user
 * responses are both parsed into the private BoxOAuthToken class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace BoxConnector
{
    public class BoxOAuth2 : IOAuth2ImplementationRefreshToken, IAlwaysCreatesNewRefreshToken
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        /// <summary>
        /// Receives one TrackAPICall for each request that returns, with a start time taken just
        /// before that request.
        /// </summary>
        private readonly IAPIUsageTracker _tracker;

        public BoxOAuth2(string clientId, string clientSecret, IAPIUsageTracker tracker)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _tracker = tracker;
        }

        private static readonly string _oAuthUrl = "https://app.box.com/api/oauth2/authorize";

        private static readonly string _oAuthTokenUrl = "https://api.box.com/oauth2/token";

        private static readonly string _oAuthUserDetailsUrl = "https://api.box.com/2.0/users/me";

        /// <summary>
        /// Sent in the login URL and again in both token requests, so all three use the same value.
        /// </summary>
        private static readonly string _redirectUrl = CONSTS.GARVOVEX_REDIRECT_URL_v2;

        public OAuth2MetaData GetMetaData() => new OAuth2MetaData
        {
            ClientID = _clientId,
            PreventEmbeddingTokenInRequestUrl = this.PreventEmbeddingTokenInRequestUrl,
            RedirectURL = _redirectUrl,
            Scope = "",
            UsesRefreshToken =  this is IOAuth2ImplementationRefreshToken ? true : false,
        };

        /// <summary>
        /// Lists every endpoint this connector contacts, including the redirect target.
        /// </summary>
        public List<string> GetOAuthUrls() => new List<string> {_oAuthUrl, _oAuthTokenUrl, _oAuthUserDetailsUrl, _redirectUrl };


        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through an
        /// IOAuth2Implementation reference. The state value travels with the login request, which
        /// fits SupportsStateVerification being true.
        /// </summary>
        OAuth2LoginScreenInfo IOAuth2Implementation.GetOAuthInfo(bool usePopup, string state) => new OAuth2LoginScreenInfo(usePopup, _oAuthUrl + "?client_id=" + _clientId + "&response_type=code&redirect_uri=" + _redirectUrl + "&state=" + state);

        public bool SupportsStateVerification => true;

        /// <summary>
        /// False because the redirect carries an authorization code, which ConvertCodeToToken
        /// exchanges for tokens.
        /// </summary>
        public bool HasTokenInRedirect => false;

        /// <summary>
        /// The returned OAuth2Token carries only the refresh token, the user id and a login label.
        /// The access token is used for the user lookup and then dropped, so no access_token or
        /// expiry is returned.
        /// </summary>
        public OAuth2Token ConvertCodeToToken(string code)
        {
            StringBuilder strbBody = new StringBuilder();
            strbBody.Append("client_id=" + _clientId);
            strbBody.Append("&client_secret=" + _clientSecret);
            strbBody.Append("&redirect_uri=" + _redirectUrl);
            strbBody.Append("&code=" + code);
            strbBody.Append("&grant_type=authorization_code");

            // Captured before the request so the tracker can measure how long it took.
            var start = DateTime.Now;

            var res = Web.HttpWebRequestPost(_oAuthTokenUrl, strbBody.ToString(), "application/x-www-form-urlencoded", "application/json");

            // Only reached when the POST returns; a request that throws is not tracked.
            _tracker.TrackAPICall(start, TrackingInfo.Operation("ConvertCodeToToken", null));

            var tokenInfo = Json.FromJson<BoxOAuthToken>(res);

            // The user-details response is parsed into the same BoxOAuthToken class; its id and
            // login fields are read here.
            var userInfo = Json.FromJson<BoxOAuthToken>(GetUserInfo(tokenInfo.access_token));

            return new OAuth2Token 
            { 
                refresh_token = tokenInfo.refresh_token,
                user_id = userInfo.id,
                ExtraInfoForUI = "User: " + userInfo.login,
            };
        }

        /// <summary>
        /// Reads the details of the user the access token belongs to.
        /// </summary>
        /// <param name="access_token"></param>
        /// <returns></returns>
        private string GetUserInfo(string access_token)
        {
            // Any failure, including the request itself, is rethrown as an APIConnectorException
            // that keeps only the original message and names this connector as the source.
            try
            {
                var start = DateTime.Now;

                var url = _oAuthUserDetailsUrl + "?access_token=" + access_token;

                var res = Web.HttpWebRequestGet(url);

                _tracker.TrackAPICall(start, TrackingInfo.Operation("GetUserInfo", null));

                return res;
            }
            catch (Exception ex)
            {
                throw new APIConnectorException(ex.Message, this);
            }
        }

        /// <summary>
        /// Names the parameters whose values are secret; all three appear in this class's requests,
        /// either in a URL or in a form body.
        /// </summary>
        public string[] GetSensitiveUrlParams() => new string[] { "access_token", "refresh_token", "client_secret" };

        /// <summary>
        /// https://developer.box.com/guides/authentication/tokens/migration/#5--reduced-lifetime-tokens
        /// </summary>
        int IAlwaysCreatesNewRefreshToken.ValidityOfRefreshTokenDays => 0;

        /// <summary>
        /// Builds the same form-encoded POST as ConvertCodeToToken but with grant_type
        /// refresh_token. The response's new refresh_token is handed back alongside the access
        /// token.
        /// </summary>
        public OAuth2Token RefreshAccessToken(string refresh_token)
        {
            var sb = new StringBuilder();
            sb.Append("client_id=" + _clientId);
            sb.Append("&client_secret=" + _clientSecret);
            sb.Append("&redirect_uri=" + _redirectUrl);
            sb.Append("&refresh_token=" + refresh_token);
            sb.Append("&grant_type=refresh_token");

            var start = DateTime.Now;

            var res = Web.HttpWebRequestPost(_oAuthTokenUrl, sb.ToString(), "application/x-www-form-urlencoded", "application/json");

            _tracker.TrackAPICall(start, TrackingInfo.Operation("RefreshAccessToken", null));

            var json = Json.FromJson<BoxOAuthToken>(res);

            return new OAuth2Token
            {
                access_token = json.access_token,
                refresh_token = json.refresh_token,
                expires_in_seconds = json.expires_in,
            };
        }

        /// <summary>
        /// This hook and OnOAuthFlowStarting are empty, so no setup or cleanup runs around the
        /// flow.
        /// </summary>
        public void OnOAuthFlowFinished()
        {
        }

        public void OnOAuthFlowStarting()
        {
        }

        public bool PreventEmbeddingTokenInRequestUrl => true;


        /// <summary>
        /// Target for both token-endpoint and user-details JSON; the property names are spelled
        /// exactly as the JSON keys.
        /// </summary>
        private class BoxOAuthToken
        {
            /// <summary>
            /// Access-token lifetime in seconds; it stays 0 when the response has no such field.
            /// </summary>
            public int expires_in { get; set; }

            public string access_token { get; set; }

            public string refresh_token { get; set; }
            public string token_type { get; set; }

            public string login { get; set; }

            public string id { get; set; }
        }
    }
}
