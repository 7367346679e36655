/*
 * Exposes helper classes as extension methods on strings, objects and doubles. Every method except
 * ParseQueryString passes its arguments unchanged to one static helper, so its behaviour is that
 * helper's.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Extension-method forms of the APIConnectorInterfaces.Helpers classes.
    /// </summary>
    public static partial class MyExtensions
    {
        public static T FromJson<T>(this string json)
        {
            return Json.FromJson<T>(json);
        }

        public static dynamic FromJson(this string json)
        {
            return Json.FromJson(json);
        }

        public static System.Data.DataTable ConvertDelimitedFileToDataTable(this string contents, string fieldDelimiter, bool includesHeaderRow)
        {
            return DelimitedFileHelpers.ConvertDelimitedFileToDataTable(contents, fieldDelimiter, includesHeaderRow);
        }

        public static string ToJson(this object obj, bool camelCaseKeys)
        {
            return Json.ToJson(obj, camelCaseKeys);
        }

        public static bool IsJson(this string text)
        {
            return Json.IsJson(text);
        }

        /// <summary>
        /// Decodes "a=1&amp;b=2" (a leading '?' is allowed) into name/value pairs; null gives an
        /// empty collection.
        /// </summary>
        public static NameValueCollection ParseQueryString(this string query)
        {
            // A null query is turned into an empty string first, because StartsWith on null would
            // throw.
            query = query ?? "";
            // Unlike Web.ParseQueryString, HttpUtility's collection matches keys without regard to
            // case and always reads '+' as a space; for example, "?a=1&A=x+y" gives a = "1,x y".
            return HttpUtility.ParseQueryString(query.StartsWith("?") ? query.Substring(1) : query);
        }

        public static string Sha1HashNotSecure(this string text)
        {
            return Util.Sha1HashNotSecure(text);
        }

        public static DateTime ParseStandardDateString(this string text)
        {
            return Parsing.ParseStandardDateString(text);
        }

        public static double ParseStandardDouble(this string text)
        {
            return Parsing.ParseStandardDouble(text);
        }

        public static DateTime ConvertFromUnixTimeToUtc(this double secondsSinceEpoch)
        {
            return UnixTime.ConvertFromUnixTimeToUtc(secondsSinceEpoch);
        }

        /// <summary>
        /// Both strings are passed on as given; StringHelpers decides how nulls and strings of
        /// different lengths are handled.
        /// </summary>
        public static bool ConstantTimeEquals(this string a, string b)
        {
            return StringHelpers.ConstantTimeEquals(a, b);
        }
    }
}
