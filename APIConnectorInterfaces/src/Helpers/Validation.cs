using System;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// URL checks for values that are not parameters (a URL inside a connection string, a URL
    /// built from several parameters), with the same rules as the URL validation rules.
    /// </summary>
    public static class Validation
    {
        public static bool IsHttps(string url) => ValidationRuleHelper.IsHttpOrHttpsUrl(url, true);

        public static bool IsHttpOrHttps(string url) => ValidationRuleHelper.IsHttpOrHttpsUrl(url, false);

        /// <summary>
        /// True when the URL's host is localhost, a loopback or an unspecified address.
        /// </summary>
        public static bool IsLocalhost(string url)
        {
            var uri = ValidationRuleHelper.ParseUrlWithHost(url);
            return uri != null && ValidationRuleHelper.IsLocalhostName(uri.Host);
        }

        /// <summary>
        /// Throws APIConnectorInvalidParameterException naming <paramref name="name"/> when the
        /// URL points to localhost.
        /// </summary>
        public static void ValidateUrlIsNotLocalhost(string name, string url)
        {
            if (IsLocalhost(url))
                ValidationRuleHelper.ThrowInvalid(name, name, "must not point to localhost.");
        }
    }
}
