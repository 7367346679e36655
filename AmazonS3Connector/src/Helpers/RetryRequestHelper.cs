/*
 * Wraps one S3 call in a loop that rebuilds the request from the supplied factory on every pass.
 * Each pass offers the request to the injected interceptor first and otherwise sends it, then
 * reports to the tracking callback whether it succeeded or failed. A caller may set tracking info
 * before GetResponse; without it every attempt is tracked under the table name. Only WebException
 * is caught, so any other exception leaves at once and untracked.
 */
using System;
using System.Net;
using System.Threading;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace AmazonS3Connector.Helpers
{
    /// <summary>
    /// Sends a request built (and signed) by the given function, building it again for each attempt:
    /// S3 server errors (500, 502, 503, 504) and failures without a response are tried up to MaxAttempts
    /// times; any other failure ends at once. Each attempt is tracked. As HttpHelper does, the engine's
    /// request interceptor (Injected.ApiRequestInterceptor), when set, answers in place of the network.
    /// </summary>
    public class RetryRequestHelper
    {
        /// <summary>
        /// Counts the first try, so there are at most three retries; the waits grow to 500, 1000
        /// and 1500 ms, 3 s in total before the fourth and last attempt.
        /// </summary>
        private const int MaxAttempts = 4;

        private readonly Func<HttpWebRequest> _buildRequest;
        private readonly Action<DateTime, TrackingInfo> _trackApiCall;
        private readonly string _tableName;
        private readonly ILogger _logger;
        private TrackingInfo _trackingInfo;

        public RetryRequestHelper(Func<HttpWebRequest> buildRequest, Action<DateTime, TrackingInfo> trackApiCall, string tableName, ILogger logger)
        {
            _buildRequest = buildRequest;
            _trackApiCall = trackApiCall;
            _tableName = tableName;
            _logger = logger;
        }

        public void SetTrackingInfo(TrackingInfo trackingInfo)
        {
            _trackingInfo = trackingInfo;
        }

        public HttpWebResponse GetResponse()
        {
            for (var attempt = 1; ; attempt++)
            {
                // Built anew on every pass, so each attempt sends a request freshly made (and
                // signed) by the factory.
                var request = _buildRequest();
                var start = DateTime.Now;
                try
                {
                    // request.Method must name an eHTTPMethod member exactly, since Enum.Parse is
                    // case-sensitive here; the attempt number lets the interceptor tell passes
                    // apart.
                    var intercepted = Injected.ApiRequestInterceptor?.OnBeforeRunningHTTPRequest(
                        (eHTTPMethod)Enum.Parse(typeof(eHTTPMethod), request.Method), request.RequestUri.AbsoluteUri, null, null, attempt);
                    var response = intercepted != null ? (HttpWebResponse)intercepted.Response : (HttpWebResponse)request.GetResponse();
                    _trackApiCall(start, _trackingInfo ?? TrackingInfo.Table(_tableName));
                    return response;
                }
                catch (WebException ex)
                {
                    _trackApiCall(start, _trackingInfo ?? TrackingInfo.Table(_tableName));
                    var details = WebExceptionDetails.FindAndParseWebException(ex);
                    var status = details?.StatusCode;
                    // Status 503 on attempt 2 retries, while 503 on attempt 4, or 403 on any
                    // attempt, throws. A null status, when no details or code could be parsed,
                    // counts as retryable.
                    var retry = attempt < MaxAttempts && (status == null || status == 500 || status == 502 || status == 503 || status == 504);
                    var summary = details != null ? details.GetAsSummaryString(", ", false) : ex.Message;
                    if (!retry)
                        throw new APIConnectorException($"Failed on attempt {attempt} to {request.Method} {_tableName}. ({summary})", this, ex);
                    _logger.Warn(this, ex, $"Failed on attempt {attempt} to {request.Method} {_tableName}. Will try again. {summary}");
                    Thread.Sleep(500 * attempt);
                }
            }
        }
    }
}
