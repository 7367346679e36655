/*
 * Wraps IOAuth1APIHelper.MakeRequest in extension methods that send OAuth1-signed GET and POST
 * requests with the token and token secret held in the caller's Inputs, and return the response
 * body read as a string. Two GET overloads differ only in whether query parameters arrive inside
 * the URL or as a dictionary. A private helper prints rate-limit response headers to the console
 * in DEBUG builds.
 */
using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace TwitterConnector
{
    internal static class Extensions
    {
        /// <exception cref="WebException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        internal static string EXT_GET(this IOAuth1APIHelper helper, string urlWithQueryParams, TwitterConnector.Inputs i, TrackingInfo trackingInfo)
        {
            // No parameter dictionary is passed, so any query parameters must already be part of
            // the URL.
            return helper.MakeRequest(eHTTPMethod.DEFAULT_GET, urlWithQueryParams, i.token, i.tokenSecret, null, null, trackingInfo).ReadString();
        }

        /// <exception cref="WebException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        internal static string EXT_GET(this IOAuth1APIHelper helper, string url, IDictionary<string, string> params_, TwitterConnector.Inputs inputs, TrackingInfo tracking)
        {
            // A null dictionary is replaced with an empty one, so this MakeRequest overload always
            // receives a dictionary.
            if (params_ == null)
                params_ = new Dictionary<string, string>();

            return helper.MakeRequest(eHTTPMethod.DEFAULT_GET, url, inputs.token, inputs.tokenSecret, params_, null, null, tracking).ReadString();
        }

        /// <exception cref="WebException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        internal static string EXT_POST(this IOAuth1APIHelper helper, string url, IDictionary<string, string> unencodedUrlParams, TwitterConnector.Inputs i, TrackingInfo trackingInfo)
        {
            // Unlike the dictionary GET overload, a null parameter dictionary is passed through
            // unchanged.
            return helper.MakeRequest(eHTTPMethod.DEFAULT_POST, url, i.token, i.tokenSecret, unencodedUrlParams, null, null, trackingInfo).ReadString();
        }

        /// <summary>
        /// Calls to this method are compiled only when DEBUG is defined, so release builds never
        /// log headers.
        /// </summary>
        [Conditional("DEBUG")]
        private static void logHeadersInConsoleForNunitOutputDebugOnly(IHttpHelperBasicResponse r)
        {
            try
            {
                if (r.ResponseHeaders == null)
                    return;

                // The key match is case-sensitive, so headers are printed only when their names
                // are lowercase.
                foreach (var h in r.ResponseHeaders.Where(a => a.Key.StartsWith("x-rate")))
                    Console.WriteLine(h.Key + "=" + h.Value);

                // Single throws if the reset header is missing or repeated, and int.Parse throws
                // on non-numeric text; the empty catch swallows both, so logging never disturbs
                // the caller.
                DateTime utcResetTime = UnixTime.ConvertFromUnixTimeToUtc(int.Parse(r.ResponseHeaders.Single(a => a.Key == "x-rate-limit-reset").Value));
                Console.WriteLine("x-rate-limit-reset (UTC)=" + utcResetTime.EXT_ToStringInvariant(FormatStrings.UNAMBIGUOUS_DATE_TIME_FORMAT_STRING));
            }
            catch { }
        }
    }
}
