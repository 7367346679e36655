using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace APIConnectorInterfaces.HTTP_and_Authorisation
{
    /// <summary>
    /// Reading responses: form-encoded bodies, status codes and charsets.
    /// </summary>
    public static class HttpWebResponseHelper
    {
        /// <summary>
        /// Reads a form-encoded body such as "oauth_token=a&amp;oauth_token_secret=b" into a
        /// dictionary of decoded values; a repeated key keeps its last value.
        /// </summary>
        public static Dictionary<string, string> ParseResponse(HttpWebResponse response)
        {
            string body;
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, GetEncoding(response.ContentType) ?? Encoding.UTF8))
                body = reader.ReadToEnd();

            var result = new Dictionary<string, string>();
            var query = Helpers.Web.ParseQueryString(body.Trim(), true);
            foreach (string key in query.AllKeys)
                result[key] = query.GetValues(key)[query.GetValues(key).Length - 1];
            return result;
        }

        /// <summary>
        /// The status of an HttpWebResponse, or of any other WebResponse with a public StatusCode
        /// property (as test doubles have); null otherwise.
        /// </summary>
        internal static int? GetStatusCode(WebResponse response)
        {
            try
            {
                if (response is HttpWebResponse http)
                    return (int)http.StatusCode;
                var value = response?.GetType().GetProperty("StatusCode")?.GetValue(response);
                if (value is HttpStatusCode code)
                    return (int)code;
                if (value is int i)
                    return i;
            }
            catch (Exception)
            {
                // A disposed response cannot tell its status.
            }
            return null;
        }

        /// <summary>
        /// The encoding named by the charset of a Content-Type value; null when absent or unknown.
        /// </summary>
        internal static Encoding GetEncoding(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return null;
            foreach (var part in contentType.Split(';'))
            {
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0].Trim().Equals("charset", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        return Encoding.GetEncoding(kv[1].Trim().Trim('"'));
                    }
                    catch (ArgumentException)
                    {
                        return null;
                    }
                }
            }
            return null;
        }
    }
}
