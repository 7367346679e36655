using System;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// OAuth2 requests made with a refresh token: the access token is taken from the cache while it
	/// is valid and refreshed through the provider otherwise. A 401 on a cached token refreshes it
	/// and repeats the request once.
	/// </summary>
	public class OAuth2WithRefreshTokenAPIHelper : OAuth2APIHelper, IOAuth2WithRefreshTokenAPIHelper
	{
		/// <summary>
		/// Lifetime assumed when the provider does not say how long a token lasts.
		/// </summary>
		private static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(30);
		/// <summary>
		/// Tokens are treated as expired this long before the provider's expiry (at most a tenth of
		/// the lifetime).
		/// </summary>
		private static readonly TimeSpan ExpiryMargin = TimeSpan.FromSeconds(60);

		private readonly IOAuth2ImplementationRefreshToken _implementation;
		private readonly IOAuth2AccessTokenCachingService _cache;
		private readonly object _refreshLock = new object();

		public OAuth2WithRefreshTokenAPIHelper(IOAuth2ImplementationRefreshToken implementation, IHttpHelper httpHelper,
			IOAuth2AccessTokenCachingService cache, IAPIUsageTracker tracker)
			: base(httpHelper, tracker)
		{
			_implementation = implementation;
			_cache = cache;
		}

		protected override bool TokenGoesInUrl => base.TokenGoesInUrl && !_implementation.PreventEmbeddingTokenInRequestUrl;

		/// <summary>
		/// The cached token unless it has expired (a token without expiry never does) or
		/// forceRefresh is set; otherwise a new one from the provider, which is cached.
		/// </summary>
		public CachedOAuth2AccessToken GetCurrentToken(string refresh_token, bool forceRefresh = false)
			=> GetCurrentToken(refresh_token, forceRefresh, out _);

		private CachedOAuth2AccessToken GetCurrentToken(string refresh_token, bool forceRefresh, out bool fromCache)
		{
			fromCache = false;
			if (string.IsNullOrEmpty(refresh_token))
				throw new APIConnectorException("No refresh token given; the connector needs to be authenticated again.", this);

			string key = CacheKey(refresh_token);
			lock (_refreshLock)
			{
				if (!forceRefresh)
				{
					var cached = _cache.Get(key);
					fromCache = cached != null && !string.IsNullOrEmpty(cached.AccessToken) && (!cached.Expires.HasValue || DateTime.Now < cached.Expires.Value);
					if (fromCache)
						return cached;
				}

				var token = _implementation.RefreshAccessToken(refresh_token);
				if (token == null || string.IsNullOrEmpty(token.access_token))
					throw new APIConnectorException("The provider returned no access token for the refresh token.", this);

				var now = DateTime.Now;
				var fresh = new CachedOAuth2AccessToken
				{
					AccessToken = token.access_token,
					Expires = now + Lifetime(token.expires_in_seconds),
					Notes = "Refreshed " + now.EXT_ToStringInvariant(APIConnectorInterfaces.CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING)
				};
				_cache.Save(key, fresh);
				return fresh;
			}
		}

		private static TimeSpan Lifetime(int? expiresInSeconds)
		{
			if (!expiresInSeconds.HasValue || expiresInSeconds.Value <= 0)
				return DefaultLifetime;
			var lifetime = TimeSpan.FromSeconds(expiresInSeconds.Value);
			var margin = TimeSpan.FromTicks(Math.Min(ExpiryMargin.Ticks, lifetime.Ticks / 10));
			return lifetime - margin;
		}

		/// <summary>
		/// A hash, so the refresh token itself is not used as a key.
		/// </summary>
		private string CacheKey(string refreshToken)
			=> "oauth2-access-" + Util.Sha1HashNotSecure(_implementation.GetType().FullName + "|" + refreshToken);

		public IHttpHelperBasicResponse GetWithRefreshToken(string url, string refresh_token, TrackingInfo trackingInfo)
			=> MakeRequestWithRefreshToken(eHTTPMethod.GET, url, refresh_token, null, null, null, trackingInfo);

		public IHttpHelperBasicResponse HeadWithRefreshToken(string url, string refresh_token, TrackingInfo trackingInfo)
			=> MakeRequestWithRefreshToken(eHTTPMethod.HEAD, url, refresh_token, null, null, null, trackingInfo);

		public IHttpHelperBasicResponse DeleteWithRefreshToken(string url, string refresh_token, TrackingInfo trackingInfo)
			=> MakeRequestWithRefreshToken(eHTTPMethod.DELETE, url, refresh_token, null, null, null, trackingInfo);

		public IHttpHelperBasicResponse MakeRequestWithRefreshToken(eHTTPMethod method, string url, string refresh_token, TrackingInfo trackingInfo)
			=> MakeRequestWithRefreshToken(method, url, refresh_token, null, null, null, trackingInfo);

		public IHttpHelperBasicResponse MakeRequestWithRefreshToken(eHTTPMethod method, string url, string refresh_token, object enclosedEntity, object state, TrackingInfo trackingInfo)
			=> MakeRequestWithRefreshToken(method, url, refresh_token, enclosedEntity, state, null, trackingInfo);

		public IHttpHelperBasicResponse MakeRequestWithRefreshToken(eHTTPMethod method, string url, string refresh_token, object enclosedEntity, object state, HttpCallConfig callConfig, TrackingInfo trackingInfo)
		{
			var token = GetCurrentToken(refresh_token, false, out bool fromCache);
			try
			{
				return Request(method, url, token.AccessToken, enclosedEntity, state, callConfig, trackingInfo);
			}
			catch (Exception ex) when (fromCache && WebExceptionDetails.FindAndParseWebException(ex)?.StatusCode == 401)
			{
				// The cached token may have been revoked before its expiry: one retry with a new one.
				var fresh = GetCurrentToken(refresh_token, true);
				return Request(method, url, fresh.AccessToken, enclosedEntity, state, callConfig, trackingInfo);
			}
		}
	}
}
