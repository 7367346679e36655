using System;
using System.Linq;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth
{
    /// <summary>
    /// Checks shared by the web host's OAuth1 and OAuth2 sign-in steps. Each Throw method reports
    /// the message to onException and then throws, so the caller's code after it never runs.
    /// </summary>
    public static class OAuthFlowHelper
    {
        /// <summary>
        /// The message with the exception text and, when a web exception is found in it, its status
        /// and response body.
        /// </summary>
        public static string GetLogMessageWithDetails(string message, Exception e)
        {
            var details = WebExceptionDetails.FindAndParseWebException(e);
            return details == null
                ? $"{message}: {e?.Message}"
                : $"{message}: {e?.Message}, {details.GetAsSummaryString(", ", false)}";
        }

        public static void ThrowInvalidOAuth1PinEx(eOAuth1Error error, string message, Action<string> onException)
        {
            onException?.Invoke(message);
            throw new OAuth1Exception(error);
        }

        /// <summary>
        /// An upgraded token needs both the token and its secret.
        /// </summary>
        public static void ValidateOAuth1TokenInfo(UpgradedTokenAndTokenSecret tokenInfo, Action<string> onException)
        {
            if (tokenInfo == null || string.IsNullOrEmpty(tokenInfo.Token) || string.IsNullOrEmpty(tokenInfo.TokenSecret))
                ThrowInvalidOAuth1PinEx(eOAuth1Error.TokenUpgradeError, "OAuth1 token or token secret is empty", onException);
        }

        public static void ThrowInvalidOAuth2CodeEx(eOAuth2Error error, string message, Action<string> onException)
        {
            onException?.Invoke(message);
            throw new OAuth2Exception(error, message);
        }

        /// <summary>
        /// The access_token of a redirect that carries the token itself.
        /// </summary>
        public static string ParseOAuth2AccessToken(string[] items, Action<string> onException)
        {
            return ParseOAuth2Parameter(items, "access_token", onException);
        }

        /// <summary>
        /// The value of name=value among the redirect's query items (a leading '?' or '#' is
        /// ignored); throws when it is missing or empty.
        /// </summary>
        public static string ParseOAuth2Parameter(string[] items, string name, Action<string> onException)
        {
            var value = FindParameter(items, name);
            if (string.IsNullOrEmpty(value))
                ThrowInvalidOAuth2CodeEx(eOAuth2Error.MissingParameter, $"Could not find OAuth2 parameter '{name}'", onException);
            return value;
        }

        /// <summary>
        /// As above, but a missing or empty value gives defaultValue.
        /// </summary>
        public static string ParseOAuth2Parameter(string[] items, string name, string defaultValue, Action<string> onException)
        {
            var value = FindParameter(items, name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// The first 4 characters and "...", for logs; 8 characters or fewer give "***".
        /// </summary>
        public static string Obfuscate(string secret)
        {
            if (string.IsNullOrEmpty(secret))
                return secret;
            return secret.Length > 8 ? secret.Substring(0, 4) + "..." : "***";
        }

        /// <summary>
        /// A token exchange must give an access token or a refresh token.
        /// </summary>
        public static void ValidateOAuth2Token(OAuth2Token token)
        {
            if (token == null || (string.IsNullOrEmpty(token.access_token) && string.IsNullOrEmpty(token.refresh_token)))
                throw new OAuth2Exception(eOAuth2Error.Unexpected, "The provider returned no access or refresh token");
        }

        private static string FindParameter(string[] items, string name)
        {
            var prefix = name + "=";
            var item = (items ?? new string[0])
                .Select(i => i.TrimStart('?', '#'))
                .FirstOrDefault(i => i.StartsWith(prefix, StringComparison.Ordinal));
            return item?.Substring(prefix.Length);
        }
    }
}
