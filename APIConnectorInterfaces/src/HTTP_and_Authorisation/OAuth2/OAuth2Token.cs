using System;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2
{
    /// <summary>
    /// What a provider returned for a code exchange or a refresh; names follow the OAuth2 fields.
    /// </summary>
    public class OAuth2Token
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public int? expires_in_seconds { get; set; }
        public string user_id { get; set; }

        /// <summary>
        /// Shown to the user after sign-in, e.g. "User: a@b.com".
        /// </summary>
        public string ExtraInfoForUI { get; set; }

        /// <summary>
        /// The raw token endpoint reply.
        /// </summary>
        public string AssociatedResponse { get; set; }
    }

    /// <summary>
    /// A provider's OAuth2 client settings.
    /// </summary>
    public class OAuth2MetaData
    {
        public string ClientID { get; set; }
        public string RedirectURL { get; set; }
        public string Scope { get; set; }
        public bool PreventEmbeddingTokenInRequestUrl { get; set; }
        public bool UsesRefreshToken { get; set; }
    }

    /// <summary>
    /// The provider's sign-in page and whether to open it in a popup.
    /// </summary>
    public class OAuth2LoginScreenInfo
    {
        public bool UsePopup { get; }
        public string UrlLoginScreen { get; }

        public OAuth2LoginScreenInfo(bool usePopup, string url)
        {
            UsePopup = usePopup;
            UrlLoginScreen = url;
        }
    }

    /// <summary>
    /// An access token kept between calls; Expires is local time, null when unknown.
    /// </summary>
    public class CachedOAuth2AccessToken
    {
        public string AccessToken { get; set; }
        public DateTime? Expires { get; set; }
        public string Notes { get; set; }
    }
}
