/*
 * Runs the OAuth2 authorization-code flow against the Microsoft login endpoints to get tokens for
 * Azure Storage. GetOAuthInfo builds the login URL. ConvertCodeToToken exchanges the returned code
 * for tokens, then looks up the signed-in user through the Graph endpoint. RefreshAccessToken
 * later turns the stored refresh token into storage access tokens. Every token call is a
 * form-encoded POST to the same token URL. Each is timed through the usage tracker and traced with
 * a copy of its parameters that drops secrets, the state and the code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using APIConnector;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace AzureStorageConnector
{
    /// <summary>
    /// All fields are readonly, so one instance can serve repeated login, code exchange and refresh
    /// calls without carrying state between them.
    /// </summary>
    public class AzureStorageOAuth2 : IOAuth2ImplementationRefreshToken
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        /// <summary>
        /// Invoked each time a login URL is built, so the prompt value can differ from one login to
        /// the next without a new instance.
        /// </summary>
        private readonly Func<ClientDetails> _getClientDetails;
        private readonly IAPIUsageTracker _tracker;
        private readonly ILogger _logger;

        /// <summary>
        /// Sent both in the authorize request and in the code exchange; OAuth2 requires the two to
        /// be identical, so both read this one field.
        /// </summary>
        private readonly string _redirectUrl = CONSTS.QLIK_REDIRECT_URL_v2;

        private static readonly string oAuthUrl = "https://login.microsoftonline.com/common/oauth2/authorize";
        private static readonly string oAuthTokenUrl = "https://login.microsoftonline.com/common/oauth2/token";
        private static readonly string userInfoBaseUrl = "https://graph.windows.net";

        private static readonly string _scope = "user_impersonation";

        /// <summary>
        /// Requested in the authorize URL, the code exchange and the public refresh, so the access
        /// tokens handed out target storage; the Graph resource is used only for the user lookup.
        /// </summary>
        private static readonly string _azureStorageResource = "https://storage.azure.com/";

        public class UserId
        {
            public string NameId { get; set; }
        }

        // ReSharper disable once ClassNeverInstantiated.Local
        public class AzureStorageToken
        {
            /// <summary>
            /// Property names mirror the JSON fields of the token endpoint response so FromJson can
            /// fill them directly; expires_in is a count of seconds.
            /// </summary>
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public string id_token { get; set; }
            public int expires_in { get; set; }
            public string resource { get; set; }
            public string scope { get; set; }
        }

        public AzureStorageOAuth2(string clientId, string clientSecret, Func<ClientDetails> getClientDetailsFunc, IAPIUsageTracker tracker, ILogger logger)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _getClientDetails = getClientDetailsFunc;
            _tracker = tracker;
            _logger = logger;
        }
        public OAuth2MetaData GetMetaData()
        {
            return new OAuth2MetaData
            {
                ClientID = _clientId,
                PreventEmbeddingTokenInRequestUrl = PreventEmbeddingTokenInRequestUrl,
                RedirectURL = _redirectUrl,
                Scope = _scope.Replace("%20", " "),
                UsesRefreshToken = this is IOAuth2ImplementationRefreshToken // Seems a bit hacky, but should work
            };
        }


        public List<string> GetOAuthUrls()
        {
            return new List<string>
            {
                oAuthUrl,
                oAuthTokenUrl,
                userInfoBaseUrl,
                _redirectUrl
                // We need to include this URL because we are using the Qlik's redirectURL since we're using a Data Connection.
            };
        }

        /// <summary>
        /// Builds the authorize query from the client id, scope, code response type, redirect URL
        /// and caller's state, then adds an optional prompt and the storage resource before
        /// returning the full URL.
        /// </summary>
        OAuth2LoginScreenInfo IOAuth2Implementation.GetOAuthInfo(bool usePopup, string state)
        {
            var parts = new Dictionary<string, string>
            {
                {"client_id", _clientId},
                {"scope", _scope},
                {"response_type", "code"},
                {"redirect_uri", _redirectUrl},
                {"state", state  }
            };

            var clientDetails = _getClientDetails.Invoke();
            // A null prompt leaves the key out entirely, while an empty string would still be sent
            // as an empty prompt parameter.
            if (clientDetails.PromptValue != null)
                parts["prompt"] = clientDetails.PromptValue;

            // This isSpecific to this connector, while the other stuff is already set up and reused here
            parts["resource"] = _azureStorageResource;

            // The trace uses a filtered copy, so the state value is not logged; the real URL on
            // the next line is built from the full dictionary.
            _logger.Trace(this, $"Auth URL: {oAuthUrl}?{BuildQuery(RemoveSensitive(parts))}");
            string url = $"{oAuthUrl}?{BuildQuery(parts)}";
            return new OAuth2LoginScreenInfo(usePopup, url);
        }

        public bool SupportsStateVerification { get { return true; } }
        public bool HasTokenInRedirect { get { return false; } }

        public OAuth2Token ConvertCodeToToken(string code)
        {
            var parts = new Dictionary<string, string>
            {
                {"grant_type", "authorization_code"},
                {"redirect_uri", _redirectUrl},
                {"client_id", _clientId},
                {"client_secret", _clientSecret},
                {"code", code},
                {"resource", _azureStorageResource}
            };
            // In this trace the client secret and code are filtered out, which leaves grant_type,
            // redirect_uri, client_id and resource.
            _logger.Trace(this, $"Converting code with: {BuildQuery(RemoveSensitive(parts))}"); // remove secret etc

            // The start time is taken before the POST so the tracker records the duration of the
            // whole HTTP round trip.
            DateTime start = DateTime.Now;
            var jsonResponse = Helpers.Web.HttpWebRequestPost(oAuthTokenUrl, BuildQuery(parts), "application/x-www-form-urlencoded");
            _tracker.TrackAPICall(start, TrackingInfo.Operation(nameof(ConvertCodeToToken)));
            var jsonToken = Helpers.Json.FromJson<AzureStorageToken>(jsonResponse);
            _logger.Trace(this,
                $"{nameof(AzureStorageOAuth2)} completed OAuth flow with scopes '{jsonToken.scope}' to resource {jsonToken.resource}.");
            // Only the refresh token from this response is kept; its access token is not placed in
            // the returned OAuth2Token.
            string refreshToken = jsonToken.refresh_token;
            UserInfo userInfo = null;
            // A second token call is made for the Graph resource, so a code exchange costs two
            // token requests plus one user lookup.
            userInfo = GetUserInfoFromAzure(refreshToken);
            OAuth2Token token = new OAuth2Token
            {
                refresh_token = refreshToken,
                ExtraInfoForUI = $"User: {userInfo.Name}",
                user_id = userInfo.Id,
            };
            return token;
        }

        private UserInfo GetUserInfoFromAzure(string refreshToken)
        {
            try
            {
                // Exchanges the storage refresh token for a Graph access token; any new refresh
                // token in that response is not kept, and the caller keeps the one from the code
                // exchange.
                OAuth2Token refreshAccessToken = RefreshAccessToken(refreshToken, userInfoBaseUrl);
                string accessToken = refreshAccessToken.access_token;

                string url = $"{userInfoBaseUrl}/me?api-version=1.6";
                
                _logger.Trace(this,$"{nameof(GetUserInfoFromAzure)}: Looking up user with : {url}");
                DateTime start = DateTime.Now;
                var jsonResponse = Helpers.Web.HttpWebRequestGet(url, null, req =>
                {
                    req.Headers.Add("Authorization", $"Bearer {accessToken}");
                    req.Accept = "application/json";
                });
                _tracker.TrackAPICall(start, TrackingInfo.Operation(nameof(GetUserInfoFromAzure)));
                _logger.Trace(this, $"{ nameof(GetUserInfoFromAzure)}: Returned OK");

                // userPrincipalName becomes the name shown in the UI text and objectId becomes the
                // user id stored on the token.
                AzurePrincipalJSON response = Helpers.Json.FromJson<AzurePrincipalJSON>(jsonResponse);
                return new UserInfo
                {
                    Name = response.userPrincipalName,
                    Id = response.objectId
                };
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Names of query parameters whose values must be treated as sensitive.
        /// </summary>
        public string[] GetSensitiveUrlParams()
        {
            return new[] { "access_token", "refresh_token", "client_secret" };
        }

        /// <summary>
        /// The public overload always asks for the storage resource; only the private overload lets
        /// the user lookup request a Graph token instead.
        /// </summary>
        public OAuth2Token RefreshAccessToken(string refresh_token)
        {
            return RefreshAccessToken(refresh_token, _azureStorageResource);
        }

        private OAuth2Token RefreshAccessToken(string refresh_token, string resource)
        {
            var parts = new Dictionary<string, string>
            {
                {"client_id", _clientId},
                {"client_secret", _clientSecret},
                {"refresh_token", refresh_token},
                {"grant_type", "refresh_token"},
                {"resource", resource}
            };

            _logger.Trace(this, $"Refreshing token with: {BuildQuery(RemoveSensitive(parts))}");

            DateTime start = DateTime.Now;
            var jsonResponse = Helpers.Web.HttpWebRequestPost(oAuthTokenUrl, BuildQuery(parts), "application/x-www-form-urlencoded");
            _tracker.TrackAPICall(start, TrackingInfo.Operation(nameof(RefreshAccessToken)));
            var jsonToken = Helpers.Json.FromJson<AzureStorageToken>(jsonResponse);
            // The refresh token from this response is returned as well, so a rotated refresh token
            // reaches the caller along with the new access token and its lifetime in seconds.
            return new OAuth2Token
            {
                access_token = jsonToken.access_token,
                refresh_token = jsonToken.refresh_token,
                expires_in_seconds = jsonToken.expires_in
            };
        }

        public void OnOAuthFlowFinished()
        {
            // ignore
        }

        public void OnOAuthFlowStarting()
        {
            // ignore
        }

        public bool PreventEmbeddingTokenInRequestUrl { get { return true; } }

        /// <summary>
        /// Drops every key containing "secret" or "refresh_token", as well as the exact keys
        /// "state" and "code". For example, the refresh parameters client_id, client_secret,
        /// refresh_token, grant_type and resource reduce to client_id, grant_type and resource.
        /// </summary>
        private static Dictionary<string,string> RemoveSensitive(Dictionary<string, string> parts)
        {
            return parts
                .Where(a => !a.Key.Contains("secret"))
                .Where(a => !a.Key.Contains("refresh_token"))
                .Where(a => a.Key != "state" && a.Key != "code")
                .ToDictionary(a => a.Key, b => b.Value);
        }
        /// <summary>
        /// Keys are used as written and values go through Helpers.Web.UrlEncode; pairs are joined
        /// with "&amp;" in the dictionary's enumeration order.
        /// </summary>
        private static string BuildQuery(Dictionary<string, string> parts)
        {
            return parts
                .Select(a => $"{a.Key}={Helpers.Web.UrlEncode(a.Value)}")
                .EXT_Join("&");
        }

        private class UserInfo
        {
            public string Name { get; set; }

            public string Id { get; set; }
        }

        private class AzurePrincipalJSON
        {
            public string userPrincipalName { get; set; }
            public string objectId { get; set; }
        }

        /// <summary>
        /// Carries per-login options supplied by the caller; at present only the optional prompt
        /// value.
        /// </summary>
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
