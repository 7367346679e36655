using System;
using System.Net;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// Shared failure reporting and checks for the validation rules. The value itself is never
    /// put into a message, because encrypted parameters are validated after decryption.
    /// </summary>
    public static class ValidationRuleHelper
    {
        public static void ThrowUnparsableParameterException(string key, string value, string label, string typeName, string extra)
        {
            var message = "The value for " + Name(key, label) + " could not be parsed as " + WithArticle(typeName) + ".";
            if (!string.IsNullOrEmpty(extra))
                message += " (" + extra + ")";
            throw new APIConnectorInvalidParameterException(message, message, key, null);
        }

        public static void ThrowGreaterThanMaxParameterException(string key, string value, long max, string label)
        {
            ThrowInvalid(key, label, "must not be greater than " + max + ".");
        }

        public static void ThrowLessThanMinParameterException(string key, string value, long min, string label)
        {
            ThrowInvalid(key, label, "must not be less than " + min + ".");
        }

        /// <summary>
        /// Throws "The value for LABEL (KEY) " + problem.
        /// </summary>
        internal static void ThrowInvalid(string key, string label, string problem)
        {
            var message = "The value for " + Name(key, label) + " " + problem;
            throw new APIConnectorInvalidParameterException(message, message, key, null);
        }

        /// <summary>
        /// True for "localhost" (and names under it), loopback addresses (127.0.0.0/8, ::1, also
        /// IPv4-mapped) and the unspecified addresses 0.0.0.0 and ::. Names are not resolved.
        /// </summary>
        internal static bool IsLocalhostName(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            var h = host.Trim().TrimEnd('.');
            if (h.StartsWith("[") && h.EndsWith("]"))
                h = h.Substring(1, h.Length - 2);

            if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            IPAddress ip;
            if (!IPAddress.TryParse(h, out ip))
                return false;
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();
            return IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);
        }

        /// <summary>
        /// Parses an absolute URL with a host; text without a scheme is read as http. Returns null
        /// when no host can be found.
        /// </summary>
        internal static Uri ParseUrlWithHost(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var v = value.Trim();
            Uri uri;
            if (Uri.TryCreate(v, UriKind.Absolute, out uri) && !uri.IsFile && !string.IsNullOrEmpty(uri.Host))
                return uri;
            if (!v.Contains("://") && Uri.TryCreate("http://" + v, UriKind.Absolute, out uri) && !string.IsNullOrEmpty(uri.Host))
                return uri;
            return null;
        }

        internal static bool IsHttpOrHttpsUrl(string value, bool httpsOnly)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host))
                return false;
            if (uri.Scheme == Uri.UriSchemeHttps)
                return true;
            return !httpsOnly && uri.Scheme == Uri.UriSchemeHttp;
        }

        private static string Name(string key, string label)
        {
            if (string.IsNullOrEmpty(label) || label == key)
                return "'" + key + "'";
            return label + " ('" + key + "')";
        }

        private static string WithArticle(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return "the expected type";
            return ("aeiouAEIOU".IndexOf(typeName[0]) >= 0 ? "an " : "a ") + typeName;
        }
    }
}
