using System.Text.RegularExpressions;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// String utilities for logging and secret comparison.
    /// </summary>
    public class StringHelpers
    {
        protected StringHelpers()
        {
        }

        private static readonly Regex SensitiveQueryParam = new Regex(
            @"(?<=[?&#;](?:access_token|refresh_token|id_token|client_secret|password|pwd|secret|key|apikey|api_key|token|code|oauth_token|oauth_verifier)=)[^&#]*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Replaces the values of query (and fragment) parameters that usually carry secrets, such
        /// as access_token, client_secret, password, key, token or code, with
        /// CONSTS.SENSITIVE_PARAM_VALUE_PLACEHOLDER. Empty values stay empty.
        /// </summary>
        public static string CensorCommonSensitiveUrlParams(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            return SensitiveQueryParam.Replace(url, m => m.Length == 0 ? "" : CONSTS.SENSITIVE_PARAM_VALUE_PLACEHOLDER);
        }

        /// <summary>
        /// Ordinal comparison whose time does not depend on where the strings differ (only on their
        /// length), for secrets.
        /// Null never equals anything, not even null.
        /// </summary>
        public static bool ConstantTimeEquals(string a, string b)
        {
            if (a == null || b == null)
                return false;
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
