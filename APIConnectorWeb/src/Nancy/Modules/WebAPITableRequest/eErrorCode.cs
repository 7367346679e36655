namespace APIConnectorWeb.Nancy.Modules.WebAPITableRequest
{
    /// <summary>
    /// Reasons a table request is refused. The number is shown to the user as "Error Code N"
    /// (REMOTE_ACCESS_DISABLED is 3); the other numbers are not known from the callers.
    /// </summary>
    public enum eErrorCode
    {
        /// Any exception while checking the request.
        ERROR_UNKNOWN = 0,
        /// The access token does not resolve to a user.
        ERROR_BAD_ACCESS_TOKEN = 1,
        /// The user's account has expired.
        ERROR_USER_EXPIRED = 2,
        /// Remote access is switched off for this deployment.
        REMOTE_ACCESS_DISABLED = 3,
        /// The request has no load access token.
        LOAD_ACCESS_TOKEN_MISSING = 4,
        /// The IP address is locked out after too many failed tokens.
        BRUTE_FORCE_LOCKOUT = 5,
        /// The connector is disabled.
        ERROR_CONNECTOR_DISABLED = 6,
        /// The connector's EULA has not been accepted.
        ERROR_EULA_NOT_ACCEPTED = 7,
        /// The beta EULA has not been accepted.
        ERROR_BETA_EULA_NOT_ACCEPTED = 8,
        /// The IP address is not on the whitelist.
        ERROR_NON_WHITELISTED_IP = 9,
        /// Checking the IP address against the whitelist threw an error.
        ERROR_CHECKING_IP = 10
    }
}
