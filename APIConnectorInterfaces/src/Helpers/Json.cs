using System;
using System.IO;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// JSON reading, writing and conversion to XML (Newtonsoft.Json). Strings that look like dates
    /// are kept verbatim, never reformatted.
    /// </summary>
    public class Json
    {
        protected Json()
        {
        }

        /// <summary>
        /// Patcher for keys that Newtonsoft's XML conversion treats specially: a leading '@', '#',
        /// '$' or '?' and any ':' (read as an undeclared namespace prefix) become '_'. Other text
        /// is returned unchanged, so it is also safe on values.
        /// </summary>
        public static readonly Func<string, string> DEFAULT_JSON_PATCHER = key =>
        {
            if (string.IsNullOrEmpty(key))
                return key;
            var patched = key.Replace(':', '_');
            if ("@#$?".IndexOf(patched[0]) >= 0)
                patched = "_" + patched.Substring(1);
            return patched;
        };

        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        private static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings();

        private static readonly JsonSerializerSettings WriteCamelCaseSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Fills public fields and properties of T (private nested classes too); unknown keys are
        /// ignored. Null or blank text gives default(T).
        /// </summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default(T);
            return JsonConvert.DeserializeObject<T>(json, ReadSettings);
        }

        /// <summary>
        /// Parses into a JObject/JArray usable as dynamic; a missing member reads as null.
        /// </summary>
        public static dynamic FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            return JsonConvert.DeserializeObject(json, ReadSettings);
        }

        /// <summary>
        /// Serialises on one line; camelCaseKeys turns property and dictionary keys to camelCase.
        /// </summary>
        public static string ToJson(object obj, bool camelCaseKeys = false)
        {
            return JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, camelCaseKeys ? WriteCamelCaseSettings : WriteSettings);
        }

        /// <summary>
        /// True when the text is a well-formed JSON object or array.
        /// </summary>
        public static bool IsJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var trimmed = text.Trim();
            if (!(trimmed.StartsWith("{") && trimmed.EndsWith("}")) && !(trimmed.StartsWith("[") && trimmed.EndsWith("]")))
                return false;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(trimmed)) { DateParseHandling = DateParseHandling.None })
                {
                    while (reader.Read())
                    {
                    }
                }
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts JSON (unquoted keys allowed) to XML under a root element: properties become
        /// elements, arrays repeated elements, invalid names are encoded as _xHHHH_. A top-level
        /// array is wrapped as {rootName: [...]}. keyPatcher, when given, rewrites every key first.
        /// </summary>
        public static XmlDocument JsonToXml(string json, string rootName = "DATA", Func<string, string> keyPatcher = null)
        {
            if (json == null)
                throw new ArgumentNullException(nameof(json));
            rootName = string.IsNullOrWhiteSpace(rootName) ? "DATA" : rootName.Trim().Trim('/');

            var normalised = new StringWriter();
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            using (var writer = new JsonTextWriter(normalised))
            {
                bool first = true;
                bool wrapped = false;
                while (reader.Read())
                {
                    if (first)
                    {
                        first = false;
                        if (reader.TokenType == JsonToken.StartArray)
                        {
                            wrapped = true;
                            writer.WriteStartObject();
                            writer.WritePropertyName(rootName);
                        }
                    }
                    if (reader.TokenType == JsonToken.PropertyName && keyPatcher != null)
                        writer.WritePropertyName(keyPatcher((string)reader.Value) ?? "");
                    else
                        writer.WriteToken(reader, false);
                }
                if (wrapped)
                    writer.WriteEndObject();
            }

            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None,
                Converters = { new XmlNodeConverter { DeserializeRootElementName = rootName } }
            });
            using (var reader = new JsonTextReader(new StringReader(normalised.ToString())) { DateParseHandling = DateParseHandling.None })
            {
                var doc = (XmlDocument)serializer.Deserialize(reader, typeof(XmlDocument));
                doc.XmlResolver = null;
                return doc;
            }
        }

        /// <summary>
        /// Reverses the XML name encoding applied to JSON keys, e.g. "_x002F_users" gives "/users".
        /// </summary>
        public static string RemoveAnyXmlSpecificNamingV2(string name)
        {
            return string.IsNullOrEmpty(name) ? name : XmlConvert.DecodeName(name);
        }
    }
}
