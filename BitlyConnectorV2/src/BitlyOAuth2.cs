/*
 * Runs bit.ly's OAuth2 authorisation-code flow for a connector host. The host sends the user to
 * the login link from GetOAuthInfo. When the redirect returns a code, ConvertCodeToToken posts it
 * with the client credentials to the token endpoint. It rejects any response carrying status_txt,
 * then calls GetUserName with the new access token to read the display name from the v4 user
 * endpoint. Each HTTP call is timed and reported to the tracker given at construction, and the
 * flow start and finish hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace BitlyConnectorV2
{
    public class BitlyOAuth2 : IOAuth2Implementation
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly IAPIUsageTracker _tracker;
        private static readonly string oAuthUrl = @"https://bitly.com/oauth/authorize";
        private static readonly string oAuthTokenUrl = @"https://api-ssl.bitly.com/oauth/access_token";
        private static readonly string oAuthUserDetailsUrl = @"https://api-ssl.bitly.com/v4/user";
        /// <summary>
        /// The same redirect URL goes into the login link, the token request and GetOAuthUrls, so
        /// the value sent at token exchange matches the one used at authorisation.
        /// </summary>
        private readonly string _redirectUrl = CONSTS.QLIK_REDIRECT_URL_v2;
        public BitlyOAuth2(string clientId, string clientSecret, IAPIUsageTracker tracker)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _tracker = tracker;
        }

        public OAuth2MetaData GetMetaData()
        {
            // UsesRefreshToken comes from the runtime type, so it is true only if this object also
            // implements IOAuth2ImplementationRefreshToken.
            return new OAuth2MetaData()
            {
                ClientID = _clientId,
                // BitLy says we can add additional request params - so add the token to the request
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

        public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state)
        {
            // Values are appended as given: state "abc" yields
            // oAuthUrl?client_id=ID&redirect_uri=URL&state=abc.
            return new OAuth2LoginScreenInfo(usePopup, oAuthUrl + "?client_id=" + _clientId
                                                       + "&redirect_uri=" + _redirectUrl
                                                       + "&state=" + state);
        }

        public bool SupportsStateVerification => true;

        /// <summary>
        /// The redirect carries a code rather than a token, so the host must call
        /// ConvertCodeToToken to get one.
        /// </summary>
        public bool HasTokenInRedirect => false;

        public OAuth2Token ConvertCodeToToken(string code)
        {
            // Builds an application/x-www-form-urlencoded body of client_id, client_secret,
            // redirect_uri and code.
            StringBuilder content = new StringBuilder();
            // Note we want to specify the client id and callback url in this post
            // as well as the authentication header
            content.Append("client_id=" + _clientId);
            content.Append("&client_secret=" + _clientSecret);
            content.Append("&redirect_uri=" + _redirectUrl);
            content.Append("&code=" + code);  // note using this code along with client secret


            // The start time is taken before the request so the tracker records the call's
            // duration.
            var start = DateTime.Now;
            string rawresponse = Helpers.Web.HttpWebRequestPost(oAuthTokenUrl, content.ToString(),
                "application/x-www-form-urlencoded", "application/json", null);
            _tracker.TrackAPICall(start, TrackingInfo.Operation("ConvertCodeToToken"));

            BitlyToken response = Json.FromJson<BitlyToken>(rawresponse);

            // Any non-empty status_txt counts as failure even if an access_token came back, and
            // the whole raw response goes into the error text.
            if (!string.IsNullOrEmpty(response.status_txt))
            {
                throw new APIConnectorException(
                    "Error authenticating with bit.ly - response was " + rawresponse, this);
            }

            // A user whose name is N gets ExtraInfoForUI "User: N".
            string extraInfoForUI = "User: ";
            // Add a user name
            extraInfoForUI += GetUserName(response.access_token);

            // user_id comes from the token response's login field, not from the user endpoint.
            return new OAuth2Token()
            {
                access_token = response.access_token,
                ExtraInfoForUI = extraInfoForUI,
                user_id = response.login
            };
        }


        private string GetUserName(string accessToken)
        {
            try
            {
                var start = DateTime.Now;
                // The callback adds the bearer token and JSON Accept header before the request is
                // sent.
                var userResponse = Helpers.Web.HttpWebRequestGet(oAuthUserDetailsUrl, null, (HttpWebRequest req) =>
                {
                    req.Headers.Add("Authorization", "Bearer " + accessToken);
                    req.Accept = "application/json";
                });
                _tracker.TrackAPICall(start, TrackingInfo.Operation("GetUserName"));

                // Bit.ly return JSON so we need to convert to xml
                XmlDocument details = Json.JsonToXml(userResponse, "data", null);
                // The JSON is wrapped under a "data" root so XPath can reach the name. If it is
                // absent, SelectSingleNode returns null and the resulting exception is caught
                // below.
                return details.SelectSingleNode("//data/name").InnerText;

            }
            catch (Exception e)
            {
                // Every failure, HTTP or parsing, is rethrown as APIConnectorException with only
                // the original message, which also aborts ConvertCodeToToken.
                throw new APIConnectorException(e.Message, this);
            }
        }

        public string[] GetSensitiveUrlParams()
        {
            return new[] { "access_token", "client_secret" };
        }

        public void OnOAuthFlowFinished()
        {
            // no action required here
        }

        public void OnOAuthFlowStarting()
        {
            // no action required here
        }

        /// <summary>
        /// Because this is false, GetMetaData tells the host the token may be embedded in request
        /// URLs.
        /// </summary>
        public bool PreventEmbeddingTokenInRequestUrl => false;

        /// <summary>
        /// This is the token endpoint's JSON shape. Only access_token, login and status_txt are
        /// read.
        /// </summary>
        class BitlyToken
        {
            public string access_token { get; set; }
            public string login { get; set; }
            public string apiKey { get; set; }
            public string status_code { get; set; }
            public string status_txt { get; set; }
        }
    }

}
