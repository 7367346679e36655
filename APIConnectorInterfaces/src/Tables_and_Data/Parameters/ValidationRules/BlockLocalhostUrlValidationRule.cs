namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// When blockLocalhost is true (callers pass IsRunningIntegratedInSense ||
    /// !AllowLocalHostAccess) a URL whose host is localhost or a loopback address is rejected, and
    /// so is a value with no recognisable host. When false every value passes.
    /// </summary>
    public class BlockLocalhostUrlValidationRule : IValidationRule
    {
        private readonly bool _blockLocalhost;

        public BlockLocalhostUrlValidationRule(bool blockLocalhost)
        {
            _blockLocalhost = blockLocalhost;
        }

        public string Description => _blockLocalhost ? "Is not a localhost URL." : "Localhost URLs are allowed.";

        public void Run(string key, string value, string label)
        {
            if (!_blockLocalhost)
                return;

            var uri = ValidationRuleHelper.ParseUrlWithHost(value);
            if (uri == null)
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "URL", null);
            else if (ValidationRuleHelper.IsLocalhostName(uri.Host))
                ValidationRuleHelper.ThrowInvalid(key, label, "must not point to localhost.");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is BlockLocalhostUrlValidationRule;
        }
    }
}
