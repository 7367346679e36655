/*
 * Validation rule that requires a value to parse as a 64-bit integer and, optionally, to lie
 * within inclusive bounds; each failure is raised through ValidationRuleHelper.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    public class ParsableAsLongValidationRule : IValidationRule
    {
        private readonly long? _minimum;
        private readonly long? _maximum;

        /// <summary>
        /// Either bound may be null to leave that side open.
        /// </summary>
        public ParsableAsLongValidationRule(long? minimum, long? maximum)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        /// <summary>
        /// With minimum 1 and maximum 10 this gives "Is a whole number &gt;= 1 &lt;= 10."
        /// </summary>
        public string Description => "Is a whole number" + (_minimum != null ? " >= " + _minimum : "") + (_maximum != null ? " <= " + _maximum : "") + ".";

        public void Run(string key, string value, string label)
        {
            long n;
            if (!long.TryParse(value, out n)) ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "integer", null);
            // Bounds are inclusive: with maximum 10, the value 10 passes and 11 fails; the maximum
            // check runs before the minimum check.
            if (_maximum != null && n > _maximum) ValidationRuleHelper.ThrowGreaterThanMaxParameterException(key, value, _maximum.Value,label);
            if (_minimum != null && n < _minimum) ValidationRuleHelper.ThrowLessThanMinParameterException(key, value, _minimum.Value, label);
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            // Any other long rule may replace this one, whatever its bounds.
            return validationRule is ParsableAsLongValidationRule;
        }
    }
}
