/*
 * Static string helpers for building request addresses: URL pieces are trimmed and have their
 * slashes normalised before joining, a delimited name=value list becomes an encoded query string,
 * and nullable dates become UTC XML date-time text. The methods share no state and can be called
 * in any order.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

namespace APIConnectorInterfaces
{
    public static class ConnectorHelpers
    {
        public static readonly string ParameterDelimiter = "&";

        public static string ConcatenateUrls(string urlPart1, string urlPart2)
        {
            return CleanupUrl(urlPart1) + "/" + CleanupUrl(urlPart2, removeLeadingSlash: true);
        }

        public static string CleanupUrl(string url, bool removeLeadingSlash = false)
        {
            // Null becomes empty, so joining null with "x" yields "/x"; whitespace is trimmed
            // before any slashes are stripped.
            if (url == null) return string.Empty;

            url = url.Trim();

            if (removeLeadingSlash)
            {
                while (url.StartsWith("/"))
                {
                    url = url.Substring(1, url.Length - 1);
                }
            }

            while (url.EndsWith("/"))
            {
                url = url.Substring(0, url.Length - 1);
            }
            
            return url;
        }

        public static string BuildParameterString(string parameters)
        {
            string returnString = string.Empty;
            if (!string.IsNullOrEmpty(parameters))
            {
                parameters = parameters.Trim();
                string[] paramArr = parameters.Split(new string[] { ParameterDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                StringBuilder sb = new StringBuilder();
                foreach (string parameter in paramArr)
                {
                    // Only pieces that split into exactly two non-empty parts are kept, so "a="
                    // and "a=1=2" are dropped, and the empty piece in "a=1&&b=2" was already
                    // removed by RemoveEmptyEntries; if nothing is kept the result is just "?".
                    string[] paramPair = parameter.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (paramPair.Length == 2)
                    {
                        string paramName = Helpers.Web.UrlEncode(paramPair[0]);
                        string paramValue = Helpers.Web.UrlEncode(paramPair[1]);
                        if (sb.Length > 0)
                        {
                            sb.Append("&");
                        }
                        sb.Append(paramName);
                        sb.Append("=");
                        sb.Append(paramValue);
                    }
                }
                returnString = "?" + sb.ToString();
            }
            return returnString;
        }

        /// <summary>
        /// Extension on nullable DateTime: null stays null, otherwise the value is converted to UTC
        /// and written in XmlConvert's form ending in "Z".
        /// </summary>
        public static string ToRFC3339DateTime(this DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return null;
            }
            return XmlConvert.ToString(dateTime.Value, XmlDateTimeSerializationMode.Utc);
        }
    }
}
