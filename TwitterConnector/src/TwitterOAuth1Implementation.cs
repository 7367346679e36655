/*
 * Runs Twitter's three-step OAuth 1.0a sign-in with out-of-band verification.
 * GetTokenAndTokenSecret gets a temporary request token, GetAuthUri builds the sign-in URL for
 * that token, and UpgradeTokenAndTokenSecret trades the token, its secret and the user's verifier
 * for an access token. Headers are signed and sent through one OAuth1Helper built from the
 * consumer key and secret. Each network call is reported to the usage tracker with a timestamp
 * taken just before the request is sent. CreateRequest then signs ordinary API requests with the
 * upgraded token.
 */
namespace TwitterConnector
{
    using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
    using APIConnectorInterfaces.Interfaces.Connector_Services;
    using System.Collections.Generic;
    using System.Net;
    
    internal class TwitterOAuth1Implementation : IOAuth1Implementation
    {
        internal TwitterOAuth1Implementation(string consumerKey, string consumerSecret, IAPIUsageTracker tracker)
        {
            this._consumerKey = consumerKey;
            this._oauth1Helper = new OAuth1Helper(consumerKey, consumerSecret);
            this._tracker = tracker;
        }
        private static readonly string _oauthRequestTokenUri = "https://api.twitter.com/oauth/request_token";
        /// <summary>
        /// The OAuth "oob" callback means the user copies a verifier by hand instead of being
        /// redirected; GetMetaData exposes it as the redirect URL.
        /// </summary>
        private static readonly string _oauthRedirectUri = "oob";
        private static readonly string _oauthAuthenticateUri = "https://api.twitter.com/oauth/authenticate";
        private static readonly string _oauthUpgradeTokenUri = "https://api.twitter.com/oauth/access_token";
        /// <summary>
        /// Within this class this URI is only reported through GetRequiredHTTPEndpoints.
        /// </summary>
        private static readonly string _oauthTestUri = "https://api.twitter.com/1.1/account/verify_credentials.json";
        private readonly OAuth1Helper _oauth1Helper;
        private readonly string _consumerKey;
        private readonly IAPIUsageTracker _tracker;
        
        public OAuth1MetaData GetMetaData()
        {
            return new OAuth1MetaData
            {
                ConsumerKey = _consumerKey,
                RedirectURL = _oauthRedirectUri
            };
        }

        public TokenAndTokenSecret GetTokenAndTokenSecret()
        {
            // The request-token header carries the callback value and no user token, because none
            // exists yet.
            var header = this._oauth1Helper.BuildHeader("POST", TwitterOAuth1Implementation._oauthRequestTokenUri, TwitterOAuth1Implementation._oauthRedirectUri);

            Dictionary<string, string> responseParameterValues;
            // The timestamp is taken before sending, so the tracked call records when the request
            // started rather than when it finished.
            var now = System.DateTime.Now;
            using (var response = OAuth1Helper.SendRequest(TwitterOAuth1Implementation._oauthRequestTokenUri, "POST", header))
            {
                this._tracker.TrackAPICall(now, TrackingInfo.Operation(nameof(this.GetTokenAndTokenSecret)));
                
                // A non-OK status throws before the body is parsed, and the using block still
                // disposes the response.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new APIConnectorInterfaces.Exceptions.QwcException($@"OAuth token request failed with status {response.StatusCode}");
                }

                responseParameterValues = APIConnectorInterfaces.HTTP_and_Authorisation.HttpWebResponseHelper.ParseResponse(response);
            }

            // A missing key makes the dictionary indexer throw KeyNotFoundException, not
            // QwcException.
            var token = responseParameterValues["oauth_token"];
            var tokenSecret = responseParameterValues["oauth_token_secret"];

            // bool.Parse accepts only "true" or "false" in any letter case and throws
            // FormatException on anything else; a "false" reply raises QwcException.
            if (!bool.Parse(responseParameterValues["oauth_callback_confirmed"]))
            {
                throw new APIConnectorInterfaces.Exceptions.QwcException("OAuth token request callback failed");
            }

            return new TokenAndTokenSecret
            {
                Token = token,
                TokenSecret = tokenSecret
            };
        }

        public string GetAuthUri(TokenAndTokenSecret tokenAndTokenSecret)
        {
            // The request token is RFC 3986 percent-encoded so it survives as a query value, and
            // force_login=true is always appended.
            return $@"{TwitterOAuth1Implementation._oauthAuthenticateUri}?oauth_token={new RFC3986Encoder().Encode(tokenAndTokenSecret.Token)}&force_login=true";
        }

        public UpgradedTokenAndTokenSecret UpgradeTokenAndTokenSecret(string token, string token_secret, string verifier)
        {
            var header = this._oauth1Helper.BuildHeader(
                "POST",
                TwitterOAuth1Implementation._oauthUpgradeTokenUri,
                token,
                token_secret
            );

            // The verifier is sent in the POST body, while the header is signed with the request
            // token and secret.
            var requestBody = $"oauth_verifier={verifier}";

            var now = System.DateTime.Now;
            using (var response = OAuth1Helper.SendRequest(TwitterOAuth1Implementation._oauthUpgradeTokenUri, "POST", header, requestBody))
            {
                // Tracking happens as soon as a response arrives, before any of its keys are read.
                this._tracker.TrackAPICall(now, TrackingInfo.Operation(nameof(this.UpgradeTokenAndTokenSecret)));
                
                var responseParameterValues = APIConnectorInterfaces.HTTP_and_Authorisation.HttpWebResponseHelper.ParseResponse(response);

                var newToken = responseParameterValues["oauth_token"];
                var newTokenSecret = responseParameterValues["oauth_token_secret"];
                var screenName = responseParameterValues["screen_name"];
                var userId = responseParameterValues["user_id"];

                // No expiry is read from the response, so this is always set to -1.
                int? expiresInSeconds = -1;
                return new UpgradedTokenAndTokenSecret
                {
                    Token = newToken,
                    TokenSecret = newTokenSecret,
                    ExpiresInSeconds = expiresInSeconds,
                    ExtraInfo = responseParameterValues,
                    ExtraInfoForUI = $@"User: {screenName}",
                    user_id = userId
                };
            }
        }

        /// <summary>
        /// Lists every URI this class can contact, including the credential-check endpoint.
        /// </summary>
        public List<string> GetRequiredHTTPEndpoints()
        {
            return new List<string>
            {
                _oauthRequestTokenUri, 
                _oauthAuthenticateUri, 
                _oauthUpgradeTokenUri,
                 _oauthTestUri
            };
        }

        /// <summary>
        /// Delegates signing to the shared helper; callers pass the upgraded token and secret
        /// returned by UpgradeTokenAndTokenSecret.
        /// </summary>
        public HttpWebRequest CreateRequest(string httpMethod, string uri, IDictionary<string, string> unencodedUrlParams, string jsonPayload, string token, string token_secret)
        {
            return this._oauth1Helper.CreateRequest(
                httpMethod,
                uri,
                unencodedUrlParams,
                jsonPayload,
                token,
                token_secret
            );
        }
    }
}
