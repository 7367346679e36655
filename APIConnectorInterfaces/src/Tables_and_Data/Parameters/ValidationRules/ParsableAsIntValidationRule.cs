namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// A 32-bit integer within inclusive bounds; the one-argument form sets only the minimum.
    /// </summary>
    public class ParsableAsIntValidationRule : IValidationRule
    {
        private readonly int _minimum;
        private readonly int _maximum;

        public ParsableAsIntValidationRule(int minimum) : this(minimum, int.MaxValue) { }

        public ParsableAsIntValidationRule(int minimum, int maximum)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        public string Description => "Is a whole number from " + _minimum + " to " + _maximum + ".";

        public void Run(string key, string value, string label)
        {
            int n;
            if (!int.TryParse(value, out n))
            {
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "integer", null);
                return;
            }
            if (n > _maximum) ValidationRuleHelper.ThrowGreaterThanMaxParameterException(key, value, _maximum, label);
            if (n < _minimum) ValidationRuleHelper.ThrowLessThanMinParameterException(key, value, _minimum, label);
        }

        /// <summary>
        /// A connector's int rule replaces the default one built from Minimum and Maximum.
        /// </summary>
        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is ParsableAsIntValidationRule;
        }
    }
}
