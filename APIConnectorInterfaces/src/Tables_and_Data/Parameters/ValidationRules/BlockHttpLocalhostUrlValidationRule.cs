/*
 * When blocking is on, checks only values with an http or https scheme: the value is trimmed,
 * parsed by ValidationRuleHelper.ParseUrlWithHost, and reported as unparsable or as pointing to
 * localhost.
 */
using System;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// Like BlockLocalhostUrlValidationRule, but only values starting with http:// or https://
    /// are checked, so other values such as file paths pass.
    /// </summary>
    public class BlockHttpLocalhostUrlValidationRule : IValidationRule
    {
        private readonly bool _blockLocalhost;

        public BlockHttpLocalhostUrlValidationRule(bool blockLocalhost)
        {
            _blockLocalhost = blockLocalhost;
        }

        public string Description => _blockLocalhost ? "Is not an http(s) localhost URL." : "Localhost URLs are allowed.";

        public void Run(string key, string value, string label)
        {
            // A null value passes here, unlike in BlockLocalhostUrlValidationRule, which sends it
            // to the URL parse.
            if (!_blockLocalhost || value == null)
                return;

            var v = value.Trim();
            if (!v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return;

            var uri = ValidationRuleHelper.ParseUrlWithHost(v);
            // A failed parse is reported with the original, untrimmed value; otherwise the host of
            // the parsed URL is tested by IsLocalhostName.
            if (uri == null)
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "URL", null);
            else if (ValidationRuleHelper.IsLocalhostName(uri.Host))
                ValidationRuleHelper.ThrowInvalid(key, label, "must not point to localhost.");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            // Replaced only by another rule of this type, such as one with the other
            // blockLocalhost setting.
            return validationRule is BlockHttpLocalhostUrlValidationRule;
        }
    }
}
