/*
 * Builds one Log element from a log call. The level, time and sender become attributes and the
 * message becomes a child element. The exception, its web-exception summary and the additional
 * info are appended only when present, so a plain message yields just Log with Message.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using APIConnectorInterfaces.HTTP_and_Authorisation;

namespace APIConnectorInterfaces.XML_Config
{
    /// <summary>
    /// The XML form of one log entry, as the loggers write and read it.
    /// </summary>
    public static class XmlLogEntry
    {
        /// <summary>
        /// A null time means now (UTC).
        /// </summary>
        public static XElement GetXmlVersionOfLog(eLogLevel level, object sender, string msg, Exception exception, DateTime? time, AdditionalInfo additionalInfo)
        {
            // The "o" format with invariant culture writes a round-trip timestamp that parses back
            // exactly. A Type sender is named by its own full name, any other object by its
            // runtime type, and null by empty text.
            var entry = new XElement("Log",
                new XAttribute("level", level),
                new XAttribute("time", (time ?? DateTime.UtcNow).ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("sender", sender == null ? "" : sender is Type t ? t.FullName : sender.GetType().FullName),
                new XElement("Message", msg ?? ""));
            if (exception != null)
            {
                entry.Add(new XElement("Exception", exception.ToString()));
                var webException = WebExceptionDetails.FindAndParseWebException(exception);
                if (webException != null)
                    entry.Add(new XElement("WebExceptionDetails", webException.GetAsSummaryString(Environment.NewLine, true)));
            }
            // A null key or value becomes empty text, so every entry still yields an Item.
            if (additionalInfo != null && additionalInfo.Any())
                entry.Add(new XElement("AdditionalInfo", additionalInfo.Select(kv => new XElement("Item", new XAttribute("key", kv.Key ?? ""), kv.Value?.ToString() ?? ""))));
            return entry;
        }
    }
}
