/*
 * Holds an OAuth 2 access token and, for implementations that support refresh, a refresh token.
 * Each update decrypts them from the query string or settings under fixed encrypted keys. When a
 * settings flag reads "true" in any letter case, AddParametersToUrl passes one still-encrypted
 * token into the query parameters, and it prefers the refresh token.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters {
    /// <summary>
    /// Input variable containing details of the updated/current OAuth 2 authentication token
    /// </summary>
    public class ParameterOAuth2Token : ParameterOAuth {
        public readonly IOAuth2Implementation OAuth2Implementation;

        public string access_token { get; private set; }
        public string refresh_token { get; private set; }

        /// <summary>
        /// Both keys are reported as OAuth keys even when the implementation has no refresh
        /// support.
        /// </summary>
        private static readonly List<String> OAuth2Keys = new List<string>() {
            CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN,
            CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN
        };
        /// <summary>
        /// Gets the OAuth2 Keys
        /// </summary>
        public override IEnumerable<String> OAuthKeys
        {
            get
            {
                return OAuth2Keys.AsReadOnly();
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ParameterOAuth2Token(IOAuth2Implementation oAuth2) : base() {
            IsConnectionParam = true;
            Label = "OAuth 2 Token";
            Key = CONSTS.OAUTH2_DEFAULT_PARAM_KEY;
            OAuth2Implementation = oAuth2;
        }

        protected override void ConfigureFromInputs(eEnvironment environment, bool isRunningInSense, NameValueCollection vals) {
            access_token = GetDecryptedValFromUrlOrSettings(environment, isRunningInSense, CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN, vals);
            // For an implementation without refresh support, the refresh token is not read and
            // keeps its previous value, which is null on a new instance.
            if (OAuth2Implementation is IOAuth2ImplementationRefreshToken) {
                refresh_token = GetDecryptedValFromUrlOrSettings(environment, isRunningInSense, CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN, vals);
            }
        }

        public override void AddParametersToUrl(NameValueCollection queryParams) {
            var inclRefreshToken = Settings.GetSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.INCLUDE_OAUTH_TOKEN_IN_URL, "false").ToString().ToLower();
            if (inclRefreshToken == "true") {
                var refreshToken = Settings.GetSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN, "").ToString();
                // At most one token is added. With a stored refresh token "r" and a
                // refresh-capable implementation, only "r" is added. With an empty refresh token
                // and a stored access token "a", only "a" is added. When both are empty, nothing
                // is added.
                if (!string.IsNullOrEmpty(refreshToken) && OAuth2Implementation is IOAuth2ImplementationRefreshToken) {
                    queryParams.Add(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN, refreshToken);
                } else {
                    var accessToken = Settings.GetSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN, "").ToString();
                    if (!string.IsNullOrEmpty(accessToken)) {
                        queryParams.Add(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN, accessToken);
                    }
                }
            }
        }
    }
}
