/*
 * Accepts an absolute URL with a host whose scheme is https, or http as well unless httpsOnly is
 * set. The value is trimmed, and both the check and the error text come from ValidationRuleHelper.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// An absolute http or https URL; with httpsOnly (callers pass IsRunningIntegratedInSense)
    /// only https.
    /// </summary>
    public class HttpHttpsValidationRule : IValidationRule
    {
        private readonly bool _httpsOnly;

        public HttpHttpsValidationRule(bool httpsOnly)
        {
            _httpsOnly = httpsOnly;
        }

        public string Description => _httpsOnly ? "Is an https URL." : "Is an http or https URL.";

        public void Run(string key, string value, string label)
        {
            if (!ValidationRuleHelper.IsHttpOrHttpsUrl(value, _httpsOnly))
                ValidationRuleHelper.ThrowInvalid(key, label, _httpsOnly ? "must be an https URL." : "must be an http or https URL.");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            // Any other instance of this rule replaces this one, whatever its httpsOnly setting.
            return validationRule is HttpHttpsValidationRule;
        }
    }
}
