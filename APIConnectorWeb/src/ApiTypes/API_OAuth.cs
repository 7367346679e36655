/*
 * Small records for OAuth steps: login-screen URLs, with a popup flag for OAuth 2, messages from
 * turning a PIN or code into a token, a test URI and a list of URLs.
 */
using System.Collections.Generic;

namespace APIConnectorWeb.ApiTypes
{
    public class API_OAuth1LoginScreenInfo
    {
        public string UrlLoginScreen { get; set; }
    }

    public class API_OAuth2LoginScreenInfo
    {
        public bool UsePopup { get; set; }
        public string UrlLoginScreen { get; set; }
    }

    public class API_OAuth1PinToToken
    {
        public string Message { get; set; }
    }

    public class API_OAuth2CodeToToken
    {
        public string Message { get; set; }
    }

    public class API_OAuth2TestUrl
    {
        public string TestUri { get; set; }
    }

    public class API_OAuth2Urls
    {
        public List<string> Urls { get; set; }
    }
}
