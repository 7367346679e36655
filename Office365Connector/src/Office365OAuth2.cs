/*
 * Runs the OAuth2 authorization-code flow against the Microsoft login endpoints for an Office 365
 * connector. The host calls GetOAuthInfo to build the login URL, then calls ConvertCodeToToken
 * with the returned code. That method exchanges the code for tokens scoped to the client's base
 * URL, then spends the refresh token on a second token for graph.windows.net to read the signed-in
 * user's name and id. RefreshAccessToken later trades a stored refresh token for a new access
 * token. Each token call posts a form-encoded body to the same token URL, logs a copy with
 * sensitive keys removed, and reports its start time to the usage tracker.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Linq;
using static APIConnectorInterfaces.CONSTS;
using static APIConnectorInterfaces.Helpers.Json;
using static APIConnectorInterfaces.Helpers.Web;
using static APIConnectorInterfaces.MyExtensions;

namespace Office365Connector
{
    /// <summary>
    /// Because the class implements both IOAuth2ImplementationRefreshToken and
    /// IAlwaysCreatesNewRefreshToken, GetMetaData reports UsesRefreshToken as true for every
    /// instance.
    /// </summary>
    public class Office365OAuth2 : IOAuth2ImplementationRefreshToken, IOAuth2Implementation, IAlwaysCreatesNewRefreshToken
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        /// <summary>
        /// The same redirect URL goes into the login URL and the code exchange; OAuth2 requires the
        /// two to match, so both must read this one field.
        /// </summary>
        private readonly string _redirectUrl = QLIK_REDIRECT_URL_v2;
        private static readonly string oAuthUrl = "https://login.microsoftonline.com/common/oauth2/authorize";
        private static readonly string oAuthTokenUrl = "https://login.microsoftonline.com/common/oauth2/token";
        private static readonly string userInfoBaseUrl = "https://graph.windows.net";
        private static readonly string _scope = "user_impersonation";
        /// <summary>
        /// This is invoked again on each login, code exchange and refresh, so the resource and
        /// prompt come from the client at call time rather than being fixed at construction.
        /// </summary>
        private readonly Func<ClientDetails> _getClientDetails;
        private readonly IAPIUsageTracker _tracker;
        private readonly ILogger _logger;

        public Office365OAuth2(string clientId, string clientSecret,
            Func<ClientDetails> getClientDetailsFunc,
            IAPIUsageTracker tracker,
            ILogger logger)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _getClientDetails = getClientDetailsFunc;
            _tracker = tracker;
            _logger = logger;
        }

        public OAuth2MetaData GetMetaData()
        {
            var MyRetVal = new OAuth2MetaData
            {
                ClientID = _clientId,
                PreventEmbeddingTokenInRequestUrl = PreventEmbeddingTokenInRequestUrl,
                RedirectURL = _redirectUrl,
                Scope = _scope.Replace("%20", " "),
                UsesRefreshToken = this is IOAuth2ImplementationRefreshToken || this is IAlwaysCreatesNewRefreshToken
            };
            return MyRetVal;
        }

        public List<string> GetOAuthUrls() => new List<string>
        {
            oAuthUrl,
            oAuthTokenUrl,
            userInfoBaseUrl,
            _redirectUrl,
        };

        /// <summary>
        /// The state is passed through unchanged so the host can check it on the redirect, as
        /// SupportsStateVerification promises. The prompt is added only when non-null, while the
        /// resource is always set from BaseUrl.
        /// </summary>
        OAuth2LoginScreenInfo IOAuth2Implementation.GetOAuthInfo(bool usePopup, string state)
        {
            var oAuthQueryParts = new Dictionary<string, string>();
            oAuthQueryParts["client_id"] = _clientId;
            oAuthQueryParts["scope"] = _scope;
            oAuthQueryParts["response_type"] = "code";
            oAuthQueryParts["redirect_uri"] = _redirectUrl;
            oAuthQueryParts["state"] = state;

            var cliDetails = _getClientDetails();
            if (cliDetails.PromptValue != null) oAuthQueryParts["prompt"] = cliDetails.PromptValue;
            oAuthQueryParts["resource"] = cliDetails.BaseUrl;

            // The logged URL leaves out state, code and secret keys; the real URL below keeps
            // every part.
            _logger.Trace(this, "Auth URL: " + oAuthUrl + "?" + BuildQuery(RemoveSensitive(oAuthQueryParts)));
            var loginUrl = oAuthUrl + "?" + BuildQuery(oAuthQueryParts);
            var MyRetVal = new OAuth2LoginScreenInfo(usePopup, loginUrl);
            return MyRetVal;
        }

        public bool SupportsStateVerification => true;

        /// <summary>
        /// The redirect carries only a code, so ConvertCodeToToken must run before any token
        /// exists.
        /// </summary>
        public bool HasTokenInRedirect => false;

        public OAuth2Token ConvertCodeToToken(string code)
        {
            // The first exchange targets the client's base URL; the user lookup below then needs
            // its own token for a different resource.
            var token = ConvertCodeToToken(code, _getClientDetails().BaseUrl);
            UserInfo user = null;
            // Any failure in the lookup propagates, so no token is returned when the user cannot
            // be identified.
            user = GetUserInfoFromAzure(token.refresh_token);
            // Only the refresh token is kept; the access token from the exchange is dropped, and
            // the host obtains access tokens through RefreshAccessToken.
            var MyRetVal = new OAuth2Token
            {
                refresh_token = token.refresh_token,
                ExtraInfoForUI = "User: " + user.Name,
                user_id = user.Id
            };
            return MyRetVal;
        }

        private O365OAuthToken ConvertCodeToToken(string code, string resource)
        {
            var tokenQueryParts = new Dictionary<string, string>();
            tokenQueryParts["grant_type"] = "authorization_code";
            tokenQueryParts["redirect_uri"] = _redirectUrl;
            tokenQueryParts["client_id"] = _clientId;
            tokenQueryParts["client_secret"] = _clientSecret;
            tokenQueryParts["code"] = code;
            tokenQueryParts["resource"] = resource;
            _logger.Trace(this, "Converting code with: " +
                BuildQuery(RemoveSensitive(tokenQueryParts)));

            // The timestamp is taken before the post so the tracker records when the call started.
            var tokenCallStarted = DateTime.Now;
            var tokenResponse = HttpWebRequestPost(
                oAuthTokenUrl, BuildQuery(tokenQueryParts),
                "application/x-www-form-urlencoded");
            _tracker.TrackAPICall(tokenCallStarted, TrackingInfo.Operation("ConvertCodeToToken"));

            // Fields absent from the JSON response stay null or zero in the parsed token.
            var token = FromJson<O365OAuthToken>(tokenResponse);
            _logger.Trace(this, $"Office365OAuth2 completed OAuth flow with scopes '{token.scope}' to resource {token.resource}.");
            return token;
        }

        /// <summary>
        /// Looks up the user info from Azure
        /// </summary>
        /// <param name="refreshToken">The refresh token to use to get the access token.</param>
        /// <returns></returns>
        private UserInfo GetUserInfoFromAzure(string refreshToken)
        {
            try
            {
                // The resource is switched to userInfoBaseUrl so the access token is accepted by
                // the /me endpoint rather than the client's base URL.
                var refreshTokenResponse = RefreshAccessToken(refreshToken, userInfoBaseUrl);
                var accessToken = refreshTokenResponse.access_token;

                string userInfoUrl = $"{userInfoBaseUrl}/me?api-version=" + "1.6";
                _logger.Trace(this, "GetUserInfoFromAzure: Looking up user with : " + userInfoUrl);
                //Using ODATA API at the moment, (docs https://msdn.microsoft.com/en-gb/library/azure/dn790755.aspx) 
                var call = DateTime.Now;
                var user = HttpWebRequestGet(userInfoUrl, null, req =>
                {
                    req.Headers.Add("Authorization", "Bearer " + accessToken);
                    req.Accept = "application/json";
                });
                _tracker.TrackAPICall(call, TrackingInfo.Operation("GetUserInfoFromAzure"));
                _logger.Trace(this, "GetUserInfoFromAzure: Returned OK");

                // objectId becomes the user_id stored with the token, and userPrincipalName
                // becomes the name shown in the UI.
                var userInfo = FromJson<AzurePrincipalJSON>(user);
                return new UserInfo
                {
                    Name = userInfo.userPrincipalName,
                    Id = userInfo.objectId
                };
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The host uses these names to scrub URLs; this list is separate from RemoveSensitive,
        /// which filters this class's own trace output.
        /// </summary>
        public string[] GetSensitiveUrlParams() => new[] { "access_token", "refresh_token", "client_secret" };

        /// <summary>
        /// The host treats each refresh token as valid for 14 days from issue, because every
        /// refresh hands back a replacement.
        /// </summary>
        int IAlwaysCreatesNewRefreshToken.ValidityOfRefreshTokenDays => 14;

        public OAuth2Token RefreshAccessToken(string refresh_token)
        {
            // Public refreshes always target the client's base URL. Only the user lookup uses the
            // other resource.
            return RefreshAccessToken(refresh_token, _getClientDetails().BaseUrl);
        }
        private OAuth2Token RefreshAccessToken(string refresh_token, string resource)
        {
            var refreshUrlQueryParts = new Dictionary<string, string>();
            refreshUrlQueryParts["client_id"] = _clientId;
            refreshUrlQueryParts["client_secret"] = _clientSecret;
            refreshUrlQueryParts["refresh_token"] = refresh_token;
            refreshUrlQueryParts["grant_type"] = "refresh_token";
            refreshUrlQueryParts["resource"] = resource;


            _logger.Trace(this, "Refreshing token with: " +
                BuildQuery(RemoveSensitive(refreshUrlQueryParts)));

            var refreshCallStarted = DateTime.Now;
            var refreshResponse = HttpWebRequestPost(oAuthTokenUrl,
                BuildQuery(refreshUrlQueryParts), "application/x-www-form-urlencoded");
            _tracker.TrackAPICall(refreshCallStarted, TrackingInfo.Operation("RefreshAccessToken"));

            // The response can carry a new refresh token, so both tokens and expires_in, in
            // seconds, are copied for the host to store.
            var newRefreshToken = FromJson<O365OAuthToken>(refreshResponse);
            var MyRetVal = new OAuth2Token
            {
                access_token = newRefreshToken.access_token,
                refresh_token = newRefreshToken.refresh_token,
                expires_in_seconds = newRefreshToken.expires_in,
            };
            return MyRetVal;
        }

        /// <summary>
        /// These flow hooks need no work here and are left empty.
        /// </summary>
        public void OnOAuthFlowFinished()
        {
        }

        public void OnOAuthFlowStarting()
        {
        }

        /// <summary>
        /// This value is also copied into the metadata built by GetMetaData.
        /// </summary>
        public bool PreventEmbeddingTokenInRequestUrl => true;

        /// <summary>
        /// Keys containing "secret" or "refresh_token", and the exact keys "state" and "code", are
        /// dropped. For a refresh request, client_secret and refresh_token go, while client_id,
        /// grant_type and resource stay.
        /// </summary>
        private static Dictionary<string, string> RemoveSensitive(Dictionary<string, string> parts)
         => parts.Where(a => !a.Key.Contains("secret")).Where(a => !a.Key.Contains("refresh_token"))
            .Where(a => a.Key != "state")
            .Where(a => a.Key != "code")
            .ToDictionary(a => a.Key, b => b.Value);

        /// <summary>
        /// Only values are URL-encoded, so keys must already be query-safe. For example,
        /// {client_id=abc, response_type=code} gives "client_id=abc&amp;response_type=code" in the
        /// dictionary's enumeration order.
        /// </summary>
        private static string BuildQuery(Dictionary<string, string> parts)
        {
            var MyRetVal = parts.Select(a => $"{a.Key}={UrlEncode(a.Value)}").EXT_Join("&");
            return MyRetVal;
        }

        public class UserId
        {
            public string NameId { get; set; }
        }

        /// <summary>
        /// Property names match the JSON fields of the token response so FromJson can map them
        /// directly; id_token is not read by this class.
        /// </summary>
        public class O365OAuthToken
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public string id_token { get; set; }
            public int expires_in { get; set; }
            public string resource { get; set; }
            public string scope { get; set; }
        }

        private class UserInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        private class AzurePrincipalJSON
        {
            public string userPrincipalName { get; set; }
            public string objectId { get; set; }
        }

        /// <summary>
        /// BaseUrl is sent as the resource parameter, and PromptValue is optional, since a null
        /// value leaves prompt out of the login URL.
        /// </summary>
        public class ClientDetails
        {
            public readonly string BaseUrl;
            public readonly string PromptValue;

            public ClientDetails(string baseUrl, string promptValue)
            {
                BaseUrl = baseUrl;
                PromptValue = promptValue;
            }
        }
    }
}
