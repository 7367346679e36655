/*
 * Validation rule that accepts a value only if it parses exactly in the date format from
 * CONSTS.FormatStrings under the invariant culture, and reports failure through
 * ValidationRuleHelper.
 */
using System;
using System.Globalization;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    public class ParsableAsDateTimeValidationRule : IValidationRule
    {
        public string Description => "Is a date in the format " + CONSTS.FormatStrings.DATE_FORMAT_STRING + ".";

        public void Run(string key, string value, string label)
        {
            try
            {
                
                // ParseExact rejects null, empty or differently formatted text; any such exception
                // becomes an unparsable-parameter error that shows the format in upper case plus
                // the parse message.
                DateTime.ParseExact(value,CONSTS.FormatStrings.DATE_FORMAT_STRING,CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "date", @"expected format is " + CONSTS.FormatStrings.DATE_FORMAT_STRING.ToUpper() + " - " + ex.Message);
            }
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            // Only another date rule of this type may replace this one.
            return validationRule is ParsableAsDateTimeValidationRule;
        }
    }

}
