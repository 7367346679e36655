/*
 * Values run from 0 to 5, and then Unexpected jumps to 10. The upper-case names are aliases: for
 * example, MISSING_CODE equals MissingParameter (1), not MissingCodeParameter (0).
 */
namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2
{
    public enum eOAuth2Error
    {
        MissingCodeParameter,
        MissingParameter,
        NoStoredState,
        MismatchedState,
        ExpiredState,
        ExpiryParseError,
        Unexpected = 10,
        EMPTY_CODE = MissingCodeParameter,
        MISSING_CODE = MissingParameter,
        MISSING_STATE = NoStoredState,
        EXPIRED_STATE = ExpiredState,
        MISMATCH_STATE = MismatchedState,
        UNKNOWN = Unexpected
    }
}
