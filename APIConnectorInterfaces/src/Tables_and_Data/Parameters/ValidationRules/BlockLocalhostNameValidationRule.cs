using System;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// For server names (optionally with a port): rejects localhost and loopback addresses.
    /// Callers add it only when localhost access is not allowed.
    /// </summary>
    public class BlockLocalhostNameValidationRule : IValidationRule
    {
        public string Description => "Is not localhost.";

        public void Run(string key, string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            Uri uri;
            var blocked = ValidationRuleHelper.IsLocalhostName(value)
                || (Uri.TryCreate("tcp://" + value.Trim(), UriKind.Absolute, out uri) && ValidationRuleHelper.IsLocalhostName(uri.Host));
            if (blocked)
                ValidationRuleHelper.ThrowInvalid(key, label, "must not be localhost.");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is BlockLocalhostNameValidationRule;
        }
    }
}
