/*
 * Holds the key/value shapes the web API uses: a plain pair, and a saved pair that also carries
 * the validation errors raised when it was saved. Both expose values set at construction.
 */
using System.Collections.Generic;
using System.Diagnostics;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using Nancy;

namespace APIConnectorWeb.ApiTypes
{


    [DebuggerDisplay("Key = {Key}, Value = {Value}")]
    public class API_KeyValuePair
    {
        public string Key { get; set; }
        public object Value { get; set; }

        public API_KeyValuePair(string key, object value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// Properties have private setters, so a saved pair is fixed once constructed.
    /// </summary>
    public class API_SavedKeyValuePair
    {
        public API_KeyValuePair KeyValuePair { get; private set; }

        public IEnumerable<string> ValidationErrors { get; private set; }

        public API_SavedKeyValuePair(API_KeyValuePair keyValuePair)
        {
            KeyValuePair = keyValuePair;
            // With this constructor ValidationErrors is an empty list, never null.
            ValidationErrors = new List<string>();
        }

        public API_SavedKeyValuePair(API_KeyValuePair keyValuePair, IEnumerable<string> validationErrors)
        {
            KeyValuePair = keyValuePair;
            // The given sequence is stored as passed, so null or a lazy sequence reaches callers
            // unchanged.
            ValidationErrors = validationErrors;
        }
    }
}
