/*
 * Relies on bool.TryParse, which also tolerates surrounding whitespace, so null, empty, "1" and
 * "yes" fail. The error goes through ThrowUnparsableParameterException with a hint naming the two
 * accepted words.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// "true" or "false" in any letter case.
    /// </summary>
    public class ParsableAsBooleanValidationRule : IValidationRule
    {
        public string Description => "Is true or false.";

        public void Run(string key, string value, string label)
        {
            bool b;
            if (!bool.TryParse(value, out b))
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "boolean", "expected true or false");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is ParsableAsBooleanValidationRule;
        }
    }
}
