using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// One name=value pair of a request's query string. Get joins pairs into "?a=1&amp;b=2", each value URL-encoded;
    /// a pair made with ignoreIfEmpty leaves the query when its value is null or empty.
    /// </summary>
    public class Param
    {
        public readonly string Name;
        public readonly string Value;
        public readonly bool IgnoreIfEmpty;

        public Param(string name, string value, bool ignoreIfEmpty)
        {
            Name = name;
            Value = value;
            IgnoreIfEmpty = ignoreIfEmpty;
        }

        public Param(string name, int value)
            : this(name, value.ToString(CultureInfo.InvariantCulture), false)
        {
        }

        public static string Get(params Param[] parameters)
        {
            var pairs = parameters.Where(p => !(p.IgnoreIfEmpty && string.IsNullOrEmpty(p.Value)))
                .Select(p => Web.UrlEncode(p.Name) + "=" + Web.UrlEncode(p.Value)).ToList();
            return pairs.Count == 0 ? "" : "?" + string.Join("&", pairs);
        }
    }
}
