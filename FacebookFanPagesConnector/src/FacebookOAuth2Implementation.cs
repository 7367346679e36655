using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations
{
    /// <summary>
    /// Facebook Login for the Graph API connectors (013, 014), one copy for both. The connector setting "Flow"
    /// chooses the constructor: TokenInRedirect (the login dialog returns the user token in the redirect's
    /// fragment) or CodeInRedirect (it returns a code, exchanged with the client secret). Facebook gives no
    /// refresh token: when a secret is at hand and exchangeForLongLivedToken is set, the user token is exchanged
    /// for a long-lived one (about 60 days); an expired token needs a new sign-in.
    /// </summary>
    public class FacebookOAuth2Implementation : IOAuth2Implementation
    {
        private const string GRAPH_VERSION = "v4.0";
        private static readonly string _oAuthUrl = "https://www.facebook.com/" + GRAPH_VERSION + "/dialog/oauth";
        private static readonly string _oAuthTokenUrl = "https://graph.facebook.com/" + GRAPH_VERSION + "/oauth/access_token";
        private static readonly string _oAuthUserDetailsUrl = "https://graph.facebook.com/" + GRAPH_VERSION + "/me";

        private readonly bool _tokenInRedirect;
        private readonly bool _exchangeForLongLivedToken;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUrl;
        private readonly string _scope;
        private readonly IAPIUsageTracker _tracker;

        public bool PreventEmbeddingTokenInRequestUrl => false;

        /// <summary>
        /// Token in the redirect, kept as Facebook gives it (short-lived).
        /// </summary>
        public FacebookOAuth2Implementation(string clientId, string[] scope, IAPIUsageTracker tracker)
            : this(true, false, clientId, null, null, scope, tracker)
        {
        }

        /// <summary>
        /// Token in the redirect, exchanged for a long-lived one with the client secret.
        /// </summary>
        public FacebookOAuth2Implementation(string clientId, string clientSecret, string[] scope, IAPIUsageTracker tracker)
            : this(true, true, clientId, clientSecret, null, scope, tracker)
        {
        }

        /// <summary>
        /// Code in the redirect, exchanged for a token with the client secret; a null redirect URL means the
        /// product's redirect page.
        /// </summary>
        public FacebookOAuth2Implementation(bool exchangeForLongLivedToken, string clientId, string clientSecret, string redirectUrl, string[] scope, IAPIUsageTracker tracker)
            : this(false, exchangeForLongLivedToken, clientId, clientSecret, redirectUrl, scope, tracker)
        {
        }

        private FacebookOAuth2Implementation(bool tokenInRedirect, bool exchangeForLongLivedToken, string clientId, string clientSecret, string redirectUrl, string[] scope, IAPIUsageTracker tracker)
        {
            _tokenInRedirect = tokenInRedirect;
            _exchangeForLongLivedToken = exchangeForLongLivedToken;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _redirectUrl = string.IsNullOrEmpty(redirectUrl) ? CONSTS.GARVOVEX_REDIRECT_URL_v2 : redirectUrl;
            _scope = string.Join(",", scope);
            _tracker = tracker;
        }

        public OAuth2MetaData GetMetaData()
        {
            return new OAuth2MetaData
            {
                ClientID = _clientId,
                PreventEmbeddingTokenInRequestUrl = PreventEmbeddingTokenInRequestUrl,
                RedirectURL = _redirectUrl,
                Scope = _scope,
                UsesRefreshToken = false
            };
        }

        public List<string> GetOAuthUrls()
        {
            return new List<string> { _oAuthUrl, _oAuthTokenUrl, _oAuthUserDetailsUrl, _redirectUrl };
        }

        public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state)
        {
            return new OAuth2LoginScreenInfo(usePopup, _oAuthUrl + "?client_id=" + Web.UrlEncode(_clientId)
                + "&redirect_uri=" + Web.UrlEncode(_redirectUrl)
                + "&scope=" + Web.UrlEncode(_scope)
                + "&response_type=" + (_tokenInRedirect ? "token" : "code")
                + "&state=" + Web.UrlEncode(state));
        }

        public string[] GetSensitiveUrlParams()
        {
            return new[] { "access_token", "client_secret", "fb_exchange_token" };
        }

        public bool SupportsStateVerification => true;

        public bool HasTokenInRedirect => _tokenInRedirect;

        /// <summary>
        /// With the token in the redirect, the "code" is already the user token.
        /// </summary>
        public OAuth2Token ConvertCodeToToken(string code)
        {
            var token = new FacebookToken { access_token = code };
            if (!_tokenInRedirect)
            {
                token = GetToken("ConvertCodeToToken", "client_id=" + Web.UrlEncode(_clientId)
                    + "&client_secret=" + Web.UrlEncode(_clientSecret)
                    + "&redirect_uri=" + Web.UrlEncode(_redirectUrl)
                    + "&code=" + Web.UrlEncode(code));
            }
            if (_exchangeForLongLivedToken && !string.IsNullOrEmpty(_clientSecret))
            {
                token = GetToken("ExchangeForLongLivedToken", "grant_type=fb_exchange_token"
                    + "&client_id=" + Web.UrlEncode(_clientId)
                    + "&client_secret=" + Web.UrlEncode(_clientSecret)
                    + "&fb_exchange_token=" + Web.UrlEncode(token.access_token));
            }

            var user = GetUser(token.access_token);
            return new OAuth2Token
            {
                access_token = token.access_token,
                expires_in_seconds = token.expires_in,
                ExtraInfoForUI = "User: " + user.name,
                user_id = user.id
            };
        }

        private FacebookToken GetToken(string operation, string query)
        {
            var start = DateTime.Now;
            var json = Web.HttpWebRequestGet(_oAuthTokenUrl + "?" + query);
            _tracker.TrackAPICall(start, TrackingInfo.Operation(operation));

            var token = Json.FromJson<FacebookToken>(json);
            if (string.IsNullOrEmpty(token.access_token))
            {
                throw new APIConnectorException(json, this);
            }
            return token;
        }

        private FacebookUser GetUser(string accessToken)
        {
            var start = DateTime.Now;
            var json = Web.HttpWebRequestGet(_oAuthUserDetailsUrl + "?fields=id,name&access_token=" + Web.UrlEncode(accessToken));
            _tracker.TrackAPICall(start, TrackingInfo.Operation("GetUser"));
            return Json.FromJson<FacebookUser>(json);
        }

        public void OnOAuthFlowStarting()
        {
        }

        public void OnOAuthFlowFinished()
        {
        }

        private class FacebookToken
        {
            public string access_token { get; set; }
            public int? expires_in { get; set; }
        }

        private class FacebookUser
        {
            public string id { get; set; }
            public string name { get; set; }
        }
    }
}
