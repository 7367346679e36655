/*
 * Validates a value by calling the same parser that later reads it, and turns that parser's
 * failure into a parameter error.
 */
using System;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// Accepts what ParameterSimple.CurrentValueAsDate can read (Parsing.ParseStandardDateString).
    /// </summary>
    public class ParsableAsDateValidationRule : IValidationRule
    {
        public string Description => "Is a date such as " + CONSTS.FormatStrings.DATE_FORMAT_STRING + " or " + CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING + ".";

        public void Run(string key, string value, string label)
        {
            try
            {
                Parsing.ParseStandardDateString(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "date", "expected format is " + CONSTS.FormatStrings.DATE_FORMAT_STRING.ToUpper());
            }
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            // A date-time rule also replaces this one, so a later date-time rule takes its place.
            return validationRule is ParsableAsDateValidationRule || validationRule is ParsableAsDateTimeValidationRule;
        }
    }
}
