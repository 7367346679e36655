/*
 * Holds the fixed key strings naming the client id, client secret and redirect URL settings.
 */
namespace APIConnectorInterfaces
{
    public static class IConnectorSettingsKeys
    {
        public static readonly string ClientId = "ClientID";
        public static readonly string ClientSecret = "ClientSecret";
        public static readonly string RedirectUrl = "RedirectUrl";
    }
}
