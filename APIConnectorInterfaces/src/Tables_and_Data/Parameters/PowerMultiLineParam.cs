using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// The "@{...}" form of a multi-line parameter value, written like a PowerShell hashtable,
    /// e.g. @{ file = 'c:\path\to\file.txt' }, or as a JSON object, e.g. @{"file": "c:\\f.txt"}.
    /// Entries are separated by ';' or new lines; values may be bare or quoted with ' or ".
    /// The legacy form is CONSTS.MULTILINE_INPUT_FILE_PREFIX followed by the path.
    /// </summary>
    public class PowerMultiLineParam
    {
        private static readonly string[] FilePathKeys = { "file", "filePath", "path" };

        private readonly Dictionary<string, string> _entries;

        private PowerMultiLineParam(Dictionary<string, string> entries)
        {
            _entries = entries;
        }

        /// <summary>
        /// The value of the "file" entry ("filePath" or "path" also accepted), or null.
        /// </summary>
        public string FilePath
        {
            get
            {
                foreach (var k in FilePathKeys)
                {
                    string v;
                    if (_entries.TryGetValue(k, out v) && !string.IsNullOrWhiteSpace(v))
                        return v.Trim();
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null when the value is not in the "@{...}" form or cannot be parsed.
        /// </summary>
        public static PowerMultiLineParam FromInputParameterValue(string value)
        {
            if (value == null)
                return null;

            var s = value.Trim();
            if (!s.StartsWith("@{") || !s.EndsWith("}"))
                return null;

            var entries = ParseJson(s.Substring(1)) ?? ParseHashtable(s.Substring(2, s.Length - 3));
            return entries == null ? null : new PowerMultiLineParam(entries);
        }

        private static Dictionary<string, string> ParseJson(string text)
        {
            try
            {
                var obj = JObject.Parse(text);
                var entries = NewDictionary();
                foreach (var p in obj.Properties())
                    entries[p.Name] = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None);
                return entries;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// key = value entries; a quote is escaped by doubling it. Returns null on an unclosed
        /// quote, an entry without '=' or an empty key.
        /// </summary>
        private static Dictionary<string, string> ParseHashtable(string body)
        {
            var entries = NewDictionary();
            var parts = new List<string>();
            var current = new StringBuilder();
            char quote = '\0';

            for (var i = 0; i < body.Length; i++)
            {
                var c = body[i];
                if (quote != '\0')
                {
                    current.Append(c);
                    if (c == quote)
                    {
                        if (i + 1 < body.Length && body[i + 1] == quote)
                            current.Append(body[++i]);
                        else
                            quote = '\0';
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    current.Append(c);
                }
                else if (c == ';' || c == '\r' || c == '\n')
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            if (quote != '\0')
                return null;
            parts.Add(current.ToString());

            foreach (var part in parts.Where(p => p.Trim().Length > 0))
            {
                var eq = IndexOfUnquoted(part, '=');
                if (eq < 0)
                    return null;
                var key = Unquote(part.Substring(0, eq).Trim());
                if (string.IsNullOrEmpty(key))
                    return null;
                entries[key] = Unquote(part.Substring(eq + 1).Trim());
            }
            return entries;
        }

        private static int IndexOfUnquoted(string s, char target)
        {
            char quote = '\0';
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == target) return i;
            }
            return -1;
        }

        private static string Unquote(string s)
        {
            if (s.Length >= 2 && (s[0] == '\'' || s[0] == '"') && s[s.Length - 1] == s[0])
            {
                var q = s[0].ToString();
                return s.Substring(1, s.Length - 2).Replace(q + q, q);
            }
            return s;
        }

        private static Dictionary<string, string> NewDictionary()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
