using System;
using System.Text.RegularExpressions;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// The value must match the pattern; message is the error text shown on failure.
    /// </summary>
    public class RegexValidationRule : IValidationRule
    {
        private readonly Regex _regex;
        private readonly string _message;

        public RegexValidationRule(string pattern, string message)
        {
            _regex = new Regex(pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
            _message = message;
        }

        public string Description => "Matches " + _regex + ". " + _message;

        public void Run(string key, string value, string label)
        {
            if (!_regex.IsMatch(value ?? ""))
                throw new Exceptions.APIConnectorInvalidParameterException(_message, _message, key, null);
        }

        /// <summary>
        /// Never replaced: each pattern is checked.
        /// </summary>
        public bool OverridableBy(IValidationRule validationRule)
        {
            return false;
        }
    }
}
