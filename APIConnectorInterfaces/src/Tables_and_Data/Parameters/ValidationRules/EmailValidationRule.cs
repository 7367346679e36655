/*
 * Checks one address, or each piece of the value split on the separator, and reports the first bad
 * entry through ValidationRuleHelper.ThrowInvalid. A cheap character screen runs before
 * MailAddress parsing, and the parse must give back exactly the trimmed entry. Null and empty
 * values always fail, since they become one empty entry.
 */
using System;
using System.Net.Mail;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// One bare email address, or with a separator a list of them; every entry must be a valid
    /// address without a display name, and empty entries are rejected.
    /// </summary>
    public class EmailValidationRule : IValidationRule
    {
        private readonly string _separator;

        public EmailValidationRule() : this(null) { }

        public EmailValidationRule(string separator)
        {
            _separator = separator;
        }

        public string Description => string.IsNullOrEmpty(_separator) ? "Is an email address." : "Is a list of email addresses separated by '" + _separator + "'.";

        public void Run(string key, string value, string label)
        {
            var entries = string.IsNullOrEmpty(_separator) ? new[] { value ?? "" } : (value ?? "").Split(new[] { _separator }, StringSplitOptions.None);
            foreach (var entry in entries)
            {
                if (!IsEmailAddress(entry.Trim()))
                    ValidationRuleHelper.ThrowInvalid(key, label, string.IsNullOrEmpty(_separator)
                        ? "must be a valid email address."
                        : "must be valid email addresses separated by '" + _separator + "' (an entry is not).");
            }
        }

        private static bool IsEmailAddress(string s)
        {
            if (s.Length == 0 || s.IndexOfAny(new[] { ' ', '<', '>', '"', ',', ';' }) >= 0)
                return false;
            try
            {
                var address = new MailAddress(s);
                // Requiring Address to equal the input rejects any text the parser reshapes, and
                // the host must not be empty.
                return address.Address == s && address.Host.Length > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is EmailValidationRule;
        }
    }
}
