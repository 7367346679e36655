/*
 * Resolves the value through the optional callback, then asks Json.IsJson about the result; with
 * no callback the raw value is checked.
 */
using System;
using APIConnectorInterfaces.Helpers;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules
{
    /// <summary>
    /// The value, after resolve (which may load an "@" file reference), must be a JSON object or
    /// array.
    /// </summary>
    public class JsonValidationRule : IValidationRule
    {
        private readonly Func<string, FileSystemAccess, string> _resolve;
        private readonly FileSystemAccess _fileSystemAccess;

        public JsonValidationRule(Func<string, FileSystemAccess, string> resolve, FileSystemAccess fileSystemAccess)
        {
            _resolve = resolve;
            _fileSystemAccess = fileSystemAccess;
        }

        public string Description => "Is a JSON object or array.";

        public void Run(string key, string value, string label)
        {
            // The file access object is handed to the callback unchanged, and exceptions from the
            // callback are not caught here.
            var text = _resolve != null ? _resolve(value, _fileSystemAccess) : value;
            // The error names only the key and label, because ThrowUnparsableParameterException
            // builds its message without the value.
            if (!Json.IsJson(text))
                ValidationRuleHelper.ThrowUnparsableParameterException(key, value, label, "JSON object or array", null);
        }

        public bool OverridableBy(IValidationRule validationRule)
        {
            return validationRule is JsonValidationRule;
        }
    }
}
