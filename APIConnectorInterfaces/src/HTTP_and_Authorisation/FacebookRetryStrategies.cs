/*
 * Turns an error response from the Facebook Graph API into a FacebookError and decides from its
 * numeric code whether a failed request is worth repeating. FacebookError.FromException pulls a
 * web exception out of any exception, deserialises its response body and attaches the HTTP status.
 * ShouldRetry then maps the error code to one of three retry categories. FacebookRetryStrategy
 * plugs this into IRetryWebRequestStrategy: it repeats at most once, only for the short-wait
 * category, and pauses one second first.
 */
using System;
using System.Threading;
using APIConnectorInterfaces.Interfaces;
using Newtonsoft.Json;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces.HTTP_and_Authorisation
{
    /// <summary>
    /// Example JSON:
    /// 
    /// {"error":{"message":"(#17) User request limit reached","type":"OAuthException","code":17,"fbtrace_id":"A8YpnJ5gY31"}}
    /// 
    /// </summary>
    public class FacebookError
    {
        /// <summary>
        /// Filled by JSON deserialisation from the top-level "error" object; it is null when the
        /// body has no such object, and then ShouldRetry gives Dont.
        /// </summary>
        public Error error;

        public WebExceptionDetails WebExceptionDetails { get; internal set; }

        public string RawJSON { get; private set; }
        public int? HTTPErrorCode { get; private set; }

        public enum eRetry { Dont, WaitShortTime, WaitLongTime };

        public class Error
        {
            public string message;
            public int? code;
            public string error_user_title;
            public string error_user_msg;
            public int? error_subcode;
            public string fbtrace_id;
            public bool? is_transient;
            public string type;
        }

        /// <summary>
        /// Codes are tested in order and the first match wins; a null code, an unlisted code or a
        /// missing error object all end in Dont.
        /// </summary>
        public eRetry ShouldRetry
        {
            get
            {
                if (error != null)
                {
                    if (error.code == null) return eRetry.Dont;

                    if (error.code == 4) return eRetry.WaitLongTime;
                    if (error.code == 17 || error.code == 341) return eRetry.WaitLongTime;
                    if (error.code == 1) return eRetry.WaitShortTime;
                    if (error.code == 2) return eRetry.WaitShortTime;
                    if (error.code == 190) return eRetry.Dont;
                    if (error.code == 102 && error.error_subcode == null) return eRetry.Dont;
                    if (error.code == 10) return eRetry.Dont;
                    // https://developers.facebook.com/docs/graph-api/using-graph-api
                }
                return eRetry.Dont;
            }
        }

        /// <summary>
        /// RawJSON is set after deserialisation so the original text is kept next to the parsed
        /// fields.
        /// </summary>
        public static FacebookError FromJSON(string json)
        {
            FacebookError error = Helpers.Json.FromJson<FacebookError>(json);
            error.RawJSON = json;
            return error;
        }

        /// <summary>
        /// Returns null when no web exception is found or its response body is null or empty;
        /// otherwise the result also carries the HTTP status and the WebExceptionDetails. Any
        /// failure while parsing is rethrown as an APIConnectorException that quotes at most the
        /// first 100 characters of the body.
        /// </summary>
        public static FacebookError FromException(Exception ex)
        {
            var wex = WebExceptionDetails.FindAndParseWebException(ex);
            if (wex != null)
            {
                string json = null;
                try
                {
                    json = wex.ResponseBody;
                    if (string.IsNullOrEmpty(json))
                    {
                        return null;
                    }
                    else
                    {
                        FacebookError err = FromJSON(json);
                        err.RawJSON = wex.ResponseBody;
                        err.HTTPErrorCode = wex.StatusCode.Value;
                        err.WebExceptionDetails = wex;
                        return err;
                    }
                }
                catch (Exception e)
                {
                    throw new APIConnectorException($@"{nameof(FromException)}: Error deserialising {json.EXT_CapLength(100, "...")} - {e.Message}",typeof(FacebookError),null);
                }
            }
            return null;
        }
    }

    public class FacebookRetryStrategy : IRetryWebRequestStrategy
    {
        /// <summary>
        /// Counts calls over the whole lifetime of this instance, so one instance allows one retry
        /// in total; reusing it for a later request means that request is never retried.
        /// </summary>
        private int attempt = 0;
        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest, System.Exception ex)
        {
            attempt++;
            if (attempt > 1) return false;

            if (ex == null) return false;

            FacebookError err = FacebookError.FromException(ex);
            if (err == null) return false;

            // WaitLongTime is handled like Dont here: only WaitShortTime sleeps one second and
            // returns true.
            if (err.ShouldRetry == FacebookError.eRetry.WaitShortTime)
            {
                Thread.Sleep(1000);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
