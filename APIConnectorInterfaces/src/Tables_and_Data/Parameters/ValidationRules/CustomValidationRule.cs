using System;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// Runs a connector's own check, which reports failure by throwing.
    /// </summary>
    public class CustomValidationRule : IValidationRule
    {
        private readonly Action<string> _check;

        public CustomValidationRule(Action<string> check, string description)
        {
            _check = check ?? throw new ArgumentNullException(nameof(check));
            Description = description;
        }

        public string Description { get; }

        public void Run(string key, string value, string label)
        {
            _check(value);
        }

        /// <summary>
        /// Custom rules are never replaced, so several can sit on one parameter.
        /// </summary>
        public bool OverridableBy(IValidationRule validationRule)
        {
            return false;
        }
    }
}
