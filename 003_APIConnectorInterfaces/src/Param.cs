using System.Linq;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// One query-string pair of a request URL; Get joins pairs into "?a=b&amp;c=d", its values URL-encoded.
    /// </summary>
    public class Param
    {
        public readonly string Name;
        public readonly string Value;
        /// <summary>
        /// A pair whose value is empty is left out of the query string.
        /// </summary>
        public readonly bool SkipIfEmpty;

        public Param(string name, string value, bool skipIfEmpty)
        {
            Name = name;
            Value = value;
            SkipIfEmpty = skipIfEmpty;
        }

        /// <summary>
        /// The query string of the pairs, starting with "?"; empty when no pair is left.
        /// </summary>
        public static string Get(params Param[] parameters)
        {
            var pairs = parameters.Where(p => !(p.SkipIfEmpty && string.IsNullOrEmpty(p.Value)))
                .Select(p => p.Name + "=" + Web.UrlEncode(p.Value)).ToList();
            return pairs.Count == 0 ? "" : "?" + string.Join("&", pairs);
        }
    }
}
