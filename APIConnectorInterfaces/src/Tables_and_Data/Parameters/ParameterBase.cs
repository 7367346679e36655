using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters {
    /// <summary>
    /// Contains a name, a type, and the configured value of an input parameter.
    /// </summary>
    public abstract class ParameterBase {
        public abstract void ValidateAndUpdateCurrentValue(RequestPackage requestPackage, bool mandatory, IEncryptor encryptor, FileSystemAccess fileSystemAccess, bool updateCurrentValue);

        /// <summary>
        /// Clear any previous current setting(s). Meant to be implemented only by those overridden, logic being that some input parameters
        /// may persist between calls; for example API key.
        /// </summary>
        public abstract void ClearValueFromContext();

        /// <summary>
        /// Whether the parameter has been set to a value from the current context or not. Context is: request, loader attributes, or the settings file.
        /// </summary>
        /// <returns></returns>
        public abstract bool HasValueFromContext(RequestPackage requestPackage);

        /// <summary>
        /// Blank out any current value
        /// </summary>
        public abstract void ResetCurrentValue();

        /// <summary>
        /// Important to call this before using a parameter.
        /// </summary>
        public abstract void Initialise(FileSystemAccess fileSystemAccess);

        public ISettingsStorer Settings { get; set; }

        public IEncryptor ParamEncryptor { get; set; }

        /// <summary>
        /// The Settings / Parameters Storer Key Name
        /// </summary>
        public string Key { get; protected set; }

        /// <summary>
        /// All the keys, including OAuth keys
        /// </summary>
        public virtual IEnumerable<String> AllKeys {
            get {
                return new List<String>() { Key };
            }
        }

        /// <summary>
        /// True if the parameter has Any OAuth keys
        /// </summary>
        public bool HasOAuthKeys
        {
            get
            {
                return OAuthKeys.Any();
            }
        }

        /// <summary>
        /// The read only related OAuth keys
        /// </summary>
        public virtual IEnumerable<String> OAuthKeys
        {
            get
            {
                return Enumerable.Empty<String>();
            }
        }

        /// <summary>
        /// The user friendly label for the parameter
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// If the parameter is hidden in the input UI
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Get the value for a given parameter either from the query-string or settings file, or either option, or both, depending on input mode.
        /// </summary>
        /// <param name="isRunningInSense"></param>
        /// <param name="mode"></param>
        /// <param name="queryParamKey"></param>
        /// <param name="oldKeys"></param>
        /// <param name="settingsFileKey"></param>
        /// <param name="urlQueryParams"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        protected string GetInputParametersValue(eEnvironment environment, bool isRunningInSense, eInputParameterMode mode, string queryParamKey, string[] oldKeys, string settingsFileKey, NameValueCollection urlQueryParams, string defaultValue)
        {
            // When running in Sense, the settings store is looked up with the query-string key
            // instead of the settings-file key.
            string settingsKey = isRunningInSense ? queryParamKey : settingsFileKey;

            // A URL value is used whenever its key is present, even if it is empty. Old keys are
            // tried in the order given, after the current key.
            Func<string> getFromQueryParamsOrNull = () => {
                if (urlQueryParams != null) {
                    if (urlQueryParams[queryParamKey] != null) {
                        return urlQueryParams[queryParamKey];
                    }
                    if (oldKeys != null) {
                        foreach (string oldKey in oldKeys) {
                            if (urlQueryParams[oldKey] != null) {
                                return urlQueryParams[oldKey];
                            }
                        }
                    }
                }
                return null;
            };

            // With no old keys, the store's own default handling applies. With old keys, the first
            // key that exists in the store wins, the current key first, and defaultValue is used
            // if none exist.
            Func<string> getFromSettingsOrDefault = () => {
                if (oldKeys == null) {
                    // Settings must be set before any mode that reads settings, or this line
                    // throws.
                    return Settings.GetSetting(settingsKey, defaultValue).ToString();
                }
                IEnumerable<string> keys = new[] { settingsKey }.Concat(oldKeys);
                IEnumerable<string> storerKeys = Settings.GetAllKeys();
                foreach (string key in keys) {
                    if (storerKeys.Contains(key)) {
                        return Settings.GetSetting(key, defaultValue).ToString();
                    }
                }
                return defaultValue;
            };

            switch (mode) {

                case eInputParameterMode.TrySettingsOnly:
                    return getFromSettingsOrDefault();

                // The URL wins over settings only when the key is actually present. An empty URL
                // value still overrides settings.
                case eInputParameterMode.TryUrlFallBackOnSettings:
                    string valFromUrlOrNull = getFromQueryParamsOrNull();
                    if (valFromUrlOrNull != null) {
                        return valFromUrlOrNull;
                    }
                    return getFromSettingsOrDefault();

                // A data request reads only the URL, and the web interface reads only settings.
                // Any other environment throws.
                case eInputParameterMode.OnlyTryUrlInWebServerOnlyTrySettingsInUI:
                    switch (environment) {
                        case eEnvironment.DataRequest:
                            string valFromUrlOrNullII = getFromQueryParamsOrNull();
                            if (valFromUrlOrNullII != null) {
                                return valFromUrlOrNullII;
                            }
                            return defaultValue;
                        case eEnvironment.WebUserInterface:
                            return getFromSettingsOrDefault();
                        default:
                            throw new APIConnectorException($"Unsupported environment ({environment})", this);
                    }

                default:
                    throw new APIConnectorException($"Unsupported mode ({mode})", this);
            }
        }

            /// <summary>
            /// Connection type params are those which are specific to an API connection.
            /// Other types of params are things like this[ax_delta_time], or, [Number of results].
            /// **which need to be validated before the request is issued...
            /// </summary>
          public bool IsConnectionParam { get; set; }

        /// <summary>
        /// Defaults to false. Subclasses override this to declare the modes they support.
        /// </summary>
        public virtual bool HasInputParameterMode(eInputParameterMode mode)
        {
            return false;
        }
    }
}
