/*
 * Base class for OAuth token parameters. When asked to update, a subclass's ConfigureFromInputs
 * reads encrypted token values from the request's query string, falling back on settings, and
 * decrypts them through GetDecryptedValFromUrlOrSettings. The context-tracking members do nothing,
 * so these parameters never report a value from context.
 */
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters {
    public abstract class ParameterOAuth : ParameterBase
    {
        public readonly IList<ParameterSimple> DependentParameters = new List<ParameterSimple>();

        protected ParameterOAuth() : base()
        {

        }

        public override void Initialise(FileSystemAccess fileSystemAccess)
        {

        }

        public abstract void AddParametersToUrl(NameValueCollection queryParams);
        protected abstract void ConfigureFromInputs(eEnvironment environment, bool isRunningInSense, NameValueCollection queryParams);

        /// <summary>
        /// Only the updateCurrentValue flag is used. The mandatory flag, encryptor and file access
        /// are ignored, and decryption uses the ParamEncryptor property, which must already be set.
        /// </summary>
        public override void ValidateAndUpdateCurrentValue(RequestPackage requestPackage, bool mandatory, IEncryptor encryptor, FileSystemAccess fileSystemAccess, bool updateCurrentValue)
        {
            //if not updateCurrentValue ignore 
            if (updateCurrentValue) {
                ConfigureFromInputs(requestPackage.Environment, requestPackage.IsRunningInSense, requestPackage.QueryParams);
            }
        }

        protected string GetDecryptedValFromUrlOrSettings(eEnvironment environment, bool isRunningInSense, string key, NameValueCollection urlParams)
        {
            // The same key is used for both the query string and settings, with no old keys and an
            // empty default, so a value missing from both gives an empty string and skips
            // decryption.
            string val = GetInputParametersValue(environment, isRunningInSense, eInputParameterMode.TryUrlFallBackOnSettings, key, null, key, urlParams, "");
            if (!string.IsNullOrEmpty(val)) {
                try {
                    return ParamEncryptor.Decrypt(val);
                } catch (Exception e) {
                    // The message carries the value's length and key but never the value itself,
                    // and the decryption error is kept as the inner exception.
                    throw new QwcException(@"Error decrypting value (length " + val.Length + @") of key " + key + ". Please ensure this has been correctly generated.", e);
                }
            } else {
                return "";
            }
        }

        public override void ClearValueFromContext()
        {
        }

        public override bool HasValueFromContext(RequestPackage requestPackage)
        {
            return false;
        }

        public override void ResetCurrentValue()
        {
        }
    }
}
