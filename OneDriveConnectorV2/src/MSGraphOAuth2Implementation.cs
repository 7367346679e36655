using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations
{
    /// <summary>
    /// Browser sign-in against the Microsoft identity platform (v2.0 endpoints) for Microsoft Graph.
    /// The scopes are the data access the connector asks for; offline_access among them is what
    /// makes a refresh token come back. Only the refresh token is kept, and each access token is
    /// fetched from it. Shared by the OneDrive V2 (037) and Outlook 365 (038) connectors.
    /// </summary>
    public class MSGraphOAuth2Implementation : IOAuth2ImplementationRefreshToken
    {
        private static readonly string oAuthUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
        private static readonly string oAuthTokenUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
        private static readonly string userInfoUrl = "https://graph.microsoft.com/v1.0/me";

        /// <summary>
        /// The host's own redirect page; it must match exactly in the authorize request and the
        /// code exchange, or the token endpoint rejects the code.
        /// </summary>
        private readonly string _redirectUrl = CONSTS.GARVOVEX_REDIRECT_URL_v2;

        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _scope;
        private readonly Func<ClientDetails> _getClientDetails;
        private readonly IAPIUsageTracker _tracker;
        private readonly ILogger _logger;

        public MSGraphOAuth2Implementation(string clientId, string clientSecret, string dataAccessNeeded,
            Func<ClientDetails> getClientDetails, IAPIUsageTracker apiTracker, ILogger logger)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _scope = dataAccessNeeded;
            _getClientDetails = getClientDetails;
            _tracker = apiTracker;
            _logger = logger;
        }

        /// <summary>
        /// Without client details no prompt value is sent, so the login page keeps its default.
        /// </summary>
        public MSGraphOAuth2Implementation(string clientId, string clientSecret, string dataAccessNeeded,
            IAPIUsageTracker apiTracker, ILogger logger)
            : this(clientId, clientSecret, dataAccessNeeded, null, apiTracker, logger)
        {
        }

        private class MSGraphToken
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public int expires_in { get; set; }
            public string scope { get; set; }
        }

        private class UserJSON
        {
            public string id { get; set; }
            public string userPrincipalName { get; set; }
            public string displayName { get; set; }
        }

        public OAuth2MetaData GetMetaData()
        {
            return new OAuth2MetaData
            {
                ClientID = _clientId,
                PreventEmbeddingTokenInRequestUrl = PreventEmbeddingTokenInRequestUrl,
                RedirectURL = _redirectUrl,
                Scope = _scope,
                UsesRefreshToken = true
            };
        }

        public List<string> GetOAuthUrls()
        {
            return new List<string> { oAuthUrl, oAuthTokenUrl, userInfoUrl, _redirectUrl };
        }

        /// <summary>
        /// Builds the browser login URL. A null PromptValue leaves "prompt" out.
        /// </summary>
        OAuth2LoginScreenInfo IOAuth2Implementation.GetOAuthInfo(bool usePopup, string state)
        {
            var parts = new Dictionary<string, string>
            {
                {"client_id", _clientId},
                {"response_type", "code"},
                {"redirect_uri", _redirectUrl},
                {"response_mode", "query"},
                {"scope", _scope},
                {"state", state}
            };

            var promptValue = _getClientDetails?.Invoke().PromptValue;
            if (promptValue != null)
                parts["prompt"] = promptValue;

            _logger?.Trace(this, $"Auth URL: {oAuthUrl}?{BuildQuery(RemoveSensitive(parts))}");
            return new OAuth2LoginScreenInfo(usePopup, $"{oAuthUrl}?{BuildQuery(parts)}");
        }

        public bool SupportsStateVerification => true;

        public bool HasTokenInRedirect => false;

        /// <summary>
        /// Swaps the login code for tokens and names the user with the access token of that
        /// exchange; only the refresh token and the user are kept.
        /// </summary>
        public OAuth2Token ConvertCodeToToken(string code)
        {
            var parts = new Dictionary<string, string>
            {
                {"grant_type", "authorization_code"},
                {"client_id", _clientId},
                {"client_secret", _clientSecret},
                {"code", code},
                {"redirect_uri", _redirectUrl},
                {"scope", _scope}
            };
            _logger?.Trace(this, $"Converting code with: {BuildQuery(RemoveSensitive(parts))}");

            var start = DateTime.Now;
            var jsonResponse = Helpers.Web.HttpWebRequestPost(oAuthTokenUrl, BuildQuery(parts), "application/x-www-form-urlencoded");
            _tracker.TrackAPICall(start, TrackingInfo.Operation(nameof(ConvertCodeToToken)));
            var token = Helpers.Json.FromJson<MSGraphToken>(jsonResponse);

            if (string.IsNullOrEmpty(token.refresh_token))
                throw new Exceptions.APIConnectorException("No refresh_token returned during Microsoft authentication (is offline_access among the scopes?).", this);

            var user = GetUser(token.access_token);
            return new OAuth2Token
            {
                refresh_token = token.refresh_token,
                user_id = user.id,
                ExtraInfoForUI = "User: " + (user.userPrincipalName ?? user.displayName)
            };
        }

        private UserJSON GetUser(string accessToken)
        {
            try
            {
                var start = DateTime.Now;
                var json = Helpers.Web.HttpWebRequestGet(userInfoUrl, null, req =>
                {
                    req.Headers.Add("Authorization", $"Bearer {accessToken}");
                    req.Accept = "application/json";
                });
                _tracker.TrackAPICall(start, TrackingInfo.Operation(nameof(GetUser)));
                return Helpers.Json.FromJson<UserJSON>(json);
            }
            catch (Exception ex)
            {
                throw new Exceptions.APIConnectorException("Could not get user ID during authentication flow.", this, ex);
            }
        }

        public string[] GetSensitiveUrlParams()
        {
            return new[] { "access_token", "refresh_token", "client_secret" };
        }

        /// <summary>
        /// The identity platform may return a new refresh token with each refresh; it is passed
        /// on so that the caller stores it over the old one.
        /// </summary>
        public OAuth2Token RefreshAccessToken(string refresh_token)
        {
            var parts = new Dictionary<string, string>
            {
                {"grant_type", "refresh_token"},
                {"client_id", _clientId},
                {"client_secret", _clientSecret},
                {"refresh_token", refresh_token},
                {"redirect_uri", _redirectUrl},
                {"scope", _scope}
            };
            _logger?.Trace(this, $"Refreshing token with: {BuildQuery(RemoveSensitive(parts))}");

            var start = DateTime.Now;
            var jsonResponse = Helpers.Web.HttpWebRequestPost(oAuthTokenUrl, BuildQuery(parts), "application/x-www-form-urlencoded");
            _tracker.TrackAPICall(start, TrackingInfo.Operation(nameof(RefreshAccessToken)));
            var token = Helpers.Json.FromJson<MSGraphToken>(jsonResponse);
            return new OAuth2Token
            {
                access_token = token.access_token,
                refresh_token = token.refresh_token,
                expires_in_seconds = token.expires_in
            };
        }

        public void OnOAuthFlowStarting()
        {
        }

        public void OnOAuthFlowFinished()
        {
        }

        public bool PreventEmbeddingTokenInRequestUrl => true;

        /// <summary>
        /// Drops secrets, tokens, state and code from what is traced.
        /// </summary>
        private static Dictionary<string, string> RemoveSensitive(Dictionary<string, string> parts)
        {
            return parts
                .Where(a => !a.Key.Contains("secret"))
                .Where(a => !a.Key.Contains("refresh_token"))
                .Where(a => a.Key != "state" && a.Key != "code")
                .ToDictionary(a => a.Key, b => b.Value);
        }

        private static string BuildQuery(Dictionary<string, string> parts)
        {
            return parts
                .Select(a => $"{a.Key}={Helpers.Web.UrlEncode(a.Value)}")
                .EXT_Join("&");
        }

        public class ClientDetails
        {
            public readonly string PromptValue;

            public ClientDetails(string promptValue)
            {
                PromptValue = promptValue;
            }
        }
    }
}
