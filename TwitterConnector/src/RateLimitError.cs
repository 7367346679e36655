/*
 * Detects HTTP 429 responses inside an exception and reports when the rate limit resets.
 * FromException finds a WebException through WebExceptionDetails and wraps it only for status 429.
 * IsRateLimitEx is a null check on that result. UTCReset parses the x-rate-limit-reset header as
 * Unix seconds.
 */
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using System;
using System.Net;

namespace TwitterConnector
{
    internal class RateLimitError
    {
        private const HttpStatusCode TooManyRequests = (HttpStatusCode)429;

        private readonly WebException _webExcp;

        internal RateLimitError(WebException webException)
        {
            _webExcp = webException;
        }

        internal int ResetInSeconds
        {
            get
            {
                var diff = UTCReset - DateTime.UtcNow;
                // The cast truncates toward zero and one is added, so 12.7 seconds remaining gives
                // 13.
                var diffSeconds = (int)diff.TotalSeconds + 1;
                return diffSeconds;
            }
        }

        internal static bool IsRateLimitEx(Exception ex)
        {
            return FromException(ex) != null;
        }

        internal static RateLimitError FromException(Exception ex)
        {
            var wex = WebExceptionDetails.FindAndParseWebException(ex);
            if (wex != null && wex.HttpStatusCode == TooManyRequests)
                return new RateLimitError(wex.WebException);
            return null;
        }

        internal DateTime UTCReset
        {
            get
            {
                // int.Parse throws if the response lacks the reset header.
                if (_webExcp != null)
                    return UnixTime.ConvertFromUnixTimeToUtc(int.Parse(_webExcp.Response.Headers["x-rate-limit-reset"]));
                else
                    throw new APIConnectorException("WebException in RateLimitError is null.", this);
            }
        }
    }
}
