/*
 * Fixed user-facing messages that name the operation that failed: authentication, loading and
 * saving connectors, tables and settings, user administration, data loads, EULAs, log files and
 * URL encoding. They are internal const strings, so each use is compiled in as a literal. Editing
 * a message changes the text users see, and clients that match on that text would need the same
 * change. Names end in _ERROR and follow the action they describe, for example SAVE_USER_ERROR for
 * saving a user.
 */
namespace APIConnectorWeb.Nancy.Modules
{
    static class ERROR_STRINGS
    {
        /// <summary>
        /// Messages for signing in and for clearing the auth token.
        /// </summary>
        internal const string  AUTH_ERROR = "An error occurred while trying to authenticate.";
        internal const string AUTH_CLEAR_TOKEN_ERROR = "Could not clear auth token";

        internal const string LOAD_USER_INFO_ERROR = "Could not load user info.";

        internal const string LOAD_CONNECTORS_ERROR = "Could not load connectors.";

        internal const string LOAD_CONNECTOR_ERROR = "Could not load connector.";

        internal const string LOAD_APP_INFO_ERROR = "Could not load app info.";

        internal const string LOAD_CONNECTOR_TABLES_ERROR = "Could not load connector tables.";

        internal const string LOAD_CONNECTOR_TABLE_PARAMETERS_ERROR = "Could not load connector table parameters.";

        internal const string SAVE_CONNECTOR_TABLE_PARAMETERS_ERROR = "Could not save connector table parameters.";

        internal const string CLEAR_SETTINGS_ERROR = "Could not clear settings.";

        internal const string CLEAR_CACHE_ERROR = "Could not clear cache.";

        internal const string LOAD_CHANGE_LOG_ERROR = "Could not load change log.";

        internal const string LOAD_MY_SETTINGS_ERROR = "Could not load my settings.";

        internal const string SAVE_MY_SETTINGS_ERROR = "Could not save my settings.";

        internal const string DELETE_ALL_CONNECTOR_SETTINGS_ERROR = "Could not delete all connector settings.";

        internal const string LOAD_SYSTEM_SETTINGS_ERROR = "Could not load system settings";

        internal const string SAVE_SYSTEM_SETTINGS_ERROR = "Could not save system settings";

        internal const string LOAD_DEPLOY_ERROR = "Could not load configuration.";

        internal const string GET_DIAGNOSTICS_ERROR = "Could not get diagnostics";

        /// <summary>
        /// Messages for the user administration actions: listing, saving, deleting and creating
        /// users, and generating passwords and tokens.
        /// </summary>
        internal const string GET_USERS_ERROR = "Could not get users";
        internal const string SAVE_USER_ERROR = "Could not save user";
        internal const string DELETE_USER_ERROR = "Could not delete user";
        internal const string CREATE_USER_ERROR = "Could not create user";
        internal const string GENERATE_PASSWORD_ERROR = "Could not generate password";
        internal const string GENERATE_TOKEN_ERROR = "Could not generate token";

        /// <summary>
        /// Messages for each stage of a data load: starting, cancelling, reading status, fetching
        /// data and raw-data access.
        /// </summary>
        internal const string START_LOAD_ERROR = "Could not start load.";

        internal const string CANCEL_LOAD_ERROR = "Could not cancel load.";

        internal const string GET_LOAD_STATUS_ERROR = "Could not get load status.";

        internal const string FETCH_LOAD_DATA_ERROR = "Could not fetch load data.";

        internal const string RAW_LOAD_URL_ERROR = "Could not get raw data load url.";

        internal const string RAW_LOAD_ERROR = "Could not load raw data.";

        internal const string GET_NOTIFICATIONS_ERROR = "Could not get notifications.";

        /// <summary>
        /// Messages for the normal and beta EULA steps and for the beta expiry lookup.
        /// </summary>
        internal const string ACCEPT_EULA_ERROR = "Could not accept EULA.";

        internal const string GET_BETA_EULA_ERROR = "Could not get beta EULA.";

        internal const string ACCEPT_BETA_EULA_ERROR = "Could not accept beta EULA.";

        internal const string GET_BETA_EXPIRY_ERROR = "Could not get beta expiry date.";

        /// <summary>
        /// Messages for listing, retrieving and deleting a user's log files.
        /// </summary>
        internal const string LIST_USER_LOG_FILES_ERROR = "Could not list user's log file.";

        internal const string GET_USER_LOG_FILE_ERROR = "Could not retrieve user's log file.";

        internal const string DELETE_USER_LOG_FILE_ERROR = "Could not delete user's log file.";

        /// <summary>
        /// Messages for URL encoding and decoding.
        /// </summary>
        internal const string URL_ENCODE_ERROR = "Could not encode url.";

        internal const string URL_DECODE_ERROR = "Could not decode url.";

    }
}
