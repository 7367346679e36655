/*
 * Holds an OAuth 1 token and token secret. Each update decrypts both from the query string or
 * settings under two fixed encrypted keys. AddParametersToUrl can copy the stored encrypted pair
 * into outgoing query parameters when a settings flag allows it.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters {
    public class ParameterOAuth1Token : ParameterOAuth {
        public readonly IOAuth1Implementation OAuth1Implementation;

        public string Token { get; private set; }

        public string TokenSecret { get; private set; }

        /// <summary>
        /// These keys are shared by every instance and exposed only as a read-only view, so
        /// HasOAuthKeys is true for every OAuth 1 token parameter.
        /// </summary>
        private static readonly List<String> OAuth1Keys = new List<string>() {
            CONSTS.WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED,
            CONSTS.WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED
        };

        public override IEnumerable<String> OAuthKeys => OAuth1Keys.AsReadOnly();

        /// <summary>
        /// Settings and ParamEncryptor are not set here and must be assigned before values are
        /// updated or added to a URL.
        /// </summary>
        public ParameterOAuth1Token(IOAuth1Implementation impl) : base() {
            IsConnectionParam = true;
            Label = "OAuth 1 Token";
            Key = CONSTS.OAUTH1_DEFAULT_PARAM_KEY;
            OAuth1Implementation = impl;
        }

        protected override void ConfigureFromInputs(eEnvironment environment, bool isRunningInSense, NameValueCollection vals) {
            Token = GetDecryptedValFromUrlOrSettings(environment, isRunningInSense, CONSTS.WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED, vals);
            TokenSecret = GetDecryptedValFromUrlOrSettings(environment, isRunningInSense, CONSTS.WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED, vals);
        }

        public override void AddParametersToUrl(NameValueCollection queryParams) {
            // The flag is lowercased before the comparison, so "True" also enables it. A missing
            // setting counts as "false".
            var inclRefreshToken = Settings.GetSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.INCLUDE_OAUTH_TOKEN_IN_URL, "false").ToString().ToLower();
            if (inclRefreshToken == "true") {
                var val = Settings.GetSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED, "").ToString();
                var secret = Settings.GetSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED, "").ToString();
                // Both values are copied still encrypted and are added even when empty. Add
                // appends rather than replaces, so an existing entry under the same key would gain
                // a second value.
                queryParams.Add(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED, val);
                queryParams.Add(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED, secret);
            }
        }
    }
}
