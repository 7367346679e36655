using System;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// Added to an end-date parameter: the end date must not be before the start parameter's
    /// value (its CurrentValue, else its DefaultValue). Values that do not parse as dates are
    /// left to the parameters' own rules.
    /// </summary>
    public class ValidateStartDate : IValidationRule
    {
        private readonly ParameterSimple _startParam;

        public ValidateStartDate(ParameterSimple startParam)
        {
            _startParam = startParam ?? throw new ArgumentNullException(nameof(startParam));
        }

        public string Description => "Is not before " + (_startParam.Label ?? _startParam.Key) + ".";

        public void Run(string key, string value, string label)
        {
            var startValue = !string.IsNullOrEmpty(_startParam.CurrentValue) ? _startParam.CurrentValue : _startParam.DefaultValue;
            if (string.IsNullOrEmpty(startValue) || string.IsNullOrEmpty(value))
                return;

            DateTime start, end;
            if (!TryParse(startValue, out start) || !TryParse(value, out end))
                return;

            if (end < start)
                ValidationRuleHelper.ThrowInvalid(key, label, "must not be before " + (_startParam.Label ?? _startParam.Key) + " ('" + _startParam.Key + "').");
        }

        /// <summary>
        /// Local times are moved to UTC so a 'Z' value and an offset value compare correctly.
        /// </summary>
        private static bool TryParse(string s, out DateTime d)
        {
            try
            {
                d = Parsing.ParseStandardDateString(s);
                if (d.Kind == DateTimeKind.Local)
                    d = d.ToUniversalTime();
                return true;
            }
            catch (FormatException)
            {
                d = default(DateTime);
                return false;
            }
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return false;
        }
    }
}
