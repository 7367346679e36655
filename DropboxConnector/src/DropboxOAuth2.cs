/*
 * Runs the Dropbox authorization-code sign-in. GetOAuthInfo builds the login address carrying the
 * client ID, redirect and state. After the redirect, ConvertCodeToToken posts the code to the
 * token endpoint, then calls the account endpoint with the new token to label the sign-in with the
 * user's email or name. Both network calls report to the usage tracker under their operation
 * names, and no refresh token is read, so the resulting OAuth2Token holds only the access token,
 * the account ID and that label.
 */
using System;
using System.Collections.Generic;
using System.Net;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace DropboxConnector
{
    /// <summary>
    /// Dropbox OAuth2 sign-in without refresh: the code is swapped for an access token, which the
    /// connector then sends as a Bearer header.
    /// </summary>
    public class DropboxOAuth2 : IOAuth2Implementation
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly IAPIUsageTracker _tracker;
        private static readonly string oAuthUrl = "https://www.dropbox.com/oauth2/authorize";
        private static readonly string oAuthTokenUrl = "https://api.dropboxapi.com/oauth2/token";
        private static readonly string oAuthUserDetailsUrl = "https://api.dropboxapi.com/2/users/get_current_account";
        private readonly string _redirectUrl = CONSTS.GARVOVEX_REDIRECT_URL_v2;

        public DropboxOAuth2(string clientId, string clientSecret, IAPIUsageTracker tracker)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _tracker = tracker;
        }

        /// <summary>
        /// UsesRefreshToken is true only when the runtime type also implements
        /// IOAuth2ImplementationRefreshToken, which this class does not; Scope is left empty.
        /// </summary>
        public OAuth2MetaData GetMetaData()
        {
            return new OAuth2MetaData()
            {
                ClientID = _clientId,
                PreventEmbeddingTokenInRequestUrl = PreventEmbeddingTokenInRequestUrl,
                RedirectURL = _redirectUrl,
                Scope = "",
                UsesRefreshToken = this is IOAuth2ImplementationRefreshToken
            };
        }

        public List<string> GetOAuthUrls()
        {
            return new List<string>()
            {
                oAuthUrl,
                oAuthTokenUrl,
                oAuthUserDetailsUrl,
                _redirectUrl
            };
        }

        /// <summary>
        /// Every query value is URL-encoded; state is sent along so it can be checked on return, as
        /// SupportsStateVerification allows.
        /// </summary>
        public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state)
        {
            return new OAuth2LoginScreenInfo(usePopup, oAuthUrl + "?response_type=code"
                                                       + "&client_id=" + Web.UrlEncode(_clientId)
                                                       + "&redirect_uri=" + Web.UrlEncode(_redirectUrl)
                                                       + "&state=" + Web.UrlEncode(state));
        }

        public bool SupportsStateVerification => true;

        /// <summary>
        /// False, because the redirect carries a code, which ConvertCodeToToken exchanges for the
        /// token.
        /// </summary>
        public bool HasTokenInRedirect => false;

        public OAuth2Token ConvertCodeToToken(string code)
        {
            var content = Web.GetHttpPostString(new Dictionary<string, string>
            {
                { "code", code },
                { "grant_type", "authorization_code" },
                { "client_id", _clientId },
                { "client_secret", _clientSecret },
                { "redirect_uri", _redirectUrl }
            });

            var start = DateTime.Now;
            // Tracking runs only after the post returns; a post that throws is not tracked.
            string rawresponse = Web.HttpWebRequestPost(oAuthTokenUrl, content, "application/x-www-form-urlencoded", "application/json");
            _tracker.TrackAPICall(start, TrackingInfo.Operation("ConvertCodeToToken"));

            var response = Json.FromJson<DropboxToken>(rawresponse);
            // A reply without access_token, such as an error body, fails with the raw reply in the
            // message.
            if (string.IsNullOrEmpty(response.access_token))
            {
                throw new APIConnectorException("Error authenticating with Dropbox - response was " + rawresponse, this);
            }

            // GetUserName runs before the token is returned, so a failed account lookup fails the
            // whole exchange even though a token was issued.
            return new OAuth2Token()
            {
                access_token = response.access_token,
                ExtraInfoForUI = "User: " + GetUserName(response.access_token),
                user_id = response.account_id
            };
        }

        private string GetUserName(string accessToken)
        {
            try
            {
                var start = DateTime.Now;
                // Sends the JSON literal null as the body and adds the Bearer header directly on
                // the request.
                var userResponse = Web.HttpWebRequestPost(oAuthUserDetailsUrl, "null", "application/json", "application/json", (HttpWebRequest req) =>
                {
                    req.Headers.Add("Authorization", "Bearer " + accessToken);
                });
                _tracker.TrackAPICall(start, TrackingInfo.Operation("GetUserName"));

                var account = Json.FromJson<DropboxAccount>(userResponse);
                // Email wins and the display name is the fallback; with both missing the label
                // reads 'User: ' alone.
                return account.email ?? account.name?.display_name;
            }
            catch (Exception e)
            {
                // Only the message survives; the original exception is not attached.
                throw new APIConnectorException(e.Message, this);
            }
        }

        public string[] GetSensitiveUrlParams()
        {
            return new[] { "access_token", "client_secret" };
        }

        public void OnOAuthFlowFinished()
        {
        }

        public void OnOAuthFlowStarting()
        {
        }

        public bool PreventEmbeddingTokenInRequestUrl => true;

        /// <summary>
        /// Property names match the JSON keys; token_type is read but not used.
        /// </summary>
        class DropboxToken
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public string account_id { get; set; }
        }

        class DropboxAccount
        {
            public string email { get; set; }
            public DropboxName name { get; set; }
        }

        class DropboxName
        {
            public string display_name { get; set; }
        }
    }
}
