/*
 * Implements the OAuth2 authorization-code flow for Slack within the connector framework.
 * GetOAuthInfo builds the authorize URL the user is sent to, carrying the caller's state value.
 * After the redirect, ConvertCodeToToken posts the code and client credentials to the token
 * endpoint and checks the response's ok field. It then calls GetUserName with the new access token
 * to build a display label. Each HTTP call is timed and reported to the usage tracker given to the
 * constructor.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Text;

public class SlackOAuth2 : IOAuth2Implementation
{
    private static readonly string _oAuthUrl = "https://slack.com/oauth/authorize";
    private static readonly string _oAuthTokenUrl = "https://slack.com/api/oauth.access";
    private static readonly string _oAuthUserDetailsUrl = "https://slack.com/api/auth.test";
    private static readonly string _redirectUrl = CONSTS.GARVOVEX_REDIRECT_URL_v2;
    /// <summary>
    /// Comma-separated read scopes, URL-encoded into the authorize URL by GetOAuthInfo.
    /// </summary>
    private static readonly string _scope = "channels:history,groups:history,im:history,mpim:history,channels:read,groups:read,im:read,mpim:read,users.profile:read,users:read,reactions:read";
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly IAPIUsageTracker _tracker;

    public bool PreventEmbeddingTokenInRequestUrl => false;

    public SlackOAuth2(string clientId, string clientSecret, IAPIUsageTracker tracker)
    {
        _tracker = tracker;
        _clientId = clientId;
        _clientSecret = clientSecret;
    }

    public OAuth2MetaData GetMetaData()
    {
        // UsesRefreshToken comes from whether this instance also implements
        // IOAuth2ImplementationRefreshToken, rather than being set directly.
        return new OAuth2MetaData
        {
            ClientID = _clientId,
            PreventEmbeddingTokenInRequestUrl = this.PreventEmbeddingTokenInRequestUrl,
            RedirectURL = _redirectUrl,
            Scope = string.Empty,
            UsesRefreshToken = this is IOAuth2ImplementationRefreshToken
        };
    }

    /// <summary>
    /// Lists every endpoint the flow touches, including the redirect URL.
    /// </summary>
    public List<string> GetOAuthUrls()
    {
        return new List<string>
        {
            _oAuthUrl,
            _oAuthTokenUrl,
            _oAuthUserDetailsUrl,
            _redirectUrl
        };
    }

    public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state)
    {
        // state is appended as given, without encoding, so the caller must pass a URL-safe value.
        return new OAuth2LoginScreenInfo(usePopup, _oAuthUrl + "?client_id=" + Web.UrlEncode(_clientId) + "&scope=" + Web.UrlEncode(_scope) + "&redirect_uri=" + Web.UrlEncode(_redirectUrl) + "&response_type=code&approval_prompt=force" + "&state=" + state);
    }

    /// <summary>
    /// access_token appears in GetUserName's query string and client_secret in the token request
    /// body.
    /// </summary>
    public string[] GetSensitiveUrlParams()
    {
        return new string[] { "access_token", "client_secret" };
    }

    public bool SupportsStateVerification => true;

    /// <summary>
    /// The redirect carries only a code, which ConvertCodeToToken must exchange.
    /// </summary>
    public bool HasTokenInRedirect => false;

    public OAuth2Token ConvertCodeToToken(string code)
    {

        var paramsString = new StringBuilder();
        paramsString.Append("client_id=" + _clientId);
        paramsString.Append("&client_secret=" + _clientSecret);
        paramsString.Append("&code=" + code);
        paramsString.Append("&redirect_uri=" + Web.UrlEncode(_redirectUrl));


        var startTime = DateTime.Now;
        var responseJson = Web.HttpWebRequestPost(_oAuthTokenUrl, paramsString.ToString(), "application/x-www-form-urlencoded", null);
        _tracker.TrackAPICall(startTime, TrackingInfo.Operation("ConvertCodeToToken", null));

        var token = Json.FromJson<SlackOAuthToken>(responseJson);
        // ok is read as a string, so any value other than "true", including null when the field is
        // absent, throws with the raw response as the message.
        if (token.ok != "true")
        {
            throw new APIConnectorException(responseJson, this);
        }

        // If this second call fails, GetUserName throws and no token is returned, even though the
        // exchange succeeded.
        var tokenDisplay = "User: " + GetUserName(token.access_token);
        return new OAuth2Token
        {
            access_token = token.access_token,
            ExtraInfoForUI = tokenDisplay,
            user_id = token.user_id
        };
    }

    private string GetUserName(string access_token)
    {
        try
        {
            var startTime = DateTime.Now;
            var responseJson = Web.HttpWebRequestGet(_oAuthUserDetailsUrl + "?token=" + access_token, null);
            _tracker.TrackAPICall(startTime, TrackingInfo.Operation("GetUserName", null));

            var responseXml = Json.JsonToXml(responseJson, "root");
            // The JSON is converted to XML under a root element, so the user field becomes the
            // root/user node.
            return responseXml.SelectSingleNode("//root/user").InnerText;
        }
        catch (Exception ex)
        {
            // Any failure is rewrapped with only its message, including a missing user node, where
            // InnerText on a null node throws.
            throw new APIConnectorException(ex.Message, this);
        }
    }

    /// <summary>
    /// These hooks are left empty because the class holds no state that changes per flow.
    /// </summary>
    public void OnOAuthFlowStarting()
    {
    }

    public void OnOAuthFlowFinished()
    {
    }

    /// <summary>
    /// Matches the token endpoint's JSON response, and ConvertCodeToToken reads only these fields.
    /// </summary>
    private class SlackOAuthToken
    {
        public string ok { get; set; }
        public string access_token { get; set; }
        public string user_id { get; set; }
    }
}
