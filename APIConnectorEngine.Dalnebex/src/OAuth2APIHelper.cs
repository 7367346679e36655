using System;
using System.Net;
using System.Threading;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// Sends requests through an IHttpHelper with an OAuth2 access token, by default in an
	/// "Authorization: Bearer" header, and tracks each call.
	/// </summary>
	public class OAuth2APIHelper : IOAuth2APIHelper
	{
		private readonly IHttpHelper _httpHelper;
		private readonly IAPIUsageTracker _tracker;
		/// <summary>
		/// The token of the call in progress on this thread; the ConfigureRequest handler reads it,
		/// so the caller's state reaches its own handlers unchanged.
		/// </summary>
		private readonly ThreadLocal<string> _currentToken = new ThreadLocal<string>();

		private eOAuth2AccessTokenPlacement _placement = eOAuth2AccessTokenPlacement.BearerHeader;
		private string _urlParameterName = "access_token";

		public OAuth2APIHelper(IHttpHelper httpHelper, IAPIUsageTracker tracker)
		{
			_httpHelper = httpHelper;
			_tracker = tracker;
			// Subscribed first, so the caller's handlers run after the token header is set.
			_httpHelper.ConfigureRequest += AddTokenHeader;
		}

		public IHttpHelper UnderlyingHttpHelper => _httpHelper;

		/// <summary>
		/// Handlers are added to the underlying IHttpHelper.
		/// </summary>
		public event EventHandler<HttpHelperBeforeRequestEventArgs> ConfigureRequest
		{
			add => _httpHelper.ConfigureRequest += value;
			remove => _httpHelper.ConfigureRequest -= value;
		}

		/// <summary>
		/// BearerHeader and tokenHeader put the token in the Authorization header ("Bearer t" or
		/// "token t"); every other placement adds it to the URL as parameterNameForUrl=t.
		/// </summary>
		public void SetAccessTokenMode(eOAuth2AccessTokenPlacement accessTokenMode, string parameterNameForUrl = "access_token")
		{
			_placement = accessTokenMode;
			_urlParameterName = string.IsNullOrEmpty(parameterNameForUrl) ? "access_token" : parameterNameForUrl;
		}

		/// <summary>
		/// Whether the token goes in the URL; the refresh helper refuses it when the provider forbids it.
		/// </summary>
		protected virtual bool TokenGoesInUrl
			=> _placement != eOAuth2AccessTokenPlacement.BearerHeader && _placement != eOAuth2AccessTokenPlacement.tokenHeader;

		public IHttpHelperBasicResponse GetWithAccessToken(string url, string accessToken, TrackingInfo trackingInfo)
			=> Request(eHTTPMethod.GET, url, accessToken, null, null, null, trackingInfo);

		public IHttpHelperBasicResponse RequestWithAccessToken(eHTTPMethod method, string url, string accessToken, TrackingInfo trackingInfo)
			=> Request(method, url, accessToken, null, null, null, trackingInfo);

		public IHttpHelperBasicResponse RequestWithAccessToken(eHTTPMethod method, string url, string accessToken, object enclosedEntity, object state, TrackingInfo trackingInfo)
			=> Request(method, url, accessToken, enclosedEntity, state, null, trackingInfo);

		/// <summary>
		/// One tracked call, however it ends.
		/// </summary>
		protected IHttpHelperBasicResponse Request(eHTTPMethod method, string url, string accessToken, object enclosedEntity, object state, HttpCallConfig callConfig, TrackingInfo trackingInfo)
		{
			var start = DateTime.Now;
			var previous = _currentToken.Value;
			bool inUrl = TokenGoesInUrl;
			_currentToken.Value = inUrl ? null : accessToken;
			try
			{
				var urlToCall = inUrl ? AddQueryParameter(url, _urlParameterName, accessToken) : url;
				return _httpHelper.MakeRequest(method, urlToCall, enclosedEntity, state, callConfig);
			}
			finally
			{
				_currentToken.Value = previous;
				_tracker?.TrackAPICall(start, trackingInfo);
			}
		}

		private void AddTokenHeader(object sender, HttpHelperBeforeRequestEventArgs e)
		{
			var token = _currentToken.Value;
			if (token == null)
				return;
			string scheme = _placement == eOAuth2AccessTokenPlacement.tokenHeader ? "token " : "Bearer ";
			e.WebRequest.Headers[HttpRequestHeader.Authorization] = scheme + token;
		}

		/// <summary>
		/// Adds name=value (encoded) to the query, before any #fragment.
		/// </summary>
		private static string AddQueryParameter(string url, string name, string value)
		{
			string fragment = "";
			int hash = url.IndexOf('#');
			if (hash >= 0)
			{
				fragment = url.Substring(hash);
				url = url.Substring(0, hash);
			}
			string separator = url.Contains("?") ? (url.EndsWith("?") || url.EndsWith("&") ? "" : "&") : "?";
			return url + separator + Web.UrlEncode(name) + "=" + Web.UrlEncode(value) + fragment;
		}
	}
}
