using System.Collections.Generic;
using System.Linq;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Names, texts and limits shared by the engine, the web host and every connector.
    /// </summary>
    public static class CONSTS
    {
        public const string ProductName = "TorleNor";
        public const string ProductNameNoSpaces = "TorleNor";
        public const string ProductUrl = "http://localhost:5555/web";
        public const string ProductHelpUrl = "http://localhost:5555/web/help";
        public const string SupportLink = "<a href=\"" + ProductHelpUrl + "\" target=\"_blank\">" + ProductName + " help</a>";
        public const string MonthYearVersion = "December 2026";
        public const string StartupLogFile = "StartupLog.txt";

        /// <summary>
        /// Values of the OAuth2 'prompt' parameter, and the settings key that stores the user's choice.
        /// </summary>
        public const string ConsentPrompt = "consent";
        public const string NoPrompt = "none";
        public const string SelectAccountPrompt = "select_account";
        public const string PromptSettingKey = "prompt";

        public const string ERROR_POPULATING_DROPDOWN = "Error populating this list";
        public const string MULTIPLE_INSTANCES_NOT_PERMITTED = "Another instance of " + ProductName + " is already running; only one may run at a time.";
        public const string LICENCE_TIME_LIMIT_EXCEEDED = "The time limit of this licence has been exceeded.";
        public const string EULA_NOT_ACCEPTED = "The licence agreement (EULA) has not been accepted.";
        public const string MICROSOFT_AUTH_DESCRIPTION = "Sign in with a Microsoft work, school or personal account.";
        public const string CAN_AUTHENTICATE = "CanAuthenticate";

        /// <summary>
        /// The column of the one-row table that carries a raw response.
        /// </summary>
        public const string RAW_Table_Column_Name = "RAW_DATA";

        /// <summary>
        /// OAuth redirect addresses: the host's own OAuth2 redirect page.
        /// </summary>
        public const string GARVOVEX_REDIRECT_URL_v2 = "http://localhost:5555/web/oauth_redirect/v2.htm";
        public const string QLIK_REDIRECT_URL_v2 = GARVOVEX_REDIRECT_URL_v2;

        /// <summary>
        /// Licence key of the mail and file-transfer library; no key ships with this build.
        /// </summary>
        public const string REBEX_KEY = "";

        /// <summary>
        /// Shown in place of a secret value that is never sent back to the browser.
        /// </summary>
        public const string SENSITIVE_PARAM_VALUE_PLACEHOLDER = "********";
        public const string OAUTH2_DEFAULT_PARAM_KEY = "oauth2Token";
        public const string OAUTH1_DEFAULT_PARAM_KEY = "oauth1Token";
        public const string HSTS_HEADER_VALUE = "max-age=31536000";
        public const string MULTILINE_INPUT_FILE_PREFIX = "@file=";

        /// <summary>
        /// Rows a preview writes before it stops.
        /// </summary>
        public const int SENSE_PREVIEW_ROW_LIMIT = 100;
        public const int MAX_LOGINS = 100;
        public static bool AllowMultipleInstances = false;

        /// <summary>
        /// Request and response headers that are never logged.
        /// </summary>
        public static readonly string[] SENSITIVE_HTTP_HEADERS = { "Authorization", "Cookie", "Set-Cookie", "Proxy-Authorization", "X-Api-Key" };

        /// <summary>
        /// The reserved load-URL parameter names, in lower case.
        /// </summary>
        public static readonly IList<string> RESERVED_PARAMETER_NAMES = new[]
        {
            ReservedParameterNames.table, ReservedParameterNames.loadAccessToken, ReservedParameterNames.rowKey,
            ReservedParameterNames.requestStamp, ReservedParameterNames.asDownload, ReservedParameterNames.format,
            ReservedParameterNames.connectorID, ReservedParameterNames.appID
        }.Select(n => n.ToLowerInvariant()).ToList().AsReadOnly();

        /// <summary>
        /// The note of a connection-check table, listing where the user can revoke access.
        /// </summary>
        public static string BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(IEnumerable<UsefulLink> revokeUrls)
        {
            var text = "Returns a single row telling whether the connector can authenticate with the API.";
            var links = (revokeUrls ?? Enumerable.Empty<UsefulLink>()).Where(l => l != null && !string.IsNullOrEmpty(l.Url)).ToList();
            if (links.Count == 0)
                return text;
            return text + " You can revoke access at: " + string.Join(", ", links.Select(l => "<a href=\"" + l.Url + "\" target=\"_blank\">" + l.Name + "</a>"));
        }

        public static class FormatStrings
        {
            public const string DATE_TIME_FORMAT_STRING = "yyyy-MM-dd HH:mm:ss";
            public const string DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET = "yyyy-MM-ddTHH:mm:ssZ";
            public const string DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET = "yyyy-MM-ddTHH:mm:ss.fffZ";
            public const string DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz = "yyyy-MM-ddTHH:mm:sszzz";
            public const string DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_K = "yyyy-MM-ddTHH:mm:ssK";
            public const string DATE_FORMAT_STRING = "yyyy-MM-dd";
            public const string UNAMBIGUOUS_DATE_FORMAT_STRING = "dd MMM yyyy";
            public const string UNAMBIGUOUS_DATE_TIME_FORMAT_STRING = "dd MMM yyyy HH:mm:ss";
        }

        public static class ReservedParameterNames
        {
            public const string table = "table";
            public const string loadAccessToken = "loadAccessToken";
            public const string rowKey = "rowKey";
            public const string rowKey2 = "rowKey2";
            public const string rowKey3 = "rowKey3";
            public const string requestStamp = "requestStamp";
            public const string asDownload = "asDownload";
            public const string format = "format";
            public const string connectorID = "connectorID";
            public const string appID = "appID";
        }

        /// <summary>
        /// Keys under which connectors and the host store OAuth state in a user's settings.
        /// </summary>
        public static class WellKnownSettingsKeys
        {
            public const string OAUTH2_ENCRYPTED_REFRESH_TOKEN = "oauth2_encrypted_refresh_token";
            public const string OAUTH2_ENCRYPTED_ACCESS_TOKEN = "oauth2_encrypted_access_token";
            public const string OAUTH2_STATE = "oauth2_state";
            public const string OAUTH2_STATE_CREATED = "oauth2_state_created";
            public const string OAUTH1_TOKEN_ENCRYPTED = "oauth1_token_encrypted";
            public const string OAUTH1_TOKEN_SECRET_ENCRYPTED = "oauth1_token_secret_encrypted";
            public const string OAUTH1_TOKEN_ENCRYPTED_TMP = "oauth1_token_encrypted_tmp";
            public const string OAUTH1_TOKEN_SECRET_ENCRYPTED_TMP = "oauth1_token_secret_encrypted_tmp";
            public const string TOKEN_EXPIRES_SETTING_KEY = "token_expires";
            public const string OAUTH_TOKEN_EXTRA_INFO = "oauth_token_extra_info";
            public const string INCLUDE_OAUTH_TOKEN_IN_URL = "include_oauth_token_in_url";
        }

        public static class CustomSensePropertyTypes
        {
            public const string qwcSearchControl = "qwcSearchControl";
        }

        public static class FolderAndFileNames
        {
        }

        public static class ImportModelNames
        {
        }

        public static class IO
        {
        }
    }
}
