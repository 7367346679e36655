/*
 * Builds named, typed selectors that run an XPath query against an XML node, using the supplied
 * namespace manager, and turn the matched text into a value. Each factory captures its xpath in a
 * GetValue closure, so the query runs only when the selector is evaluated.
 */
using System;
using System.Xml;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace YouTubeConnector
{
    public static class SelectorCreator
    {
        #region Id parse related functions

        public static Selector ParseId(string xpath, string name, eDataType dataType)
        {
            return new SelectorFunction
            {
                Name = name,
                Type = dataType,
                GetValue = (n, ns) =>
               {
                    XmlNode s = n.SelectSingleNode(xpath, ns);

                    // Without a slash, LastIndexOf would give -1 and the whole text would be
                    // returned, so this returns empty instead.
                    if (s == null || string.IsNullOrEmpty(s.InnerText) || !s.InnerText.Contains("/"))
                    {
                        return string.Empty;
                    }

                    string value = s.InnerText;

                    // Keeps the text after the last slash, e.g. "a/b/xyz" gives "xyz"; a trailing
                    // slash gives an empty string.
                    return value.Substring(value.LastIndexOf("/", StringComparison.InvariantCultureIgnoreCase) + 1);
               }
            };
        }

        public static Selector ConvertFromISO8601(string xpath, string name, eDataType dataType)
        {
            return new SelectorFunction
            {
                Name = name,
                Type = dataType,
                GetValue = (n, ns) =>
                {
                    XmlNode s = n.SelectSingleNode(xpath, ns);

                    if (s == null || string.IsNullOrEmpty(s.InnerText))
                    {
                        // A missing or empty node gives a zero duration, "00:00:00".
                        return new TimeSpan().ToString("c");
                    }

                    // XmlConvert parses an ISO 8601 duration, e.g. "PT1H2M3S" becomes "01:02:03";
                    // malformed text throws FormatException.
                    return XmlConvert.ToTimeSpan(s.InnerText).ToString("c");
                }
            };
        }

        public static Selector ConvertFromISO8601ToSeconds(string xpath, string name, eDataType dataType)
        {
            return new SelectorFunction
            {
                Name = name,
                Type = dataType,
                GetValue = (n, ns) =>
                {
                    XmlNode s = n.SelectSingleNode(xpath, ns);

                    if (s == null || string.IsNullOrEmpty(s.InnerText))
                    {
                        // -1 marks a missing duration, distinct from a real zero.
                        return -1;
                    }

                    // The cast truncates fractional seconds, e.g. "PT1M30.7S" gives 90.
                    return (int)(XmlConvert.ToTimeSpan(s.InnerText).TotalSeconds);
                }
            };
        }

        #endregion
    }
}
