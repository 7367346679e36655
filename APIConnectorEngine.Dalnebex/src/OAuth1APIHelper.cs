/*
 * Sends OAuth1-signed HTTP requests. The string overload of MakeRequest splits the query off the
 * URL into a parameter dictionary and passes it to the dictionary overload. That overload refuses
 * localhost unless allowed, has the IOAuth1Implementation build and sign the request, and fills in
 * a missing content type. It then wraps the response and records the call with the usage tracker,
 * whether or not the request fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// Runs requests that the OAuth1 implementation signs, and tracks each call. Non-2xx statuses
	/// throw WebException.
	/// </summary>
	public class OAuth1APIHelper : IOAuth1APIHelper
	{
		private readonly IOAuth1Implementation _implementation;
		private readonly IAPIUsageTracker _tracker;
		/// <summary>
		/// When false, MakeRequest refuses URLs that point at localhost.
		/// </summary>
		private readonly bool _allowLocalHostAccess;

		public OAuth1APIHelper(IOAuth1Implementation implementation, IAPIUsageTracker tracker, bool allowLocalHostAccess = false)
		{
			_implementation = implementation;
			_tracker = tracker;
			_allowLocalHostAccess = allowLocalHostAccess;
		}

		/// <summary>
		/// The query parameters of the URL are decoded ('+' as a space) and signed as RFC 5849 asks.
		/// </summary>
		public IHttpHelperBasicResponse MakeRequest(eHTTPMethod method, string urlWithQueryParams, string token, string tokenSecret,
			string enclosedEntityEgPost, string contentType, TrackingInfo trackingInfo)
		{
			var parameters = new Dictionary<string, string>();
			string baseUrl = urlWithQueryParams;
			int q = urlWithQueryParams.IndexOf('?');
			if (q >= 0)
			{
				baseUrl = urlWithQueryParams.Substring(0, q);
				var query = Web.ParseQueryString(urlWithQueryParams.Substring(q + 1), true);
				foreach (string key in query.AllKeys)
					parameters[key] = query[key];
			}
			return MakeRequest(method, baseUrl, token, tokenSecret, parameters, enclosedEntityEgPost, contentType, trackingInfo);
		}

		public IHttpHelperBasicResponse MakeRequest(eHTTPMethod method, string urlWithoutQueryParams, string token, string tokenSecret,
			IDictionary<string, string> unencodedUrlParams, string enclosedEntityEgPost, string contentType, TrackingInfo trackingInfo)
		{
			// The check runs before the try, so a refused URL throws without being tracked as a
			// call.
			if (!_allowLocalHostAccess && Web.IsUriLocalHost(urlWithoutQueryParams))
				throw new APIConnectorException("Access to localhost is denied: " + urlWithoutQueryParams, this);

			// This start time goes to the tracker, so building and signing the request fall inside
			// the tracked call.
			var start = DateTime.Now;
			try
			{
				// A null dictionary becomes an empty one, so the implementation always gets a
				// collection of parameters to sign.
				var request = _implementation.CreateRequest(HttpHelper.Verb(method), urlWithoutQueryParams,
					unencodedUrlParams ?? new Dictionary<string, string>(), enclosedEntityEgPost, token, tokenSecret);
				// The implementation sets the type itself when it writes a body.
				if (!string.IsNullOrEmpty(contentType) && string.IsNullOrEmpty(request.ContentType))
					request.ContentType = contentType;
				// The request's cookie container is handed on with the response.
				return new HttpHelperBasicResponse(request.GetResponse(), request.CookieContainer);
			}
			finally
			{
				// Runs in finally, so calls that throw are tracked too; with a null tracker
				// nothing is recorded.
				_tracker?.TrackAPICall(start, trackingInfo);
			}
		}
	}
}
