/*
 * Defines a single-valued input parameter that keeps its settings, validation rules and current
 * value as strings. It is configured through chained setters and AddValidationRule, and then
 * Initialise builds the rule list once; adding rules after that throws. At request time
 * ValidateAndUpdateCurrentValue takes the value from context, which stays cached until
 * ClearValueFromContext. It then substitutes defaults, decrypts, resolves multi-line file
 * references and validates, and only after all that does it store CurrentValue. The CurrentValueAs
 * methods convert the stored string and fall back on DefaultValue when it is empty, and ToXml
 * describes the whole configuration as XML.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using static APIConnectorInterfaces.CONSTS;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
	[DebuggerDisplay("ParameterSimple ({Key,nq}={CurrentValue}, Default={DefaultValue})")]
	public class ParameterSimple : ParameterBase
	{
		/// <summary>
		/// Builds a Parameter element describing the configuration. The caller supplies mandatory
		/// because the parameter does not hold it. XElement leaves out null children, such as the
		/// possible-value elements for UI types other than lists. ValidationRules stays empty until
		/// Initialise has filled _validationRules.
		/// </summary>
		public static XElement ToXml(ParameterSimple ps, bool mandatory)
		{
			bool overridableByAddingToLoadUrl = false;
			// OverridableByAddingToRequestURL is true only for TryUrlFallBackOnSettings parameters
			// that are also DontInclude; every other combination leaves it false.
			if (ps.AdditionalUrlParameterMode == eIncludeInAdditionalUrlParametersMode.DontInclude)
			{
				overridableByAddingToLoadUrl = ps.ParameterMode == eInputParameterMode.TryUrlFallBackOnSettings;
			}

			XElement possibleValues = null;
			XElement possibleValueSource = null;
			if (ps.UiType == eParameterExUIType.DropDown || ps.UiType == eParameterExUIType.DropDownWhichAllowsText || ps.UiType == eParameterExUIType.CheckedList)
			{
				var pv = "";
				if (ps.PossibleValues != null)
					pv = string.Join(",", ps.PossibleValues.Select((a) => a.Value + "|" + a.FriendlyName));
				possibleValues = new XElement("PossibleValues", pv);
				possibleValueSource = new XElement("PossibleValueSource", ps.PossibleValueSource);
			}

			// Each rule is listed as its class name and description, in the order the rules run.
			var xValidationRules = new XElement("ValidationRules", ps._validationRules?.Select((cvr) => new XElement("ValidationRule", cvr.GetType().Name + ": " + cvr.Description)));

			return new XElement("Parameter",
				new XElement("ParameterType", "ParameterSimple"),
				new XElement("IsConnectionParam", ps.IsConnectionParam),
				new XElement("Key", ps.Key),
				new XElement("SettingsFileKey", ps.SettingsFileKey),
				new XElement("Label", ps.Label),
				new XElement("Hidden", ps.Hidden),
				new XElement("Minimum", ps.Minimum),
				new XElement("Maximum", ps.Maximum),
				new XElement("DefaultValue", ps.DefaultValue),
				new XElement("InitialUIValue", ps.InitialUIValue),
				possibleValueSource,
				possibleValues,
				new XElement("Encrypted", ps.Encrypted),
				new XElement("Mandatory", mandatory), new XElement("Notes", ps.Notes), new XElement("Type", ps.Type),
				xValidationRules, new XElement("UIType", ps.UiType), new XElement("ParameterMode", ps.ParameterMode),
				new XElement("AdditionalUrlParameterMode", ps.AdditionalUrlParameterMode),
				new XElement("OverridableByAddingToRequestURL", overridableByAddingToLoadUrl),
				new XElement("SenseMetaData"),
				new XElement("useSharedValue", ps.SenseMetaData_useSharedValue)
				);
		}

		private readonly string _settingsFileKey;

		/// <summary>
		/// Falls back on Key when no separate settings key was given, so an empty or null
		/// settingsFileKey reads settings under Key.
		/// </summary>
		public string SettingsFileKey
		{
			get
			{
				if (string.IsNullOrEmpty(_settingsFileKey))
					return Key;

				return _settingsFileKey;
			}
		}

		public string[] OldKeys { get; set; }

		public override IEnumerable<string> AllKeys
		{
			get { return GetAllKeys(OldKeys, base.AllKeys); }
		}

		/// <summary>
		/// Old keys come first, followed by the base keys; with no old keys the base sequence is
		/// returned as it is.
		/// </summary>
		static IEnumerable<string> GetAllKeys(string[] oldKeys, IEnumerable<string> baseKeys)
		{
			if (oldKeys == null)
				return baseKeys;

			var keys = new List<string>(oldKeys);
			keys.AddRange(baseKeys);
			return keys;
		}

		public string DefaultValue { get; set; }

		public string InitialUIValue { get; set; }

		public string CurrentValue { get; set; }
		/// <summary>
		/// Minimum and Maximum are copied into the numeric rules when Initialise runs, so changing
		/// them afterwards does not affect validation.
		/// </summary>
		public int Minimum { get; set; }
		public int Maximum { get; set; } = int.MaxValue;
		public bool Encrypted { get; set; }

		/// <summary>
		/// Every name after Static shares the value of RunCommand, so only two distinct values
		/// exist and the alias names cannot be told apart when compared at run time.
		/// </summary>
		public enum ePossibleValueSource
		{
			Static,
			RunCommand,
			Dynamic = RunCommand,
			DynamicallyPopulatedList = RunCommand,
			calculated = RunCommand,
			WhenRequired = RunCommand
		}

		public ePossibleValueSource PossibleValueSource { get; set; }

		/// <summary>
		/// Optional hook invoked on every read of PossibleValues, before _possibleValues is
		/// returned, so the list can be refreshed on demand.
		/// </summary>
		public System.Action PopulatePossibleValues;
		private PossibleParameterValue[] _possibleValues;

		public IEnumerable<PossibleParameterValue> PossibleValues
		{
			get
			{
				PopulatePossibleValues?.Invoke();
				return _possibleValues;
			}
		}

		public eInputParameterType Type { get; set; }

		public eParameterExUIType UiType { get; set; }

		public string Notes { get; set; }

		/// <summary>
		/// _customValidationRules holds rules added before Initialise; Initialise merges them into
		/// _validationRules and then clears this list.
		/// </summary>
		private readonly List<IValidationRule> _validationRules = new List<IValidationRule>();
		private readonly List<IValidationRule> _customValidationRules = new List<IValidationRule>();
		private static readonly eInputParameterMode DefaultParameterMode = eInputParameterMode.OnlyTryUrlInWebServerOnlyTrySettingsInUI;
		private eInputParameterMode _parameterMode = DefaultParameterMode;

		public eInputParameterMode ParameterMode
		{
			get { return _parameterMode; }
			set { _parameterMode = value; }
		}

		/// <summary>
		/// Holds the result of GetValueFromContext; _hasCachedValueFromContext separates a cached
		/// null from a lookup that has not happened yet.
		/// </summary>
		private string _valueFromContext = null;
		private bool _hasCachedValueFromContext;
		private eIncludeInAdditionalUrlParametersMode _additionalUrlParameterMode;
		private bool _initialised;
		private readonly NameValueCollection _senseMetaData = new NameValueCollection();

		public eIncludeInAdditionalUrlParametersMode AdditionalUrlParameterMode
		{
			get { return _additionalUrlParameterMode; }
			set { _additionalUrlParameterMode = value; }
		}

		public int? InputHeight { get; set; }

		/// <summary>
		/// Shared defaults for both public constructors: a plain single-line string with an empty
		/// default and static possible values.
		/// </summary>
		private ParameterSimple()
		{
			Type = eInputParameterType.String;
			UiType = eParameterExUIType.SingleLineInput;
			Encrypted = false;
			DefaultValue = "";
			Hidden = false;
			ParameterMode = DefaultParameterMode;
			PossibleValueSource = ePossibleValueSource.Static;
		}

		public ParameterSimple(string key) : this(key, key)
		{
		}

		public ParameterSimple(string key, string settingsFileKey) : this()
		{
			Key = key;
			_settingsFileKey = settingsFileKey;
		}

		public bool Initialised
		{
			get { return _initialised; }
		}

		public ParameterSimple SetSenseMetaData_useSharedValue()
		{
			this.SenseMetaData_useSharedValue = true;
			return this;
		}

		public bool SenseMetaData_useSharedValue;

		public ParameterSimple SetIsConnectionParam()
		{
			IsConnectionParam = true;
			return this;
		}

		public NameValueCollection SenseMetaData
		{
			get { return _senseMetaData; }
		}

		/// <summary>
		/// Names must be unique per parameter; a repeated name throws instead of adding a second
		/// value.
		/// </summary>
		public void AddSenseMetadata(string name, string value)
		{
			if (_senseMetaData.AllKeys.Contains(name))
				throw new InvalidOperationException("Sense metadata with name='" + name + "' already added!");

			_senseMetaData.Add(name, value);
		}

		/// <summary>
		/// Runs once per instance. Default rules for the current Type and UiType go in before the
		/// custom ones, so a custom rule can replace a default rule it overrides. A second call
		/// throws.
		/// </summary>
		public override void Initialise(FileSystemAccess fileSystemAccess)
		{
			if (_initialised)
				throw new InvalidOperationException("ParameterSimple '" + Key + "' already initialised!");

			AddDefaultValidationRules(fileSystemAccess);
			AddCustomValidationRules();

			_initialised = true;
		}

		private void AddDefaultValidationRules(FileSystemAccess fileSystemAccess)
		{
			// Type and UiType are read here, so they must be set before Initialise. Types without
			// a case get no default rules.
			switch (Type)
			{
				case eInputParameterType.Boolean:
					AddOrOverrideValidationRule(new ParsableAsBooleanValidationRule());
					break;

				case eInputParameterType.String:
					// Multi-line text allows up to 50000 characters and line breaks; single-line
					// text keeps the default length limit and rejects new lines.
					if (UiType == eParameterExUIType.MultiLineTextBox)
					{
						AddOrOverrideValidationRule(new LengthValidationRule(50000));
					}
					else
					{
					AddOrOverrideValidationRule(new LengthValidationRule());
					AddOrOverrideValidationRule(new NoNewLinesValidationRule());
					}
					break;

				case eInputParameterType.Date:
					AddOrOverrideValidationRule(new LengthValidationRule(100));
					AddOrOverrideValidationRule(new ParsableAsDateValidationRule());
					break;

				case eInputParameterType.Double:
					AddOrOverrideValidationRule(new ParsableAsDoubleValidationRule(Minimum, Maximum));
					break;

				case eInputParameterType.Integer:
					AddOrOverrideValidationRule(new ParsableAsIntValidationRule(Minimum, Maximum));
					break;

				case eInputParameterType.JSON:
					if (UiType == eParameterExUIType.MultiLineTextBox)
					{
						AddOrOverrideValidationRule(new LengthValidationRule(50000));
					}
					else
					{
						AddOrOverrideValidationRule(new LengthValidationRule());
					}
					// The parsing rule is given GetRealMultiLineInputValue, so a file reference is
					// resolved first and the file's contents are parsed, not the reference.
					AddOrOverrideValidationRule(new JsonValidationRule((s, fs) => GetRealMultiLineInputValue(s, fs), fileSystemAccess));
					break;

				case eInputParameterType.XML:
					if (UiType == eParameterExUIType.MultiLineTextBox)
					{
						AddOrOverrideValidationRule(new LengthValidationRule(50000));
					}
					else
					{
						AddOrOverrideValidationRule(new LengthValidationRule());
					}
					AddOrOverrideValidationRule(new XmlValidationRule((s, fs) => GetRealMultiLineInputValue(s, fs), fileSystemAccess));
					break;
			}
		}

		/// <summary>
		/// Drops the cached context value so that the next GetValueFromContext reads the context
		/// again.
		/// </summary>
		public override void ClearValueFromContext()
		{
			_valueFromContext = null;
			_hasCachedValueFromContext = false;
		}

		private void AddCustomValidationRules()
		{
			foreach (var cvr in _customValidationRules)
				AddOrOverrideValidationRule(cvr);

			_customValidationRules.Clear();
		}

		/// <summary>
		/// The check reads PossibleValues when validation runs, not when it is set up. If they are
		/// null any value passes; otherwise the value must exactly equal some entry's Value. Call
		/// this before Initialise, because AddValidationRule throws afterwards.
		/// </summary>
		public ParameterSimple SetValidateAgainstPossibleVals()
		{
			AddValidationRule(new CustomValidationRule(str =>
			{
				var possibleVals = PossibleValues;
				if (possibleVals != null)
				{
					var vals = possibleVals.Select(a => a.Value);
					if (!vals.Contains(str))
						throw new APIConnectorInvalidParameterException("Invalid parameter value. Expecting one of: " + string.Join(", ", vals), Key, this);
				}
			}, "Validated against possible values in dropdown."));
			return this;
		}

		public ParameterSimple SetPossibleValues(params string[] vals)
		{
			// Each string becomes a PossibleParameterValue through its single-argument
			// constructor, and the new array replaces any earlier list.
			_possibleValues = vals.Select(a => new PossibleParameterValue(a)).ToArray();
			return this;
		}

		public ParameterSimple SetPossibleValues(params PossibleParameterValue[] vals)
		{
			_possibleValues = vals;
			return this;
		}

		/// <summary>
		/// Rules are only queued here and take effect when Initialise merges them; once the
		/// parameter is initialised this throws.
		/// </summary>
		public ParameterSimple AddValidationRule(IValidationRule validationRule)
		{
			if (_initialised)
				throw new InvalidOperationException("ParameterSimple '" + Key + "' already initialised!");

			_customValidationRules.Add(validationRule);
			return this;
		}

		/// <summary>
		/// Removes the existing rule that the new one overrides, if there is one, then appends the
		/// new rule. SingleOrDefault throws if more than one existing rule reports being
		/// overridable by it.
		/// </summary>
		private void AddOrOverrideValidationRule(IValidationRule validationRule)
		{
			var toOverride = _validationRules.SingleOrDefault(r => r.OverridableBy(validationRule));
			if (toOverride != null)
				_validationRules.Remove(toOverride);

			_validationRules.Add(validationRule);
		}

		/// <summary>
		/// The first call resolves the value and caches it. Later calls return the cache whatever
		/// arguments they pass, until ClearValueFromContext.
		/// </summary>
		public string GetValueFromContext(eEnvironment environment, bool isRunningInSense, NameValueCollection urlQueryParams)
		{
			if (!_hasCachedValueFromContext)
			{
				_valueFromContext = GetInputParametersValue(environment, isRunningInSense, ParameterMode, Key, this.OldKeys, this.SettingsFileKey, urlQueryParams, DefaultValue);
				_hasCachedValueFromContext = true;
			}

			return _valueFromContext;
		}

		/// <summary>
		/// Only a case-insensitive "true" counts, so "TRUE" gives true while "1" or "yes" give
		/// false.
		/// </summary>
		private bool string2bool(string val)
		{
			if (string.IsNullOrEmpty(val))
				return false;

			return string.Compare(val, "true", StringComparison.OrdinalIgnoreCase) == 0;
		}

		/// <summary>
		/// An empty CurrentValue falls back on DefaultValue; if both are empty the result is false.
		/// </summary>
		public bool CurrentValueAsBool()
		{
			if (string.IsNullOrEmpty(CurrentValue))
				return (!string.IsNullOrEmpty(DefaultValue)) ? string2bool(DefaultValue) : false;

			return string2bool(CurrentValue);
		}

		/// <summary>
		/// An empty CurrentValue falls back on DefaultValue, and if both are empty the result is
		/// null. Enum.Parse is case-sensitive here and throws ArgumentException for a name that is
		/// not in T.
		/// </summary>
		public T? CurrentValueAsEnum<T>() where T : struct, IConvertible
		{
			if (!typeof(T).IsEnum)
				throw new ArgumentException("T must be an enumerated type");

			var val = CurrentValue;
			if (string.IsNullOrEmpty(val) && !string.IsNullOrEmpty(DefaultValue))
				val = DefaultValue;

			if (string.IsNullOrEmpty(val))
				return null;

			return (T) Enum.Parse(typeof(T), val);
		}

		/// <summary>
		/// Unlike the other converters, an empty CurrentValue gives null without consulting
		/// DefaultValue.
		/// </summary>
		public DateTime? CurrentValueAsDate()
		{
			if (string.IsNullOrEmpty(CurrentValue))
				return null;

			return CurrentValue.ParseStandardDateString();
		}

		/// <summary>
		/// Example: with CurrentValue and DefaultValue both empty, a defaultValue of 7 returns 7;
		/// with DefaultValue "5" it returns 5.
		/// </summary>
		public int CurrentValueAsInt(int defaultValue)
		{
			CheckInvariantsInt32();

			var val = CurrentValueAsInt();
			if (val == null) val = defaultValue;
			return val.Value;
		}

		/// <summary>
		/// CheckInvariantsInt32 checks only DefaultValue; a CurrentValue that is not an integer
		/// makes int.Parse throw FormatException.
		/// </summary>
		public int? CurrentValueAsInt()
		{
			CheckInvariantsInt32();

			if (string.IsNullOrEmpty(CurrentValue))
			{
				if (!string.IsNullOrEmpty(this.DefaultValue))
					return int.Parse(this.DefaultValue);
				else
					return null;
			}

			return int.Parse(CurrentValue);
		}

		private static readonly NumberFormatInfo _nfi = new NumberFormatInfo {NumberDecimalSeparator = ".", NumberGroupSeparator = "",};

		private double parseToDouble(string s)
		{
			try
			{
				// Tries a fixed "." decimal separator with no group separator first, so "1.5" is
				// not read as 15 where "," is the decimal mark and "." groups digits; then the
				// current culture.
				return double.Parse(s, _nfi);
			}
			catch (FormatException)
			{
				// Only a FormatException triggers this second attempt, and any exception from the
				// culture parse propagates unchanged. Callers check for null or empty strings
				// before calling.
				return double.Parse(s);
			}
		}

		/// <summary>
		/// Follows the same fallback as CurrentValueAsInt, except that DefaultValue is not checked
		/// in advance and both strings go through parseToDouble.
		/// </summary>
		public double? CurrentValueAsDouble()
		{
			if (string.IsNullOrEmpty(CurrentValue))
			{
				if (!string.IsNullOrEmpty(this.DefaultValue))
					return parseToDouble(this.DefaultValue);
				else
					return null;
			}

			return parseToDouble(CurrentValue);
		}

		/// <summary>
		/// Reports a failure as a list of messages instead of an exception. The list is empty when
		/// the value passes and holds one message when a rule fails, because Validate stops at the
		/// first failure. Other exception types still propagate.
		/// </summary>
		public IEnumerable<string> GetValidationErrors(object value, bool mandatory, FileSystemAccess fileSystemAccess)
		{
			var validationFailures = new List<string>();

			try
			{
				Validate(value?.ToString(), mandatory, fileSystemAccess);
			}
			catch (APIConnectorInvalidParameterException ex)
			{
				validationFailures.Add(ex.Message);
			}
			catch (Exception)
			{
				throw;
			}

			return validationFailures;
		}

		public void Validate(string value, bool mandatory, FileSystemAccess fileSystemAccess)
		{
			// An empty value is checked only for being mandatory; the rules never see it.
			if (string.IsNullOrEmpty(value))
			{
				if (mandatory)
					throw new APIConnectorInvalidParameterException("You must enter a value for this parameter.", "You must enter a value for the " + Key + " parameter (" + Label + ").", Key, this);

				return;
			}

			try
			{
				// Rules run in list order and the first one to throw stops the rest. Other
				// exception types are wrapped, so callers see one exception type carrying the
				// rule's message.
				_validationRules.ForEach(r => r.Run(Key, value, this.Label));
			}
			catch (APIConnectorInvalidParameterException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new APIConnectorInvalidParameterException(ex.Message, ex.Message, Key, this);
			}
		}

		/// <summary>
		/// Steps run in a fixed order. An empty value takes DefaultValue, or "false" for a Boolean
		/// with no default. The value is then decrypted and any file reference resolved, so a
		/// stored encrypted value can itself hold a reference.
		/// </summary>
		private string ProcessValue(string parameterValue, IEncryptor paramEncryptor, FileSystemAccess fileSystemAccess)
		{
			if (string.IsNullOrEmpty(parameterValue))
			{
				if (!string.IsNullOrEmpty(DefaultValue))
				{
					parameterValue = DefaultValue;
				}
				else
				{
					if (Type == eInputParameterType.Boolean)
						parameterValue = "false";
					else
						parameterValue = null;
				}
			}

			if (!string.IsNullOrEmpty(parameterValue) && Encrypted)
			{
				try
				{
					parameterValue = paramEncryptor.Decrypt(parameterValue);
				}
				catch (Exception ex)
				{
					// The message carries the key and the value's length, not the value itself.
					throw new QwcException("Error decrypting value (length " + parameterValue.Length + ") for parameter " + Key, ex);
				}
			}

			parameterValue = GetRealMultiLineInputValue(parameterValue, fileSystemAccess);
			return parameterValue;
		}

		/// <summary>
		/// For some reason it seems hard to get the full length of large documents via ajax requests...
		/// (easier to get from options dialogue...)
		/// So... if the value for a multiline parameter starts with a defined prefix, we assume the 
		/// rest of the string is a filepath to load the string value from...
		/// </summary>
		/// <param name="currentValue"></param>
		private string GetRealMultiLineInputValue(string currentValue, FileSystemAccess fileSystemAccess)
		{
			string actualValue = currentValue;

			// Only multi-line inputs starting with @ are considered. Any other value, or an @
			// value matching neither form, is returned unchanged.
			if ((UiType == eParameterExUIType.MultiLineTextBox) && (currentValue != null) && currentValue.StartsWith("@"))
			{
				string filepathFromParameterValue = null;
				string LEGACY_PREFIX = MULTILINE_INPUT_FILE_PREFIX;

				if (currentValue.StartsWith("@{"))
				{
					// An @{ value is parsed as a PowerMultiLineParam and its FilePath is used; if
					// parsing returns null the value is left as it is.
					var mlp = PowerMultiLineParam.FromInputParameterValue(currentValue);
					if (mlp != null) filepathFromParameterValue = mlp.FilePath;
				}
				else if (currentValue.StartsWith(LEGACY_PREFIX))
				{
					// Everything after the legacy prefix is taken as the file path.
					filepathFromParameterValue = currentValue.Substring(LEGACY_PREFIX.Length, currentValue.Length - LEGACY_PREFIX.Length);
				}


				if (filepathFromParameterValue != null)
				{
					// The permission check comes before any file access, so a disallowed path
					// throws even when the file does not exist.
					fileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(filepathFromParameterValue);

					if (File.Exists(filepathFromParameterValue))
					{
						actualValue = File.ReadAllText(filepathFromParameterValue);
					}
					else
					{
						throw new APIConnectorException("Cannot find file requested via " + currentValue, this);
					}
				}						
			}

			return actualValue;
		}

		/// <summary>
		/// Invariants are checked first, then the cached context value is processed and validated.
		/// CurrentValue is assigned only after validation passes and only when updateCurrentValue
		/// is true, so a failure keeps the previous value.
		/// </summary>
		public override void ValidateAndUpdateCurrentValue(RequestPackage requestPackage, bool mandatory, IEncryptor encryptor, FileSystemAccess fileSystemAccess, bool updateCurrentValue)
		{
			CheckInvariants(mandatory);

			var rawValue = GetValueFromContext(requestPackage.Environment, requestPackage.IsRunningInSense, requestPackage.QueryParams);
			var processedValue = ProcessValue(rawValue, encryptor, fileSystemAccess);
			Validate(processedValue, mandatory, fileSystemAccess);

			if (updateCurrentValue)
				CurrentValue = processedValue;
		}

		/// <summary>
		/// Shares the GetValueFromContext cache with ValidateAndUpdateCurrentValue, so both see the
		/// result of one lookup until ClearValueFromContext.
		/// </summary>
		public override bool HasValueFromContext(RequestPackage requestPackage)
		{
			// returns true if it finds anything in the query params, mode settings or defined default
			var determinedValue = GetValueFromContext(requestPackage.Environment, requestPackage.IsRunningInSense, requestPackage.QueryParams);
			if (!string.IsNullOrEmpty(determinedValue)) return true;
			return false;
		}

		public override void ResetCurrentValue()
		{
			CurrentValue = null;
		}

		/// <summary>
		/// Builds HTML from up to three sections: the notes with line breaks turned into br tags, a
		/// file-input hint for multi-line boxes, and a fallback note. Sections are separated by two
		/// br tags, and no sections gives an empty string.
		/// </summary>
		public string GetToolTipText(bool includeNoteAboutUsingFilePathInMultiLineTextBox = true)
		{
			string newLine = "<br />";
			var toolTips = new List<string>();

			if (!string.IsNullOrWhiteSpace(Notes))
				toolTips.Add(Notes.Replace(System.Environment.NewLine, "<br />"));

			if ((UiType == eParameterExUIType.MultiLineTextBox) & includeNoteAboutUsingFilePathInMultiLineTextBox)
			{
				var str = "Note that you can also use the  " + MULTILINE_INPUT_FILE_PREFIX + "c:" + Path.DirectorySeparatorChar + "path" + Path.DirectorySeparatorChar + "to" + Path.DirectorySeparatorChar + "file.txt style input to have this value populated from file (if permissions have been configured).";
				var url = APIConnectorBase.ConvertHelpIdToURL("helpid:multi-line-input-parameters");
				str = str + "See <a href='" + url + "' target='_blank'>this page</a> for more information.";
				toolTips.Add(str);
			}

			// The fallback note appears only when the value comes from the URL with a settings
			// fallback and the parameter is included in generated URLs.
			if (ParameterMode == eInputParameterMode.TryUrlFallBackOnSettings)
			{
				if (AdditionalUrlParameterMode != eIncludeInAdditionalUrlParametersMode.DontInclude)
					toolTips.Add("NOTE: If you delete this parameter (i.e. " + Key + "=...) from the generated load URL it will fall back on the value saved in settings.");
			}

			if (toolTips.Count > 0)
				return string.Join(newLine + newLine, toolTips);
			else
				return "";
		}

		public override bool HasInputParameterMode(eInputParameterMode mode)
		{
			return this._parameterMode == mode;
		}

		/// <summary>
		/// A mandatory parameter with a default could never fail the mandatory check, because
		/// ProcessValue substitutes the default for an empty value. An encrypted parameter would
		/// have its default passed to the decryptor.
		/// </summary>
		private void CheckInvariants(bool mandatory)
		{
			if (Encrypted && !string.IsNullOrEmpty(DefaultValue))
				throw new InvalidOperationException("There should be no encrypted parameters with default values.");

			if (mandatory && !string.IsNullOrEmpty(DefaultValue))
				throw new InvalidOperationException("There should be no mandatory parameters with default values.");
		}

		/// <summary>
		/// Lets the integer converters parse DefaultValue without failing. An unparsable default
		/// such as "abc" throws InvalidOperationException naming the key.
		/// </summary>
		private void CheckInvariantsInt32()
		{
			int tmp;
			if (!string.IsNullOrEmpty(DefaultValue) && !int.TryParse(DefaultValue, out tmp))
				throw new InvalidOperationException("Trying to get '" + Key + "' value as int but DefaultValue is not set to a sensible value (" + DefaultValue + ")");
		}
	}
}
