namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// Limits the number of characters; both bounds are inclusive.
    /// </summary>
    public class LengthValidationRule : IValidationRule
    {
        /// <summary>
        /// The maximum used by the parameterless form (single-line parameters).
        /// </summary>
        private const int DEFAULT_MAXIMUM = 1000;

        private readonly int _minimum;
        private readonly int _maximum;

        public LengthValidationRule() : this(0, DEFAULT_MAXIMUM) { }

        public LengthValidationRule(int maximum) : this(0, maximum) { }

        public LengthValidationRule(int minimum, int maximum)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        public string Description
        {
            get
            {
                if (_minimum == _maximum) return "Is exactly " + _maximum + " characters long.";
                if (_minimum > 0) return "Is between " + _minimum + " and " + _maximum + " characters long.";
                return "Is at most " + _maximum + " characters long.";
            }
        }

        public void Run(string key, string value, string label)
        {
            var length = value?.Length ?? 0;
            if (length > _maximum)
                ValidationRuleHelper.ThrowInvalid(key, label, "must not be longer than " + _maximum + " characters (it has " + length + ").");
            if (length < _minimum)
                ValidationRuleHelper.ThrowInvalid(key, label, "must be at least " + _minimum + " characters long (it has " + length + ").");
        }

        /// <summary>
        /// A later length rule replaces this one, so a connector can change the default limit.
        /// </summary>
        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is LengthValidationRule;
        }
    }
}
