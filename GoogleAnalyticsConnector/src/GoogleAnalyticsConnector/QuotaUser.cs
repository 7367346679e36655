using APIConnectorInterfaces.Helpers;

namespace GoogleAnalyticsConnector
{
    /// <summary>
    /// The quotaUser query parameter, which lets Google count quota per user of the connector. The
    /// API takes at most maxLength characters (40), so a longer user id is sent as its SHA-1 hex
    /// hash, which is 40 characters.
    /// </summary>
    public class QuotaUser
    {
        private readonly string _paramName;
        private readonly string _value;

        public QuotaUser(string paramName, string userId, int maxLength)
        {
            _paramName = paramName;
            _value = userId ?? "";
            if (_value.Length > maxLength)
                _value = Util.Sha1HashNotSecure(_value);
        }

        /// <summary>
        /// e.g. "quotaUser=admin", URL-encoded, for a query string.
        /// </summary>
        public string GetWithParam()
        {
            return _paramName + "=" + Web.UrlEncode(_value);
        }
    }
}
