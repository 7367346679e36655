/*
 * Per-user preferences (the accepted EULA versions, the sensitive-content flag and a list of IP
 * addresses) are read from and written to a settings storer that ProviderFactory supplies for each
 * user id. Reads and saves pass a callback that writes default values, including an IP list built
 * from the configured defaults and the caller's current address; deletes pass no callback. IP
 * addresses are kept in the store as one comma-separated string and converted to and from a list
 * on every save and read.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers;
using APIConnectorWeb.Startup;
using System.Collections.Generic;
using System.Linq;

namespace APIConnectorWeb.Nancy.Users
{
    public class UserSettings : Interfaces.IUserSettings
    {
        public string AcceptedEulaVersion { get; set; }
        public string AcceptedBetaEulaVersion { get; set; }
        public bool AllowSensitiveContent { get; set; }

        private IEnumerable<string> _ipAddresses;

        public IEnumerable<string> IpAddresses
        {
            get { return _ipAddresses; }
            // Distinct is deferred, so the getter returns a lazy sequence that is re-evaluated on
            // each enumeration; assigning null throws ArgumentNullException here.
            set { _ipAddresses = value.Distinct(); }
        }
    }

    public class UserSettingsManager : APIConnectorWeb.Interfaces.IUserSettingsManager
    {
        private readonly ProviderFactory _providerFactory;
        private readonly string _defaultAllowedIpAddresses;

        public UserSettingsManager(ProviderFactory providerFactory, string defaultAllowedIpAddresses)
        {
            _providerFactory = providerFactory;
            _defaultAllowedIpAddresses = defaultAllowedIpAddresses;
        }

        /// <summary>
        /// The string casts require the stored values for these keys to be strings or null; any
        /// other type throws InvalidCastException. The IP list is split from its comma-separated
        /// form, then passed through IpHelper.AddAliasesIfNecessary.
        /// </summary>
        public Interfaces.IUserSettings GetSettings(string userId, string currentIpAddress)
        {
            var settingsStorer = GetSettingsStorer(userId, currentIpAddress);

            return new UserSettings
            {
                AcceptedEulaVersion = (string)settingsStorer.GetSetting("AcceptedEulaVersion"),
                AcceptedBetaEulaVersion = (string)settingsStorer.GetSetting("AcceptedBetaEulaVersion"),
                AllowSensitiveContent = (bool) settingsStorer.GetSetting("AllowSensitiveContent", false),
                IpAddresses = IpHelper.AddAliasesIfNecessary(CsvHelper.FromCommaSeparatedString((string)settingsStorer.GetSetting("IpAddresses")))
            };
        }

        /// <summary>
        /// Writes all four keys every time, so a null field on the argument overwrites the stored
        /// value. IP addresses are cleaned with IpHelper.Cleanup before they are joined with
        /// commas.
        /// </summary>
        public void SaveSettings(string userId, Interfaces.IUserSettings userSettings, string currentIpAddress)
        {
            var settingsStorer = GetSettingsStorer(userId, currentIpAddress);

            settingsStorer.SaveSetting("AcceptedEulaVersion", userSettings.AcceptedEulaVersion);
            settingsStorer.SaveSetting("AcceptedBetaEulaVersion", userSettings.AcceptedBetaEulaVersion);
            settingsStorer.SaveSetting("AllowSensitiveContent", userSettings.AllowSensitiveContent);
            settingsStorer.SaveSetting("IpAddresses", CsvHelper.ToCommaSeparatedString(IpHelper.Cleanup(userSettings.IpAddresses)));
        }

        /// <summary>
        /// Passes false so the storer is fetched without the default-writing callback before its
        /// settings are deleted.
        /// </summary>
        public void DeleteAllSettings(string userId, string currentIpAddress)
        {
            var settingsStorer = GetSettingsStorer(userId, currentIpAddress, false);

            settingsStorer.DeleteAllSettings();
        }

        /// <summary>
        /// setDefaultValueFunc stays null unless setDefaultValues is true. When set, it writes
        /// empty EULA versions, false for sensitive content and the cleaned default IP list, with
        /// currentIpAddress captured by the lambda. GetUserSettingsService decides when the
        /// callback runs.
        /// </summary>
        private ISettingsStorer GetSettingsStorer(string userId, string currentIpAddress, bool setDefaultValues=true)
        {
            System.Action<ISettingsStorer> setDefaultValueFunc=null;
            if (setDefaultValues)
            {
                setDefaultValueFunc = (settingsStorer) =>
                {
                    settingsStorer.SaveSetting("AcceptedEulaVersion", "");
                    settingsStorer.SaveSetting("AcceptedBetaEulaVersion", "");
                    settingsStorer.SaveSetting("AllowSensitiveContent", false);
                    settingsStorer.SaveSetting("IpAddresses", CsvHelper.ToCommaSeparatedString(IpHelper.CleanupDefaults(_defaultAllowedIpAddresses, currentIpAddress)));
                };
            }

            return _providerFactory.GetUserSettingsService(userId, setDefaultValueFunc);
        }
    }
}
