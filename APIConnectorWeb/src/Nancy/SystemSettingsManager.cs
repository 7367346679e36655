/*
 * Reads and writes the logging level and proxy part of the deploy config file whose path is given
 * at construction, and exchanges it as an API_SystemSettings object. Load goes through
 * DeployHelper.Load and returns the proxy password as plain text, decrypting it when the file
 * marks it encrypted. Save hands the values to DeployHelper.SaveSystemSettings, which encrypts the
 * password again. The only state kept between calls is the updated flag, which Save sets and Load
 * then reports.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorWeb.ApiTypes;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Services.Deploy;

namespace APIConnectorWeb.Nancy
{
    public class SystemSettingsManager : ISystemSettingsManager
    {
        private readonly string _deployConfigPath;
        /// <summary>
        /// Starts false and is set to true by the first successful Save; nothing resets it, so
        /// every later Load on this instance reports IsUpdated as true.
        /// </summary>
        private bool _isUpdated;

        public SystemSettingsManager(string deployConfigPath)
        {
            _deployConfigPath = deployConfigPath;
        }

        public API_SystemSettings Load()
        {
            // Reads the file fresh on each call, so edits made outside this class are picked up;
            // DeployHelper.Load throws if the file is missing or fails its checks.
            var deploy = DeployHelper.Load(_deployConfigPath);

            return new API_SystemSettings
            {
                LoggingLevel = deploy.LoggingLevel,
                UseProxy = deploy.Proxy.UseProxy,
                ProxyAddress = deploy.Proxy.ProxyAddress,
                ProxyDomain = deploy.Proxy.ProxyDomain,
                ProxyUsername = deploy.Proxy.ProxyUsername,
                ProxyPassword = string.IsNullOrEmpty(deploy.Proxy.ProxyPassword.Value)
                    ? ""
                    : (deploy.Proxy.ProxyPassword.IsEncrypted
                        ? QwcHelpers.MasterDecrypt(deploy.Proxy.ProxyPassword.Value)
                        : deploy.Proxy.ProxyPassword.Value),
                IsUpdated = _isUpdated
            };
        }

        /// <summary>
        /// Only the logging level is checked; the error text is written back onto the settings
        /// object, and an empty string there means the value passed.
        /// </summary>
        public bool Validate(API_SystemSettings settings)
        {
            bool isValid = true;

            // ReSharper disable once StringLiteralTypo
            if (string.IsNullOrEmpty(settings.LoggingLevel))
            {
                settings.LoggingLevelValidationError = "Value required";
                isValid = false;
            }
            else if (!settings.LoggingLevelPossibleValues.Contains(settings.LoggingLevel))
            {
                settings.LoggingLevelValidationError = "Invalid value";
                isValid = false;
            }
            else
            {
                settings.LoggingLevelValidationError = "";
            }

            return isValid;
        }

        public void Save(API_SystemSettings settings)
        {
            string logginglevel = settings.LoggingLevel;
            
            // The password is passed as plain text; SaveSystemSettings encrypts it and marks it
            // encrypted, which is why Load decrypts it on the way back.
            var proxy = new Proxy
            {
                UseProxy = settings.UseProxy,
                ProxyAddress = settings.ProxyAddress,
                ProxyDomain = settings.ProxyDomain,
                ProxyUsername = settings.ProxyUsername,
                ProxyPassword = {Value = settings.ProxyPassword}
            };

            DeployHelper.SaveSystemSettings(logginglevel, proxy, _deployConfigPath);

            // Set only after the file write returns, so a throwing save leaves the flag unchanged.
            _isUpdated = true;
            
            settings.IsUpdated = _isUpdated;
        }
    }
}
