/*
 * Runs SurveyMonkey's OAuth2 authorization-code flow for the host. GetMetaData and GetOAuthUrls
 * describe the flow, and GetOAuthInfo builds the login URL from the client id, the redirect URL
 * and the host's state value. ConvertCodeToToken takes the code that the redirect carries and
 * posts it, with the client secret, to the token endpoint; the tracker records that call. The
 * redirect URL is shared by all three steps, and a reply without an access token ends the flow
 * with an error that holds the raw reply.
 */
using System;
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace SurveyMonkeyConnector.Helpers
{
    /// <summary>
    /// SurveyMonkey's OAuth2 code flow. Its access tokens do not expire and come without a refresh
    /// token, so the connector keeps only the access token.
    /// </summary>
    public class SurveyMonkeyOAuth2 : IOAuth2Implementation
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly IAPIUsageTracker _tracker;
        private static readonly string oAuthUrl = @"https://api.surveymonkey.com/oauth/authorize";
        private static readonly string oAuthTokenUrl = @"https://api.surveymonkey.com/oauth/token";
        /// <summary>
        /// The same value goes into the login URL, the token request and the URL list; in OAuth2
        /// the redirect_uri sent with the code must match the one sent at login.
        /// </summary>
        private readonly string _redirectUrl = CONSTS.QLIK_REDIRECT_URL_v2;

        public SurveyMonkeyOAuth2(string clientId, string clientSecret, IAPIUsageTracker tracker)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _tracker = tracker;
        }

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

        /// <summary>
        /// The endpoints the flow reaches, plus the redirect target.
        /// </summary>
        public List<string> GetOAuthUrls()
        {
            return new List<string>()
            {
                oAuthUrl,
                oAuthTokenUrl,
                _redirectUrl
            };
        }

        public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state)
        {
            // The state value is URL-encoded like the other query values and comes back on the
            // redirect, which is what SupportsStateVerification offers the host to compare.
            return new OAuth2LoginScreenInfo(usePopup, oAuthUrl + "?response_type=code"
                                                       + "&client_id=" + Web.UrlEncode(_clientId)
                                                       + "&redirect_uri=" + Web.UrlEncode(_redirectUrl)
                                                       + "&state=" + Web.UrlEncode(state));
        }

        public bool SupportsStateVerification => true;

        /// <summary>
        /// The redirect carries a code rather than a token, so ConvertCodeToToken has to follow.
        /// </summary>
        public bool HasTokenInRedirect => false;

        public OAuth2Token ConvertCodeToToken(string code)
        {
            var content = "client_id=" + Web.UrlEncode(_clientId)
                          + "&client_secret=" + Web.UrlEncode(_clientSecret)
                          + "&redirect_uri=" + Web.UrlEncode(_redirectUrl)
                          + "&code=" + Web.UrlEncode(code)
                          + "&grant_type=authorization_code";

            // The call is tracked as soon as the POST returns and before the reply is checked, so
            // a reply without a token still counts as a call.
            var start = DateTime.Now;
            string rawresponse = Web.HttpWebRequestPost(oAuthTokenUrl, content,
                "application/x-www-form-urlencoded", "application/json", null);
            _tracker.TrackAPICall(start, TrackingInfo.Operation("ConvertCodeToToken"));

            var response = Json.FromJson<SurveyMonkeyToken>(rawresponse);
            // The null-conditional covers both a reply that parses to null and a reply that lacks
            // access_token; either one throws.
            if (string.IsNullOrEmpty(response?.access_token))
            {
                throw new APIConnectorException(
                    "Error authenticating with SurveyMonkey - response was " + rawresponse, this);
            }

            return new OAuth2Token()
            {
                access_token = response.access_token
            };
        }

        public string[] GetSensitiveUrlParams()
        {
            // These are the URL parameter names whose values carry credentials: the token, the
            // client secret and the one-time code.
            return new[] { "access_token", "client_secret", "code" };
        }

        public void OnOAuthFlowFinished()
        {
        }

        public void OnOAuthFlowStarting()
        {
        }

        public bool PreventEmbeddingTokenInRequestUrl => false;

        /// <summary>
        /// Shape of the token reply; only access_token is read.
        /// </summary>
        class SurveyMonkeyToken
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
        }
    }
}
