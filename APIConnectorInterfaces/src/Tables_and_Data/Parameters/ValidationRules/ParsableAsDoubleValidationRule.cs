/*
 * Checks that a parameter's text is a finite number between two inclusive integer bounds. The text
 * is parsed first with a fixed "." decimal format and then with the current culture. Each failure
 * is reported through a ValidationRuleHelper call.
 */
using System.Globalization;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// A finite number within inclusive bounds. Parsed as ParameterSimple.CurrentValueAsDouble
    /// does: "." as decimal separator first, then the current culture.
    /// </summary>
    public class ParsableAsDoubleValidationRule : IValidationRule
    {
        /// <summary>
        /// Built once and shared by every instance. The current-culture fallback below never sees
        /// this format.
        /// </summary>
        private static readonly NumberFormatInfo _nfi = new NumberFormatInfo { NumberDecimalSeparator = ".", NumberGroupSeparator = "" };

        private readonly int _minimum;
        private readonly int _maximum;

        public ParsableAsDoubleValidationRule(int minimum, int maximum)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        public string Description => "Is a number from " + _minimum + " to " + _maximum + ".";

        public void Run(string key, string value, string label)
        {
            const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;
            double n;
            // The culture fallback runs only when the fixed-format parse fails. NaN or infinity
            // from either parse is reported as unparsable rather than as out of range.
            if ((!double.TryParse(value, styles, _nfi, out n) && !double.TryParse(value, styles, NumberFormatInfo.CurrentInfo, out n))
                || double.IsNaN(n) || double.IsInfinity(n))
            {
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "number", null);
                return;
            }
            // Both bounds are inclusive: with 0 and 10, an input of 10 passes and 10.5 reaches the
            // greater-than call. The maximum is checked first.
            if (n > _maximum) ValidationRuleHelper.ThrowGreaterThanMaxParameterException(key, value, _maximum, label);
            if (n < _minimum) ValidationRuleHelper.ThrowLessThanMinParameterException(key, value, _minimum, label);
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            // Any other rule of this class can override this one, whatever its bounds.
            return validationRule is ParsableAsDoubleValidationRule;
        }
    }
}
