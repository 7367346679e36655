/*
 * Keeps the process's single current licence, a LEF with its name, org, serial and checksum, and
 * answers licensing questions from it. StartupCheck loads the stored licence with offline
 * validation, tries an online refresh, enforces the product time bomb and, unless multiple
 * instances are allowed, claims a mutex named after the assembly GUID. Apply, Refresh and Delete
 * change the licence: each persists through the encrypted settings store, replaces CurrentLef and
 * raises LicenceChanged. Most public members take _lock, so readers see a whole CurrentLefDetails
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Services.Licensing;

using APIConnectorInterfaces;

namespace APIConnectorWeb.Services.Licensing
{
    public sealed class LicenceManager : ILicenceManager, ILicenceChanged
    {
        /// <summary>
        /// Settings-store keys for the saved licence; the checksum key is the only one saved
        /// through the encrypted calls.
        /// </summary>
        private static readonly string NAME = "Name";
        private static readonly string ORG = "Org";
        private static readonly string SERIAL = "Serial";
        private static readonly string LEF = "Lef";
        private static readonly string CHECKSUM = "CS";
        private static readonly int MAX_LOGINS = 200;

        /// <summary>
        /// Guards _currentLef and every load, apply, refresh and delete step, so a licence change
        /// and a read never interleave.
        /// </summary>
        private readonly Object _lock = new Object();

        private readonly IEnumerable<IConnectorLicenceInfo> _licenceInfos;
        private readonly IEncryptedSettingsStorer _settingsStorer;
        private readonly DateTime _releaseDate;
        private readonly DateTime _productTimeBombDate;
        private readonly DateTime _betaTimeBombDate;
        private readonly ILogger _logger;
        /// <summary>
        /// Kept in a field so the mutex obtained at startup stays referenced for the manager's
        /// lifetime.
        /// </summary>
        private Mutex _runningInstanceMutex;
        private bool _allowMultipleInstances;

        private ILefServiceFactory _lefServiceFactory = new LefServiceFactory();

        /// <summary>
        /// Built with a 30-day TimeSpan; every expiry test in this class goes through this one
        /// shared instance.
        /// </summary>
        private static readonly ExpiryHelper _expiryHelper = new ExpiryHelper(TimeSpan.FromDays(30));

        internal void SetLefServiceFactoryForTest(ILefServiceFactory lefServiceFactory)
        {
            _lefServiceFactory = lefServiceFactory;
        }

        private CurrentLefDetails _currentLef = CurrentLefDetails.None;

        public CurrentLefDetails CurrentLef
        {
            get
            {
                lock (_lock)
                {
                    return _currentLef;
                }
            }
            // Has no lock of its own; every caller already holds _lock.
            private set { _currentLef = value; }
        }

        /// <summary>
        /// Gives "N/A" when there is no licence or when the LEF has no parseable time-limit end
        /// date.
        /// </summary>
        public string ExpiryDate
        {
            get
            {
                lock (_lock)
                {
                    var expiryDate = GetExpiryDate();
                    if (expiryDate.HasValue)
                    {
                        return expiryDate.Value.EXT_ToStringInvariant(CONSTS.FormatStrings.UNAMBIGUOUS_DATE_FORMAT_STRING);
                    }

                    return "N/A";
                }
            }
        }

        /// <summary>
        /// For a licence, this describes the time-limit end and is empty when there is none.
        /// Without a licence it describes the product time bomb, for example "expired - please
        /// download a newer version of the product".
        /// </summary>
        public string ExpiryMessage
        {
            get
            {
                lock (_lock)
                {
                    if (_currentLef.IsLicensed)
                    {
                        var expiryDate = GetExpiryDate();
                        if (expiryDate.HasValue)
                        {
                            return GetExpiryMessage(expiryDate.Value);
                        }
                        return string.Empty;
                    }

                    return GetExpiryMessage(_productTimeBombDate, " - please download a newer version of the product");
                }
            }
        }

        /// <summary>
        /// Licensed: Yellow when the time limit falls within the expiry helper's soon window,
        /// otherwise Green, including when there is no time limit. Unlicensed: Yellow when the
        /// product time bomb is within that window, otherwise Red.
        /// </summary>
        public LicenceState State
        {
            get
            {
                lock (_lock)
                {
                    if (_currentLef.IsLicensed)
                    {
                        var expiryDate = GetExpiryDate();
                        if (expiryDate.HasValue && _expiryHelper.ExpiringSoon(DateTime.Now, expiryDate.Value))
                        {
                            return LicenceState.Yellow;
                        }

                        return LicenceState.Green;
                    }
                    if (_expiryHelper.ExpiringSoon(DateTime.Now, _productTimeBombDate))
                    {
                        return LicenceState.Yellow;
                    }

                    return LicenceState.Red;
                }
            }
        }

        /// <summary>
        /// Reads the end date of the raw time-limit line; null when unlicensed or when that date
        /// does not parse.
        /// </summary>
        private DateTime? GetExpiryDate()
        {
            if (_currentLef.IsLicensed)
            {
                return LefHelper.GetLefLine(_currentLef.Lef, LefConstants.Timelimit).ToDate;
            }

            return null;
        }

        /// <summary>
        /// The tests run from the most to the least urgent and the first match wins, so an already
        /// expired date never reports a day count. Beyond the soon window the message is empty.
        /// </summary>
        private static string GetExpiryMessage(DateTime expiry, string extraInfo = null)
        {
            if (_expiryHelper.Expired(DateTime.Now, expiry))
            {
                return $"expired{extraInfo}";
            }
            if (_expiryHelper.ExpiresToday(DateTime.Now, expiry))
            {
                return $"expires today{extraInfo}";
            }
            if (_expiryHelper.ExpiresTomorrow(DateTime.Now, expiry))
            {
                return $"expires in 1 day{extraInfo}";
            }
            if (_expiryHelper.ExpiringSoon(DateTime.Now, expiry))
            {
                return $"expires in {_expiryHelper.DaysUntilExpiry(DateTime.Now, expiry)} days{extraInfo}";
            }

            return string.Empty;
        }

        public bool IsLicensed
        {
            get
            {
                lock (_lock)
                {
                    return _currentLef.IsLicensed;
                }
            }
        }

        public bool IsLicensedAsServer
        {
            get
            {
                lock (_lock)
                {
                    return _currentLef.IsLicensed;
                }
            }
        }

        /// <summary>
        /// Reads the test-edition line, comparing its value with YES in any letter case; false
        /// whenever there is no licence.
        /// </summary>
        public bool IsTestServer
        {
            get
            {
                if (_currentLef.IsLicensed)
                {
                    var testServerLine = LefHelper.GetLefLine(_currentLef.Lef, LefConstants.TestEdition);
                    if (testServerLine.Value.ToUpper() == "YES")
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Same pattern as IsTestServer, using the OEM-edition line.
        /// </summary>
        public bool IsOem
        {
            get
            {
                if (_currentLef.IsLicensed)
                {
                    var oemLine = LefHelper.GetLefLine(_currentLef.Lef, LefConstants.OemEdition);
                    if (oemLine.Value.ToUpper() == "YES")
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool AllowMultipleInstances => _allowMultipleInstances;
        
        public void SetAllowMultipleInstancesForTest(bool allowMultipleInstances)
        {
            _allowMultipleInstances = allowMultipleInstances;
        }

        /// <summary>
        /// A fixed limit that does not depend on the LEF.
        /// </summary>
        public int NumberOfLogins { get { return MAX_LOGINS; } }

        public LicenceManager(IEnumerable<IConnectorLicenceInfo> connectorLicenceInfos, IEncryptedSettingsStorer settingsStorer, DateTime releaseDate, DateTime productTimeBombDate, DateTime betaTimeBombDate, ILogger logger)
        {
            _licenceInfos = connectorLicenceInfos;
            _settingsStorer = settingsStorer;
            _releaseDate = releaseDate;
            _productTimeBombDate = productTimeBombDate;
            _betaTimeBombDate = betaTimeBombDate;
            _logger = logger;
        }

        /// <summary>
        /// The connector is looked up by exact id, and an unknown id is logged and treated as
        /// unlicensed.
        /// </summary>
        public bool IsConnectorLicensed(string connectorId)
        {
            lock (_lock)
            {
                var connectorInfo = _licenceInfos.FirstOrDefault(info => info.Id == connectorId);
                if (connectorInfo == null)
                {
                    _logger.Warn(this, $"Could not find connector with id '{connectorId}'");
                    return false;
                }

                switch (connectorInfo.PriceBand)
                {
                    case ePriceBand.Premium:
                        // A premium connector first needs its own LEF line with the value YES and
                        // a parseable end date, and is then licensed until that date. A YES line
                        // with no valid end date falls through to the extended Sense LEF check.
                        var line = LefHelper.GetLefLine(_currentLef.Lef, connectorInfo.LefAttributeName);
                        if (line.Value.ToUpper() == "YES" && line.ToDate != null)
                        {
                            return !_expiryHelper.Expired(DateTime.Now, line.ToDate.Value);
                        }

                        // check extended SENSE LEF
                        if (LefHelper.IsValidSenseLefForPremiumConnector(_currentLef.Lef))
                        {
                            return true;
                        }

                        return false;
                    // Awesome and Basic connectors need no licence. Beta ones are licensed until
                    // the beta time bomb. Internal ones and any unlisted band are never licensed.
                    case ePriceBand.Awesome:
                        return true;
                    case ePriceBand.Beta:
                        return !_expiryHelper.Expired(DateTime.Now, _betaTimeBombDate);
                    case ePriceBand.Internal:
                        return false;
                    case ePriceBand.Basic:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Shows the date that gates the connector: the premium line's end date or the beta time
        /// bomb. It returns "N/A" for an unknown id, for other bands, and for a premium connector
        /// licensed only through the Sense LEF.
        /// </summary>
        public string GetConnectorExpiry(string connectorId)
        {
            lock (_lock)
            {
                var connectorInfo = _licenceInfos.FirstOrDefault(info => info.Id == connectorId);
                if (connectorInfo == null)
                {
                    _logger.Warn(this, $"Could not find connector with id '{connectorId}'");
                }
                else if (connectorInfo.PriceBand == ePriceBand.Premium)
                {
                    var line = LefHelper.GetLefLine(_currentLef.Lef, connectorInfo.LefAttributeName);
                    if (line.Value.ToUpper() == "YES" && line.ToDate != null)
                    {
                        return line.ToDate.Value.EXT_ToStringInvariant(CONSTS.FormatStrings.UNAMBIGUOUS_DATE_FORMAT_STRING);
                    }
                }
                else if (connectorInfo.PriceBand == ePriceBand.Beta)
                {
                    return _betaTimeBombDate.EXT_ToStringInvariant(CONSTS.FormatStrings.UNAMBIGUOUS_DATE_FORMAT_STRING);
                }

                return "N/A";
            }
        }

        public string BetaExpiryDate {
            get
            {
                return _betaTimeBombDate.EXT_ToStringInvariant(CONSTS.FormatStrings.UNAMBIGUOUS_DATE_FORMAT_STRING);
            }
        }

        /// <summary>
        /// The inputs are normalised before validation, so stray spaces typed into a form do not
        /// break the control or checksum tests.
        /// </summary>
        public LefResult Apply(string name, string org, string serial, string control, string manualLef)
        {
            lock (_lock)
            {
                name = CleanupInput(name);
                org = CleanupInput(org);
                serial = CleanupInput(serial, removeAllWhitespace: true);
                control = CleanupInput(control);
                manualLef = CleanupInput(manualLef);

                // A fresh service means its messages describe only this attempt.
                var lefService = _lefServiceFactory.Create(_releaseDate, _logger);
                if (lefService.IsValidWithControl(name, org, serial, control, manualLef))
                {
                    var currentLef = CurrentLefDetails.Create(name, org, serial, lefService.Checksum, lefService.Lef);

                    // Saved before CurrentLef is replaced, so if Save throws, the exception leaves
                    // Apply and the in-memory licence is unchanged.
                    Save(currentLef);

                    CurrentLef = currentLef;
                    _logger.Info(this, $"Applied LEF (serial={serial})");

                    // Raised while _lock is held; Monitor locks are re-entrant, so a handler on
                    // the same thread can still read the locked properties.
                    FireLicenceChangedEvent();

                    return LefResult.Successful(lefService.ExtraMessage);
                }

                return LefResult.Failed(lefService.FailureMessage);
            }
        }

        /// <summary>
        /// Needs an existing licence, and because AutoUpdate passes no fallback LEF, it succeeds
        /// only when the server answers.
        /// </summary>
        public LefResult Refresh()
        {
            lock (_lock)
            {
                return AutoUpdate();
            }
        }

        public LefResult Delete()
        {
            lock (_lock)
            {
                try
                {
                    var oldSerial = _currentLef.SerialNumber;

                    // Clears every stored key, which also makes Load find nothing at the next
                    // startup.
                    _settingsStorer.DeleteAllSettings();
                    CurrentLef = CurrentLefDetails.None;
                    _logger.Info(this, $"Deleted LEF (serial={oldSerial})");

                    FireLicenceChangedEvent();

                    return LefResult.Successful();
                }
                catch (Exception ex)
                {
                    _logger.Error(this, ex, "Could not delete LEF.");
                }

                return LefResult.Failed("Could not delete LEF");
            }
        }

        /// <summary>
        /// The order matters: the stored licence must be loaded before AutoUpdate can refresh it,
        /// and the time-bomb test must follow both so that a licence from either step counts.
        /// </summary>
        public void StartupCheck(Action<string> startupLogger)
        {
            lock (_lock)
            {
                Load();

                // The refresh result is ignored, so an unreachable server leaves the licence
                // loaded offline in place.
                AutoUpdate();
                // An unlicensed product past its time bomb stops startup with an exception.
                if (!_currentLef.IsLicensed && _expiryHelper.Expired(DateTime.Now, _productTimeBombDate))
                {
                    _logger.Warn(this, $"{CONSTS.ProductName} has expired.");
                    throw new QwcException(CONSTS.LICENCE_TIME_LIMIT_EXCEEDED);
                }

                startupLogger("Checking for other running instances...");

                if (AllowMultipleInstances)
                {
                    return;
                }

                // The mutex is named from the assembly's GuidAttribute, so separate processes of
                // this assembly contend for the same mutex.
                var guid = ((GuidAttribute) Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value;
                try
                {
                    bool createdNew;
                    // If the mutex already existed, another instance holds it and startup fails.
                    // Denied access to it is reported as the same failure.
                    _runningInstanceMutex = Util.GetGloballyAccessibleMutex(guid, out createdNew);
                    if (!createdNew)
                    {
                        throw new QwcException(CONSTS.MULTIPLE_INSTANCES_NOT_PERMITTED);
                    }
                }
                catch (UnauthorizedAccessException uae)
                {
                    throw new QwcException(CONSTS.MULTIPLE_INSTANCES_NOT_PERMITTED, uae);
                }
            }
        }

        /// <summary>
        /// Runs only if the store holds any key. The stored LEF is checked offline with the stored
        /// checksum, so no network call is made here. Any exception while reading or validating is
        /// logged, and CurrentLef stays unchanged.
        /// </summary>
        private void Load()
        {
            if (_settingsStorer.GetAllKeys().Any())
            {
                try
                {
                    var name = _settingsStorer.GetSetting(NAME).ToString();
                    var org = _settingsStorer.GetSetting(ORG).ToString();
                    var serial = _settingsStorer.GetSetting(SERIAL).ToString();
                    var lef = _settingsStorer.GetSetting(LEF).ToString();
                    var checksum = _settingsStorer.GetEncryptedSetting(CHECKSUM).ToString();

                    name = CleanupInput(name);
                    org = CleanupInput(org);
                    serial = CleanupInput(serial, removeAllWhitespace: true);
                    lef = CleanupInput(lef);
                    checksum = CleanupInput(checksum);

                    var lefService = _lefServiceFactory.Create(_releaseDate, _logger);
                    if (lefService.IsValidWithChecksumOffline(name, org, serial, checksum, lef))
                    {
                        CurrentLef = CurrentLefDetails.Create(name, org, serial, lefService.Checksum, lefService.Lef);
                        _logger.Info(this, $"Loaded LEF (serial={serial})");

                        FireLicenceChangedEvent();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(this, ex, "Could not load LEF.");
                }
            }
        }

        /// <summary>
        /// Re-fetches the LEF using the stored identity and checksum. On success the refreshed
        /// licence is saved and replaces the current one; on failure the current licence is kept
        /// and only the failure message is returned.
        /// </summary>
        private LefResult AutoUpdate()
        {
            if (!_currentLef.IsLicensed)
            {
                return LefResult.Failed("No current LEF");
            }

            var lefService = _lefServiceFactory.Create(_releaseDate, _logger);
            if (lefService.IsValidWithChecksum(_currentLef.Name, _currentLef.Org, _currentLef.SerialNumber, _currentLef.Checksum, null))
            {
                var currentLef = CurrentLefDetails.Create(_currentLef.Name, _currentLef.Org, _currentLef.SerialNumber, lefService.Checksum, lefService.Lef);

                Save(currentLef);

                CurrentLef = currentLef;
                _logger.Info(this, $"Auto updated LEF (serial={_currentLef.SerialNumber})");

                FireLicenceChangedEvent();

                return LefResult.Successful(lefService.ExtraMessage);
            }

            return LefResult.Failed(lefService.FailureMessage);
        }

        private void Save(CurrentLefDetails lefDetails)
        {
            _settingsStorer.SaveSetting(NAME, lefDetails.Name);
            _settingsStorer.SaveSetting(ORG, lefDetails.Org);
            _settingsStorer.SaveSetting(SERIAL, lefDetails.SerialNumber);
            _settingsStorer.SaveSetting(LEF, lefDetails.Lef);
            _settingsStorer.SaveEncryptedSetting(CHECKSUM, lefDetails.Checksum);
        }

        /// <summary>
        /// Null becomes empty before Trim. With removeAllWhitespace only spaces are stripped from
        /// inside, so "  12 34\t" gives "1234", but a tab between characters would stay.
        /// </summary>
        private string CleanupInput(string input, bool removeAllWhitespace = false)
        {
            if (input == null)
            {
                input = string.Empty;
            }

            input = input.Trim();

            if (removeAllWhitespace)
            {
                input = input.Replace(" ", string.Empty);
            }

            return input;
        }

        /// <summary>
        /// The handler is copied to a local first so that it cannot become null between the check
        /// and the call.
        /// </summary>
        private void FireLicenceChangedEvent()
        {
            var handler = LicenceChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler LicenceChanged;
    }
}
