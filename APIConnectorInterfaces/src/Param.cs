using System.Linq;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// One query-string parameter of a request URL. Its value is given not URL-encoded; an optional
    /// one with an empty value is left out of the query.
    /// </summary>
    public class Param
    {
        public readonly string Name;
        public readonly string Value;
        public readonly bool OmitIfEmpty;

        public Param(string name, string value, bool omitIfEmpty = false)
        {
            Name = name;
            Value = value;
            OmitIfEmpty = omitIfEmpty;
        }

        public Param(string name, int value) : this(name, value.ToString())
        {
        }

        /// <summary>
        /// "?a=1&amp;b=x%20y" of the parameters kept, in the given order; "" when none is kept.
        /// </summary>
        public static string Get(params Param[] parameters)
        {
            var kept = parameters.Where(p => !(p.OmitIfEmpty && string.IsNullOrEmpty(p.Value))).ToList();
            return kept.Count == 0 ? "" : "?" + string.Join("&", kept.Select(p => Helpers.Web.UrlEncode(p.Name) + "=" + Helpers.Web.UrlEncode(p.Value)));
        }
    }
}
