/*
 * Scans each character and throws on the first one outside the ASCII digit range, so "-5", "1 000"
 * and digits from other scripts fail. Null and empty pass because there is nothing to scan.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// Only the digits 0-9: no sign, spaces or separators.
    /// </summary>
    public class NumericValidationRule : IValidationRule
    {
        public string Description => "Contains only the digits 0-9.";

        public void Run(string key, string value, string label)
        {
            foreach (var c in value ?? "")
            {
                if (c < '0' || c > '9')
                    ValidationRuleHelper.ThrowInvalid(key, label, "must contain only the digits 0-9.");
            }
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is NumericValidationRule;
        }
    }
}
