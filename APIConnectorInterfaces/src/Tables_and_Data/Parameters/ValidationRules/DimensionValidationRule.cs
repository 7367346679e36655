/*
 * Parses the value as JSON and checks its shape. The top level must be an array, each element an
 * object, and any "filters" property an array whose items are all objects. A parse failure goes to
 * ThrowUnparsableParameterException along with the field name and the parser's message, and a
 * wrong shape goes to ThrowInvalid.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// The value is sent unescaped as the JSON field fieldName, so it must be a JSON array of
    /// objects (filter groups); a group's "filters", when present, must be an array of objects.
    /// </summary>
    public class DimensionValidationRule : IValidationRule
    {
        private readonly string _fieldName;

        public DimensionValidationRule(string fieldName)
        {
            _fieldName = fieldName;
        }

        public string Description => "Is a JSON array of objects for " + _fieldName + ".";

        public void Run(string key, string value, string label)
        {
            JToken token;
            try
            {
                // Null is parsed as an empty string, which fails to parse and is reported as
                // unparsable.
                token = JToken.Parse(value ?? "");
            }
            catch (JsonException ex)
            {
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "JSON array", _fieldName + ": " + ex.Message);
                // Keeps token definitely assigned below, since the language cannot see that the
                // helper call ends the method.
                return;
            }

            // A lone object such as {"filters":[]} parses but is not a JArray, so it is reported.
            var groups = token as JArray;
            if (groups == null)
                ValidationRuleHelper.ThrowInvalid(key, label, "must be a JSON array for " + _fieldName + ".");

            foreach (var group in groups)
            {
                var obj = group as JObject;
                if (obj == null)
                    ValidationRuleHelper.ThrowInvalid(key, label, "must be a JSON array of objects for " + _fieldName + ".");

                // A missing "filters" is allowed, so [{"name":"x"}] passes, but [{"filters":{}}]
                // and [{"filters":[1]}] are reported.
                var filters = obj["filters"];
                if (filters != null && !(filters is JArray && ((JArray)filters).All(f => f is JObject)))
                    ValidationRuleHelper.ThrowInvalid(key, label, "must give \"filters\" as an array of objects in " + _fieldName + ".");
            }
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            // Only another rule of this type, whatever its field name, can replace it.
            return validationRule is DimensionValidationRule;
        }
    }
}
