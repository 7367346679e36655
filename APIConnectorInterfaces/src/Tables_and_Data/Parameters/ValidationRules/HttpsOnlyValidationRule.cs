namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// When enforced (callers pass IsRunningIntegratedInSense) the value must be an https URL;
    /// otherwise any value passes, so a standalone host may also take file paths.
    /// </summary>
    public class HttpsOnlyValidationRule : IValidationRule
    {
        private readonly bool _enforce;

        public HttpsOnlyValidationRule(bool enforce)
        {
            _enforce = enforce;
        }

        public string Description => _enforce ? "Is an https URL." : "No restriction in this environment.";

        public void Run(string key, string value, string label)
        {
            if (_enforce && !ValidationRuleHelper.IsHttpOrHttpsUrl(value, true))
                ValidationRuleHelper.ThrowInvalid(key, label, "must be an https URL.");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is HttpsOnlyValidationRule;
        }
    }
}
