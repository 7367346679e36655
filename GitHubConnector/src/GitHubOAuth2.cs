/*
 * Runs GitHub's OAuth2 code flow for the connector. GetOAuthInfo builds the authorize URL from the
 * client id, redirect page, scope and the caller's state. ConvertCodeToToken then posts the
 * returned code with the client secret to the token endpoint and reads the token from the JSON
 * answer. It makes a second call with that token to fetch the signed-in user, who labels the token
 * for the UI. Both HTTP calls are timed and reported to the usage tracker, and the metadata
 * declares that no refresh token is used.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Text;

namespace GitHubConnector
{
	/// <summary>
	/// GitHub's OAuth2 web flow: the user signs in at github.com, the code comes back to the redirect page and is
	/// exchanged for a token that does not expire (no refresh token).
	/// </summary>
	internal class GitHubOAuth2 : IOAuth2Implementation
	{
		private static readonly string _oAuthUrl = "https://github.com/login/oauth/authorize";
		private static readonly string _oAuthTokenUrl = "https://github.com/login/oauth/access_token";
		private static readonly string _oAuthUserDetailsUrl = "https://api.github.com/user";
		/// <summary>
		/// The same redirect value goes into both the authorize URL and the token POST, so both
		/// read this one field.
		/// </summary>
		private static readonly string _redirectUrl = CONSTS.GARVOVEX_REDIRECT_URL_v2;
		/// <summary>
		/// Two scopes separated by a space; GetOAuthInfo sends them encoded together as one scope
		/// parameter.
		/// </summary>
		private static readonly string _scope = "repo read:org";
		private readonly string _clientId;
		private readonly string _clientSecret;
		private readonly IAPIUsageTracker _tracker;

		public bool PreventEmbeddingTokenInRequestUrl => false;

		public GitHubOAuth2(string clientId, string clientSecret, IAPIUsageTracker tracker)
		{
			_clientId = clientId;
			_clientSecret = clientSecret;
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
			// Every address the flow touches, including the redirect page that receives the code.
			return new List<string> { _oAuthUrl, _oAuthTokenUrl, _oAuthUserDetailsUrl, _redirectUrl };
		}

		public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state)
		{
			// The state is passed through only URL-encoded, so the value that comes back on the
			// redirect can be compared with it, as SupportsStateVerification promises.
			return new OAuth2LoginScreenInfo(usePopup, _oAuthUrl + "?client_id=" + Web.UrlEncode(_clientId)
				+ "&redirect_uri=" + Web.UrlEncode(_redirectUrl)
				+ "&scope=" + Web.UrlEncode(_scope)
				+ "&state=" + Web.UrlEncode(state));
		}

		public string[] GetSensitiveUrlParams()
		{
			// Parameter names whose values are secret: the client secret sent by
			// ConvertCodeToToken and the access token it gets back.
			return new[] { "access_token", "client_secret" };
		}

		public bool SupportsStateVerification => true;

		/// <summary>
		/// The redirect carries a code, not a token, so ConvertCodeToToken has to run before any
		/// API call.
		/// </summary>
		public bool HasTokenInRedirect => false;

		public OAuth2Token ConvertCodeToToken(string code)
		{
			// A form body built like a query string; each value is URL-encoded so that an & or =
			// inside the code or secret cannot split a field.
			var sb = new StringBuilder();
			sb.Append("client_id=" + Web.UrlEncode(_clientId));
			sb.Append("&client_secret=" + Web.UrlEncode(_clientSecret));
			sb.Append("&code=" + Web.UrlEncode(code));
			sb.Append("&redirect_uri=" + Web.UrlEncode(_redirectUrl));

			// Taken before the POST so that the tracked duration covers the whole request.
			var start = DateTime.Now;
			// GitHub answers in JSON only when asked to; otherwise it sends a form-encoded body.
			var json = Web.HttpWebRequestPost(_oAuthTokenUrl, sb.ToString(), "application/x-www-form-urlencoded", "application/json");
			_tracker.TrackAPICall(start, TrackingInfo.Operation("ConvertCodeToToken"));

			// A refused code still comes back as 200, with error and error_description instead of a token.
			var token = Json.FromJson<GitHubOAuthToken>(json);
			// A missing or empty token means the code was refused; the message is GitHub's
			// description, or the raw body when there is none.
			if (string.IsNullOrEmpty(token.access_token))
			{
				throw new APIConnectorException(token.error_description ?? json, this);
			}

			// Uses the fresh token at once: login becomes the UI text and id becomes user_id.
			var user = GetUser(token.access_token);
			return new OAuth2Token
			{
				access_token = token.access_token,
				ExtraInfoForUI = "User: " + user.login,
				user_id = user.id
			};
		}

		private GitHubUser GetUser(string accessToken)
		{
			var start = DateTime.Now;
			// GitHub's "token" scheme in the Authorization header carries the access token for
			// this call.
			var json = Web.HttpWebRequestGet(_oAuthUserDetailsUrl, "application/json", req => req.Headers["Authorization"] = "token " + accessToken);
			_tracker.TrackAPICall(start, TrackingInfo.Operation("GetUser"));
			return Json.FromJson<GitHubUser>(json);
		}

		public void OnOAuthFlowStarting()
		{
		}

		public void OnOAuthFlowFinished()
		{
		}

		/// <summary>
		/// Property names are lowercase to match the JSON keys of the token answer.
		/// </summary>
		private class GitHubOAuthToken
		{
			public string access_token { get; set; }
			public string error { get; set; }
			public string error_description { get; set; }
		}

		/// <summary>
		/// Only the two user fields that ConvertCodeToToken copies are declared.
		/// </summary>
		private class GitHubUser
		{
			public string login { get; set; }
			public string id { get; set; }
		}
	}
}
