using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;

namespace GoogleSearchConsoleConnector
{
    /// <summary>
    /// One "name":value member of a JSON request body. A string value is JSON-escaped; an empty
    /// string is not valid, so it is left out of the body.
    /// </summary>
    public class JsonParam : IJsonParam
    {
        private readonly string _name;
        private readonly object _value;

        public JsonParam(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public JsonParam(string name, int value)
        {
            _name = name;
            _value = value;
        }

        public bool IsValid => _value is int || !string.IsNullOrEmpty(_value as string);

        public override string ToString() => Json.ToJson(_name) + ":" + Json.ToJson(_value);
    }

    /// <summary>
    /// A comma-separated list sent as a JSON array of strings, e.g. "country, device" as
    /// "dimensions":["country","device"]; left out when the list is empty.
    /// </summary>
    public class JsonArrayParam : IJsonParam
    {
        private readonly string _name;
        private readonly List<string> _values;

        public JsonArrayParam(string name, string commaSeparatedValues)
        {
            _name = name;
            _values = (commaSeparatedValues ?? "").Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        public bool IsValid => _values.Count > 0;

        public override string ToString() => Json.ToJson(_name) + ":" + Json.ToJson(_values);
    }

    /// <summary>
    /// A value that is already JSON (e.g. the user's dimensionFilterGroups array), sent as written;
    /// left out when blank.
    /// </summary>
    public class UnescapedJsonParam : IJsonParam
    {
        private readonly string _name;
        private readonly string _json;

        public UnescapedJsonParam(string name, string json)
        {
            _name = name;
            _json = json;
        }

        public bool IsValid => !string.IsNullOrWhiteSpace(_json);

        public override string ToString() => Json.ToJson(_name) + ":" + _json;
    }

    /// <summary>
    /// Builds the JSON object of a request body from its valid members, in the order given.
    /// </summary>
    public static class JsonParameterHelper
    {
        public static string Get(IEnumerable<IJsonParam> parameters)
            => "{" + string.Join(",", parameters.Where(p => p.IsValid).Select(p => p.ToString())) + "}";
    }
}
