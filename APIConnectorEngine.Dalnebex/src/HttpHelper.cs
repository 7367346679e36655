using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// This class is a replacement for using WebRequest directly.
	/// </summary>
	public class HttpHelper : IHttpHelper
	{
		private readonly ILogger _logger;
		private readonly HttpCallConfig _defaultCallConfig;
		/// <summary>
		/// Upper bound on attempts whatever the strategy says: at most 6 requests, the last of
		/// which is never retried.
		/// </summary>
		private readonly int _maxTries = 6;

		private readonly bool _allowLocalHostAccess;

		private Func<IRetryWebRequestStrategy> _createRetryStrategy;

		/// <param name="logFinalErrorInternally">
		/// Certain callers (e.g. Connectors making nested calls) will want to be able to set this to FALSE (so they can use some smarter logging further up the hierachy).
		/// 
		/// Bool can be overridden per call using a HttpCallConfig
		/// { MakeRequest(.., callConfig: new HttpCallConfig {LogFinalErrorInternally = true}) }
		///
		/// </param>
		/// <param name="allowLocalHostAccess">Without it, requests to this machine (see Web.IsUriLocalHost) are refused.</param>
		public HttpHelper(ILogger logger, bool logFinalErrorInternally, bool allowLocalHostAccess = false)
		{
			_logger = logger;
			_allowLocalHostAccess = allowLocalHostAccess;
			_defaultCallConfig = new HttpCallConfig(logFinalErrorInternally);
			// Without SetRetryStrategy or SetWaitRetryStrategy a failure is not retried.
			_createRetryStrategy = DontRetry.DONT_RETRY_FUNC;
		}

		public event EventHandler<HttpHelperBeforeRequestEventArgs> ConfigureRequest;

		public void SetRetryStrategy(Func<IRetryWebRequestStrategy> getStrategy) => _createRetryStrategy = getStrategy;

		public void SetWaitRetryStrategy(int[]? retryWaits = null)
			=> _createRetryStrategy = () => new WaitRetryStrategy(retryWaits, 500);

		string IHttpHelper.Get(string url)
			=> ((IHttpHelper)this).Get(url, null!);

		string IHttpHelper.Post(string url, string postData)
			=> ((IHttpHelper)this).Post(url, postData, null!);

		string IHttpHelper.Get(string url, object state)
			=> MakeRequestWithRetries(eHTTPMethod.GET, url, "", state, null).ReadString(null!);

		string IHttpHelper.Post(string url, string postData, object state)
			=> MakeRequestWithRetries(eHTTPMethod.POST, url, postData, state, null).ReadString(null!);
		
		IHttpHelperBasicResponse IHttpHelper.MakeRequest(eHTTPMethod method, string url, object enclosedEntityStringOrByteArray, object state, HttpCallConfig callConfig)
			=> MakeRequestWithRetries(method, url, enclosedEntityStringOrByteArray, state, callConfig);
		
		private IHttpHelperBasicResponse MakeRequestWithRetries(eHTTPMethod method, string url, object postData, object state, HttpCallConfig callConfig)
		{
			// A per-call config overrides only the constructor's choice about logging the final
			// error.
			var callConfigToUse = callConfig ?? _defaultCallConfig;

			if (!_allowLocalHostAccess && Web.IsUriLocalHost(url))
				throw new APIConnectorException("Access to localhost is denied: " + StringHelpers.CensorCommonSensitiveUrlParams(url), this);

			// One strategy instance for all attempts of this call, so it can count attempts or
			// lengthen its waits.
			var strategy = _createRetryStrategy();
			for (var i = 0; i < _maxTries; i++)
			{
				var attemptNumber = i + 1;
				// We add attemptNumber (starts from 1!) to the logs so we don't need to use 'i' later on.

				var sw = new Stopwatch();
				try
				{
					sw.Start();

					var resp = MakeRequest(method, url, postData, state, attemptNumber);
					return resp;
				}
				catch (Exception ex)
				{
					var responseTime = sw.Elapsed.TotalMilliseconds;
					var webExEd = WebExceptionDetails.FindAndParseWebException(ex);
					// Only failures from which web exception details can be extracted are
					// candidates for retry; any other exception is rethrown unchanged on the first
					// attempt.
					if (webExEd == null)
						throw; // Not a retryable error i.e. not a WebException with details that we can use for such a decision

					var isLastAttempt = (i == _maxTries - 1);

					var retryDecision = false;
					if (!isLastAttempt)
					{
						try
						{
							retryDecision = strategy.ShouldRetry(sw.Elapsed, ex);
							_logger.Trace(this, $"{strategy.GetType().Name} returned shouldRetry={retryDecision} for {webExEd.GetAsSummaryString(", ", false)}.");
						}
						catch (Exception strategyEx)
						{
							// Try to wrap this up nicely...
							_logger.Warn(this, strategyEx, $"{strategy.GetType().Name} errored for {webExEd.GetAsSummaryString(", ", false)}.");
							// A failing strategy counts as "don't retry", so its own exception
							// never replaces the request error.
							retryDecision = false;
						}
					}

					var attemptMessage = $"Failed on attempt {attemptNumber} to {Verb(method)}.";
					if (isLastAttempt || !retryDecision)
					{
						if (callConfigToUse.LogFinalErrorInternally)
						{
							var thisMsg = attemptMessage + " " + webExEd.GetAsSummaryString(", ", false);
							_logger.Error(this, ex, thisMsg, GetAdditionalInfo(webExEd, attemptNumber, url, method, responseTime));
						}

						// Thrown even when internal logging is off, so callers can log it with
						// their own context.
						throw new APIConnectorException($"{attemptMessage} ({ex.Message})", this, ex, GetAdditionalInfo(webExEd, attemptNumber, url, method, responseTime));
					}

					var errMsg = attemptMessage + " Will try again. " + webExEd.GetAsSummaryString(", ", false);
					_logger.Warn(this, ex, errMsg, GetAdditionalInfo(webExEd, attemptNumber, url, method, responseTime));
				}
			}

			// Reachable only if the loop ends without returning or throwing, which the
			// last-attempt branch prevents.
			var finalErrorDetails = new AdditionalInfo()
				.Add("url", StringHelpers.CensorCommonSensitiveUrlParams(url))
				.Add("method", Verb(method));

			throw new APIConnectorException("THIS SHOULD NEVER BE REACHED: Failed on all attempts to " + Verb(method), this, finalErrorDetails);
		}

		private AdditionalInfo GetAdditionalInfo(WebExceptionDetails wed, int currentAttempt, string url, eHTTPMethod method, double responseTime)
		{
			var errorDetails = new AdditionalInfo()
				.Add("attempt", currentAttempt)
				.Add("maxAttempts", _maxTries)
				.Add("StatusCode", wed.StatusCode.HasValue ? wed.StatusCode.Value.ToString() : "NULL")
				.Add("url", StringHelpers.CensorCommonSensitiveUrlParams(url))
				.Add("method", Verb(method))
				.Add("responseTime", Parsing.FormatToPointDecimal(responseTime));

			errorDetails.Add("responseContentType", wed.ContentType);

			// Sensitive headers are dropped by a letter-only name comparison, so case or
			// punctuation variants of a listed name are also left out of the logs.
			foreach (var header in wed.Headers)
				if (!CONSTS.SENSITIVE_HTTP_HEADERS.Any(a => MyExtensions.EXT_AreSameLetters(a, header.Key)))
					errorDetails.Add("HTTPHeader_" + header.Key, header.Value);
			return errorDetails;
		}

		/// <summary>
		/// The method's name, for the request line and messages. Not method.ToString(): eHTTPMethod has aliases
		/// (DEFAULT_GET, DEFAULT_POST), and an alias may print in place of GET or POST.
		/// </summary>
		internal static string Verb(eHTTPMethod method)
		{
			switch (method)
			{
				case eHTTPMethod.POST: return "POST";
				case eHTTPMethod.GET: return "GET";
				case eHTTPMethod.PUT: return "PUT";
				case eHTTPMethod.DELETE: return "DELETE";
				case eHTTPMethod.FILE: return "FILE";
				case eHTTPMethod.PATCH: return "PATCH";
				case eHTTPMethod.HEAD: return "HEAD";
				default: return method.ToString();
			}
		}

		/// <param name="url">to visit</param>
		/// <param name="method">GET</param>
		/// <param name="postData">optional data to transmit to webserver</param>
		/// <param name="state">Put anything in here to be passed to the ConfigureRequest handlers</param>
		/// <param name="attempt">attempt number, starting from 1</param>
		private IHttpHelperBasicResponse MakeRequest(eHTTPMethod method, string url, object postData, object state, int attempt)
		{
			var request = Web.CreateWebRequestWithProxyAndOtherDefaults(url);
			// Handlers run before the method is set and before any body is written, and they get
			// the attempt number, so they can change the request for each retry.
			ConfigureWebRequest(request, state, attempt);

			request.Method = Verb(method);

			if (Injected.ApiRequestInterceptor != null)
			{
				// A non-null interceptor result replaces the real call; no request is sent.
				var toReturn = Injected.ApiRequestInterceptor.OnBeforeRunningHTTPRequest(method, url, postData, state, attempt);
				if (toReturn != null)
					return toReturn;
			}

			_logger.LogToTestOnly(this, $"About to make attempt {attempt} to {method} to {StringHelpers.CensorCommonSensitiveUrlParams(url)}");

			if (method == eHTTPMethod.GET || method == eHTTPMethod.DELETE || method == eHTTPMethod.HEAD)
			{
				// NOTHING
			}
			else
			{
				// POST, PUT, PATCH
				if (postData == null)
					postData = ""; // Some APIs reject requests without a Content-Length, so always send an (empty) body
				// A body of any type other than string or byte[] is not sent at all.
				byte[]? bytes =null;
				if (postData is string)
				{
					bytes = System.Text.Encoding.UTF8.GetBytes((string)postData);
				}
				else if (postData is byte[])
				{
					bytes = (byte[])postData;
				}
								
				if (bytes != null)
				{
					// Make sure we set ContentLength BEFORE we write to the requestStream (or the API Connector throws an exception)
					request.ContentLength = bytes.Length;
					
					using (var dataStream = request.GetRequestStream())
					{
						dataStream.Write(bytes, 0, bytes.Length);
						dataStream.Close();
					}

				}
			}

			var sw = Stopwatch.StartNew();
			// GetResponse throws WebException on HTTP error statuses, which is what the retry loop
			// catches.
			var response = new HttpHelperBasicResponse(request.GetResponse(), request.CookieContainer);
			_logger.Trace(this, $"[API] HttpWebRequest.GetResponse() took {sw.ElapsedMilliseconds}ms");

			if (Injected.ApiRequestInterceptor != null)
				Injected.ApiRequestInterceptor.OnAfterRunningHTTPRequest(method, url, postData, state, attempt, response);
			_logger.LogToTestOnly(this, $"Made attempt {attempt} to {method} to {StringHelpers.CensorCommonSensitiveUrlParams(url)}");
			
			return response;
		}

		private void ConfigureWebRequest(HttpWebRequest request, object state, int attemptNumber)
		{
			ConfigureRequest?.Invoke(this, new HttpHelperBeforeRequestEventArgs(request, attemptNumber, state));
		}
	}
}
