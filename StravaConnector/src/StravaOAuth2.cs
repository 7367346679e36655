/*
 * Implements the Strava OAuth2 authorization-code flow for a connector. It builds the login URL,
 * then trades the returned code, and later a refresh token, for tokens by form-encoded POSTs to
 * the token endpoint. Both exchanges use the client credentials given at construction and time the
 * call through the usage tracker. They map the JSON reply through the private StravaOAuthToken and
 * Athlete shapes into an OAuth2Token, turning the absolute expiry time into seconds remaining.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Text;
using APIConnectorInterfaces.Helpers;

namespace StravaConnector
{
	class StravaOAuth2 : IOAuth2ImplementationRefreshToken
	{
		private static readonly string _oAuthUrl = "https://www.strava.com/oauth/authorize";
		private static readonly string _oAuthTokenUrl = "https://www.strava.com/oauth/token";
		private static readonly string _oAuthUserDetailsUrl = "https://www.strava.com/api/v3/athlete";
		private static readonly string _redirectUrl = APIConnectorInterfaces.CONSTS.GARVOVEX_REDIRECT_URL_v2;
		/// <summary>
		/// Comma-separated scope list, passed raw in the metadata but URL-encoded once when placed
		/// in the login URL.
		/// </summary>
		private static readonly string _scopes = "read_all,profile:read_all,activity:read_all";

		private readonly string _clientId;
		private readonly string _clientSecret;
		private readonly IAPIUsageTracker _tracker;

		public bool PreventEmbeddingTokenInRequestUrl => false;

		public StravaOAuth2(string clientId, string clientSecret, IAPIUsageTracker tracker)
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
				Scope = _scopes,
				UsesRefreshToken = false,
			};
		}

		public List<string> GetOAuthUrls()
		{
			return new List<string>() { _oAuthUrl, _oAuthTokenUrl, _oAuthUserDetailsUrl, _redirectUrl };
		}

		public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state)
		{
			// The caller's state value is echoed back on the redirect, which is what
			// SupportsStateVerification relies on; approval_prompt=force makes the user see the
			// consent screen every time.
			return new OAuth2LoginScreenInfo(usePopup
				, _oAuthUrl + "?client_id=" + Web.UrlEncode(_clientId)
				+ "&redirect_uri=" + Web.UrlEncode(_redirectUrl)
				+ "&response_type=code"
				+ "&approval_prompt=force"
				+ "&scope=" + Web.UrlEncode(_scopes)
				+ "&state=" + Web.UrlEncode(state));
		}

		/// <summary>
		/// Both names identify values that carry secrets in this flow, the token itself and the
		/// client secret sent in token requests.
		/// </summary>
		public string[] GetSensitiveUrlParams()
		{
			return new[] { "access_token", "client_secret" };
		}

		public bool SupportsStateVerification => true;

		/// <summary>
		/// The redirect carries only an authorization code, so the token must come from
		/// ConvertCodeToToken.
		/// </summary>
		public bool HasTokenInRedirect => false;

		public OAuth2Token ConvertCodeToToken(string code)
		{
			var sb = new StringBuilder();
			sb.Append("client_id=" + Web.UrlEncode(_clientId));
			sb.Append("&client_secret=" + Web.UrlEncode(_clientSecret));
			sb.Append("&code=" + Web.UrlEncode(code));
			sb.Append("&grant_type=authorization_code");

			// The tracker is reached only if the POST returns; an exception from the request skips
			// it.
			var start = DateTime.Now;
			var jsonstring = Web.HttpWebRequestPost(_oAuthTokenUrl, sb.ToString(), "application/x-www-form-urlencoded");
			_tracker.TrackAPICall(start, TrackingInfo.Operation("ConvertCodeToToken"));

			// If the reply has no athlete object, user_id is null and the UI text degrades to
			// "User:" followed by two spaces.
			var token = Json.FromJson<StravaOAuthToken>(jsonstring);
			return new OAuth2Token()
			{
				access_token = token.access_token,
				refresh_token = token.refresh_token,
				expires_in_seconds = ExpiresInSeconds(token.expires_at),
				ExtraInfoForUI = "User: " + token.athlete?.firstname + " " + token.athlete?.lastname,
				user_id = token.athlete?.id

			};
		}

		public void OnOAuthFlowStarting()
		{
		}

		public void OnOAuthFlowFinished()
		{
		}

		public OAuth2Token RefreshAccessToken(string refresh_token)
		{
			var sb = new StringBuilder();
			sb.Append("client_id=" + Web.UrlEncode(_clientId));
			sb.Append("&client_secret=" + Web.UrlEncode(_clientSecret));
			sb.Append("&grant_type=refresh_token");
			sb.Append("&refresh_token=" + Web.UrlEncode(refresh_token));

			var start = DateTime.Now;
			var jsonstring = Web.HttpWebRequestPost(_oAuthTokenUrl, sb.ToString(), "application/x-www-form-urlencoded");
			_tracker.TrackAPICall(start, TrackingInfo.Operation("RefreshAccessToken"));

			// A refresh reply's athlete data is ignored, so user details are set only at the first
			// code exchange.
			var token = Json.FromJson<StravaOAuthToken>(jsonstring);
			return new OAuth2Token()
			{
				access_token = token.access_token,
				refresh_token = token.refresh_token,
				expires_in_seconds = ExpiresInSeconds(token.expires_at),
			};
		}

		/// <summary>
		/// Example: an expires_at 21600 seconds after now gives about 21600; a null, non-numeric,
		/// past or current value reaches the throw instead of returning zero or a negative.
		/// </summary>
		private int ExpiresInSeconds(string expiresAtString)
		{

			long epoch = 0;
			if (long.TryParse(expiresAtString, out epoch))	// seconds from 1/1/1970 epoch
			{
				var issued = UnixTime.ConvertFromUnixTimeToUtc(epoch).ToLocalTime();	//DateTime encoded in token
				var now = DateTime.Now.ToLocalTime();
				var expires = (int)(issued - now).TotalSeconds;
				if (expires > 0)
				{
					return expires;
				}
			}

			throw new APIConnectorInterfaces.Exceptions.APIConnectorException("Could not get token expiry time.", this);
		}

		private class StravaOAuthToken
		{
			public string access_token { get; set; }

			public string refresh_token { get; set; }

			public string expires_at { get; set; }

			public Athlete athlete { get; set; }
		}

		private class Athlete
		{
			public string id { get; set; }
			public string firstname { get; set; }
			public string lastname { get; set; }
		}
	}
}
