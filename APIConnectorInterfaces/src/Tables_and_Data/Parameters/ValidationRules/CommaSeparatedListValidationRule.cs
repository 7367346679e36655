/*
 * Splits the value on commas and calls ThrowInvalid when any item is blank after trimming, or when
 * there are more items than the limit given at construction.
 */
using System.Linq;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// A comma separated list of at most maxItems non-empty entries.
    /// </summary>
    public class CommaSeparatedListValidationRule : IValidationRule
    {
        private readonly int _maxItems;

        public CommaSeparatedListValidationRule(int maxItems)
        {
            _maxItems = maxItems;
        }

        public string Description => "Is a comma separated list of at most " + _maxItems + " items.";

        public void Run(string key, string value, string label)
        {
            // Null is read as empty, and "".Split(',') gives one empty item, so a null or empty
            // value is reported as having an empty entry.
            var items = (value ?? "").Split(',');
            // A trailing comma counts too: "a,b," splits into three items, and the last one is
            // empty.
            if (items.Any(i => i.Trim().Length == 0))
                ValidationRuleHelper.ThrowInvalid(key, label, "must be a comma separated list without empty entries.");
            // Every split item is counted, so with maxItems 2 the value "a, b, c" gives 3 and is
            // reported.
            if (items.Length > _maxItems)
                ValidationRuleHelper.ThrowInvalid(key, label, "must not have more than " + _maxItems + " comma separated items (it has " + items.Length + ").");
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is CommaSeparatedListValidationRule;
        }
    }
}
