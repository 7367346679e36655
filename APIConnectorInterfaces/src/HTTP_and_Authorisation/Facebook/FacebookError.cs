/*
 * Models an error body returned by the Graph API and classifies it for retrying. FromException
 * finds web exception details inside an exception, parses the response body through FromJSON, and
 * attaches the raw text, HTTP status and details. ShouldRetry then maps the parsed error code to
 * an eRetry value. FacebookRetryStrategy is the shown caller, and it retries only on
 * WaitShortTime.
 */
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.Facebook
{
    public class FacebookError
    {
        public Error error;

        public WebExceptionDetails WebExceptionDetails { get; internal set; }

        public string RawJSON { get; private set; }

        public int? HTTPErrorCode { get; private set; }

        /// <summary>
        /// Codes 4, 17 and 341 give WaitLongTime, and 1 and 2 give WaitShortTime. Every other code,
        /// a missing error object or a null code gives Dont. Example: code 17 gives WaitLongTime,
        /// and code 2 gives WaitShortTime.
        /// </summary>
        public eRetry ShouldRetry
        {
            get
            {
                // A body without an error object or without a numeric code can't be classed, so it
                // is never retried.
                if (error == null || !error.code.HasValue)
                {
                    return eRetry.Dont;
                }

                if (error.code == 4)
                {
                    // Rate limit
                    return eRetry.WaitLongTime;
                }

                if (error.code == 17)
                {
                    //User request limit reached
                    return eRetry.WaitLongTime;
                }
                if (error.code == 341)
                {
                    //MSG: Application limit reached
                    return eRetry.WaitLongTime;
                }
                if (error.code == 1)
                {
                    //MSG: An unknown error occurred
                    return eRetry.WaitShortTime;
                }
                if (error.code == 2)
                {
                    //MSG: Service temporarily unavailable
                    return eRetry.WaitShortTime;
                }
                // Codes 190, 10 and 102 without a subcode are listed explicitly, but they give the
                // same Dont as the fallback at the end.
                if (error.code == 190)
                {
                    return eRetry.Dont;
                }
                // A 102 with error_subcode set skips this branch and still ends at the final Dont.
                if (error.code == 102 && !error.error_subcode.HasValue)
                {
                    return eRetry.Dont;
                }
                if (error.code == 10)
                {
                    return eRetry.Dont;
                }

                return eRetry.Dont;
                //Facebook errors reference: 
                // https://developers.facebook.com/docs/graph-api/using-graph-api/error-handling
            }

        }

        /// <summary>
        /// Sets RawJSON to the input after parsing, so the result carries both the parsed fields
        /// and the original text.
        /// </summary>
        public static FacebookError FromJSON(string json)
        {
            var ans = Helpers.Json.FromJson<FacebookError>(json);
            ans.RawJSON = json;
            return ans;
        }

        /// <summary>
        /// Returns null when no web exception details are found in ex, or when the response body is
        /// null or empty. Otherwise it returns a parsed error with RawJSON, HTTPErrorCode and
        /// WebExceptionDetails filled in. Any failure inside the try is rethrown as
        /// APIConnectorException, with the body shortened through EXT_CapLength(100, "...").
        /// </summary>
        public static FacebookError FromException(System.Exception ex)
        {
            var webExProperties = WebExceptionDetails.FindAndParseWebException(ex);
            if (webExProperties != null)
            {
                string json = null;
                try
                {
                    json = webExProperties.ResponseBody;

                    // An empty body has nothing to parse, so the caller gets null, just as when no
                    // web exception is found.
                    if (string.IsNullOrEmpty(json))
                    {
                        return null;
                    }
                    var ans = FacebookError.FromJSON(json);
                    ans.RawJSON = webExProperties.ResponseBody;
                    // A null StatusCode makes Value throw here, and the catch turns that into an
                    // APIConnectorException, the same as a parse failure.
                    ans.HTTPErrorCode = webExProperties.StatusCode.Value;
                    ans.WebExceptionDetails = webExProperties;
                    return ans;
                }
                catch (System.Exception parseException)
                {
                    throw new APIConnectorException(
                        "FromException: Error deserialising JSON '" + json.EXT_CapLength(100, "...") + "' - " +
                        parseException.Message
                        , typeof(FacebookError)
                    );
                }
            }

            return null;
        }

        /// <summary>
        /// The numeric and boolean fields are nullable, so a missing value stays distinct from 0 or
        /// false. ShouldRetry relies on this through code.HasValue and error_subcode.HasValue.
        /// </summary>
        public class Error
        {
            public string message;
            // e.g. TerribleError

            public int? code;
            // e.g. 38054

            public string error_user_title;
            // e.g. There's a problem with this SQL

            public string error_user_msg;
            // e.g.  Using the string prefix without an index will cause a high load of database server. Please use a patten with index like abc%
            // e.g.  Missing order by

            public int? error_subcode;
            // e.g. 1357052

            public string fbtrace_id;

            public bool? is_transient;

            public string type;
        }

        /// <summary>
        /// Dont is 0, so default(eRetry) means no retry.
        /// </summary>
        public enum eRetry
        {
            Dont,
            WaitShortTime,
            WaitLongTime
        }

    }
}
