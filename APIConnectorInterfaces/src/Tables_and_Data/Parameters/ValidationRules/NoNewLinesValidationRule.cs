/*
 * Rejects any value containing a carriage return or line feed, so both "\r\n" and a lone "\n"
 * fail; null passes.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    public class NoNewLinesValidationRule : IValidationRule
    {
        public string Description => "Contains no new lines.";

        public void Run(string key, string value, string label)
        {
            if (value != null && value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                ValidationRuleHelper.ThrowInvalid(key, label, "must not contain new lines.");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is NoNewLinesValidationRule;
        }
    }
}
