/*
 * OAuth 1 error kinds numbered 0 to 2. The two lower-case names are aliases of the first two
 * kinds.
 */
namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1
{
    public enum eOAuth1Error
    {
        MissingParameters,
        NoStoredInfo,
        TokenUpgradeError,
        pinOrCodeIsNullOrEmpty = MissingParameters,
        loadTempPropNotLoaded = NoStoredInfo
    }
}
