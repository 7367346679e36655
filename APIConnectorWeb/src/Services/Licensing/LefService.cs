/*
 * Validates a licence for one request and keeps the outcome in its properties for the caller to
 * read afterwards. The public checks first prove the caller holds the serial, by the control code
 * or by the stored checksum. They then take a LEF from the server, falling back to a supplied LEF,
 * or in the offline check use the supplied LEF alone, and run it through IsValid. On success Lef
 * and Checksum hold the accepted values. On failure FailureMessage says why and ExtraMessage may
 * say "offline". Because these fields persist between calls, LicenceManager creates a new instance
 * for each operation.
 */
using System;
using System.Reflection;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Services.Licensing;
using Qlik.Sense.Lef;
using ILefParser = Qlik.Sense.Lef.ILefParser;
using LefParser = Qlik.Sense.Lef.LefParser;
using QlikYZX = Qlik.Sense.Lef.QlikYZX;


namespace APIConnectorWeb.Services.Licensing
{
	public class LefService
	{
		public string Lef
		{
			get { return _lef; }
		}

		public string Checksum
		{
			get { return _checksum; }
		}

        public string ExtraMessage
        {
            get { return _extraMessage; }
        }

	    public string FailureMessage
		{
			get { return _failureMessage; }
		}

        private readonly DateTime _releaseDate;
        private readonly ILogger _logger;

		private string _lef = string.Empty;
		private string _checksum = string.Empty;
        private string _extraMessage = string.Empty;
		/// <summary>
		/// Starts as the generic message, and GetLef or IsValid overwrite it when the cause is
		/// known.
		/// </summary>
		private string _failureMessage = "LEF invalid";

        public LefService(DateTime releaseDate, ILogger logger)
		{
            _releaseDate = releaseDate;
            _logger = logger;
		}

		/// <summary>
		/// The serial and control pair must pass QlikYZX.XYZ1 before any network call is made. On
		/// success the checksum is computed from serial, org and name, so it becomes invalid if any
		/// of them later changes. Any exception is logged and turns into false, and the messages
		/// set so far are kept.
		/// </summary>
		public bool IsValidWithControl(string name, string org, string serial, string control, string currentLef)
		{
            try
            {
                if (!QlikYZX.XYZ1(serial, control))
                {
                    return false;
                }

                var lef = GetLef(name, org, serial, currentLef, _logger);

                if (IsValid(lef, serial))
                {
                    _lef = lef;
                    _checksum = QlikYZX.CalculateSerialCheckString(serial, org, name);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(this, ex, "Exception checking validity.");
            }

			return false;
		}

		/// <summary>
		/// Recomputes the checksum from serial, org and name and compares it with the stored one,
		/// so a changed name or org is rejected before the server is contacted.
		/// </summary>
		public bool IsValidWithChecksum(string name, string org, string serial, string checksum, string currentLef)
		{
            try
            {
                if (checksum != QlikYZX.CalculateSerialCheckString(serial, org, name))
                {
                    return false;
                }

                var lef = GetLef(name, org, serial, currentLef, _logger);
                if (IsValid(lef, serial))
                {
                    _lef = lef;
                    _checksum = QlikYZX.CalculateSerialCheckString(serial, org, name);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(this, ex, "Exception checking validity.");
            }
            return false;
		}

        /// <summary>
        /// Same as IsValidWithChecksum, but with no network step: the supplied LEF is the only one
        /// tested.
        /// </summary>
        public bool IsValidWithChecksumOffline(string name, string org, string serial, string checksum, string currentLef)
        {
            try
            {
                if (checksum != QlikYZX.CalculateSerialCheckString(serial, org, name))
                {
                    return false;
                }

                _logger.Trace(this, "Checking offline LEF.");
                if (IsValid(currentLef, serial))
                {
                    _lef = currentLef;
                    _checksum = QlikYZX.CalculateSerialCheckString(serial, org, name);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(this, ex, "Exception checking validity.");
            }

            return false;
        }

        /// <summary>
        /// Virtual, so a subclass can supply the LEF in place of the network fetch. The executing
        /// assembly's version is sent with the request. A thrown exception and an empty reply are
        /// handled alike. With no fallback LEF the result stays empty and IsValid then fails with
        /// "Could not contact LEF server". With a fallback, that LEF is used, ExtraMessage becomes
        /// "offline" and the failure message goes back to "LEF invalid".
        /// </summary>
        protected virtual string GetLef(string name, string org, string serial, string currentLef, ILogger logger)
	    {
	        var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

	        var lef = string.Empty;

	        try
	        {
                logger.Trace(this, "Attempting to contact LEF server...");
                lef = new LefParser().GetLefFromNet(serial, version, name, org);
	        }
	        catch (Exception ex)
	        {
	            logger.Error(this, ex, "Exception getting LEF from server.");
	        }

            if (string.IsNullOrEmpty(lef))
            {
                logger.Warn(this, "Could not get LEF from server.");
                _failureMessage = "Could not contact LEF server";

                if (string.IsNullOrEmpty(currentLef))
                {
                    logger.Trace(this, "No manual LEF supplied.");
                    _failureMessage = "Could not contact LEF server";
                }
                else
                {
                    logger.Trace(this, "Falling back to manual LEF.");
                    _failureMessage = "LEF invalid";
                    _extraMessage = "offline";
                    lef = currentLef;
                }
            }

            return lef;
	    }

        /// <summary>
        /// The checks stop at the first failure: empty text, a server error reply, a parse failure,
        /// a null or mismatched serial, a blacklisted LEF, a LEF that is neither Qwc level nor a
        /// valid Sense LEF, and expiry against the release date or today.
        /// </summary>
        private bool IsValid(string lef, string serial)
        {
            var parser = new LefParser();
            if (string.IsNullOrEmpty(lef))
            {
                return false;
            }
            // Error replies from the server begin with "|Error", compared ignoring case. Only the
            // internal-server-error variant gets its own retry message; other errors keep whatever
            // message GetLef left.
            if (lef.StartsWith("|Error", StringComparison.OrdinalIgnoreCase))
            {
                if (lef.Contains(LefConstants.InternalLefServerError))
                {
                    _failureMessage = "LEF server error, please try again later";
                }
                return false;
            }
            if (!parser.ParseLef(lef))
            {
                return false;
            }            
            if (serial == null || !parser.IsSerialOk(serial))
            {
                return false;
            }
            if (parser.IsBlacklisted())
            {
                return false;
            }
            var isQschProductLevel = LefHelper.IsQwcProductLevel(parser);
            var isSense = LefHelper.IsValidSenseLef(parser, lef);
            if (!isQschProductLevel && !isSense)
            {
                return false;
            }
            if (LefHelper.IsExpired(parser, _releaseDate))
            {
                return false;
            }
            return true;
        }
	}
}
