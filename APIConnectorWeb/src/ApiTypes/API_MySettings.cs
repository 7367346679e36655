/*
 * Access settings for the caller: authentication, remote access, token, sensitive content, and the
 * caller's IP checks. The IP list is held both as text and as an array, and nothing here keeps
 * them in step.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_MySettings
    {
        public bool AuthenticationInUse { get; set; }
        public string AuthenticationName { get; set; }
        public bool AllowRemoteAccess { get; set; }
        public string AccessToken { get; set; }
        public bool AllowSensitiveContent { get; set; }
        public string YourIpAddress { get; set; }
        public bool YourIpAddressIsLocal { get; set; }
        public bool YourIpIsInWhitelist { get; set; }
        public string IpAddresses { get; set; }
        public string[] IpAddressesArray { get; set; }
    }
}
