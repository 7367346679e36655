/*
 * Checks a parameter value one character at a time and calls ValidationRuleHelper.ThrowInvalid for
 * any character outside ASCII letters and digits.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// Only the ASCII letters a-z, A-Z and the digits 0-9.
    /// </summary>
    public class AlphaNumericValidationRule : IValidationRule
    {
        public string Description => "Contains only the letters a-z, A-Z and the digits 0-9.";

        public void Run(string key, string value, string label)
        {
            // A null value is read as empty, so null and "" pass, while letters outside ASCII such
            // as 'é' or a space fail.
            foreach (var c in value ?? "")
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                    ValidationRuleHelper.ThrowInvalid(key, label, "must contain only the letters a-z, A-Z and the digits 0-9.");
            }
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            // Only another rule of this same type can replace it.
            return validationRule is AlphaNumericValidationRule;
        }
    }
}
