/*
 * Maps fields of XML records from the survey service (user, survey list, survey details,
 * respondents and collectors) to named, typed table columns, one static selector list per record
 * kind. Most columns read a single child element through an XPath relative to the record node. A
 * few use function selectors instead, built by the helper methods below, which compute a string
 * from the whole record node. The DateTime columns share one format string that includes a
 * timezone specifier.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace SurveyMonkeyConnector
{
    internal class SELS
    {
        /// <summary>
        /// Static field initializers run in textual order, so this must stay above the selector
        /// lists; moved below them, every FormatString would be captured as null.
        /// </summary>
        private static readonly string DateTimeFormat = APIConnectorInterfaces.CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_K;

        /// <summary>
        /// Columns for one user record. date_last_login goes through StripDateTime instead of a
        /// plain XPath, and the two scope columns collapse every matching scope element into one
        /// comma-separated string.
        /// </summary>
        internal static List<Selector> SM_userDetails = new List<Selector>()
        {
            new SelectorXPath() { XPath = "id", Name = "user_id", Type = eDataType.String },
            new SelectorXPath() { XPath = "username", Name = "username", Type = eDataType.String },
            new SelectorXPath() { XPath = "first_name", Name = "first_name", Type = eDataType.String },
            new SelectorXPath() { XPath = "last_name", Name = "last_name", Type = eDataType.String },
            new SelectorXPath() { XPath = "email", Name = "email", Type = eDataType.String },
            new SelectorXPath() { XPath = "account_type", Name = "account_type", Type = eDataType.String },
            new SelectorXPath() { XPath = "language", Name = "language", Type = eDataType.String },
            new SelectorXPath() { XPath = "date_created", Name = "date_created", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorFunction("date_last_login") { GetValue = StripDateTime, Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorFunction("scopes_available") { GetValue = GetScopes("scopes/available"), Type = eDataType.String},
            new SelectorFunction("scopes_granted") { GetValue = GetScopes("scopes/granted"), Type = eDataType.String},
        };

        /// <summary>
        /// Columns for each entry of a survey listing. The preview and analyze_url values are shown
        /// as links through the shared LinkColumnRenderer, and analyze_url is exposed under the
        /// column name analysis_url.
        /// </summary>
        internal static List<Selector> SM_surveyList = new List<Selector>()
        {
            new SelectorXPath() { XPath = "id", Name = "survey_id", Type = eDataType.String },
            new SelectorXPath() { XPath = "title", Name = "title", Type = eDataType.String},
            new SelectorXPath() { XPath = "nickname", Name = "nickname", Type = eDataType.String},
            new SelectorXPath() { XPath = "question_count", Name = "question_count", Type = eDataType.Int},
            new SelectorXPath() { XPath = "response_count", Name = "response_count", Type = eDataType.Int},
            new SelectorXPath() { XPath = "language", Name = "language", Type = eDataType.String},
            new SelectorXPath() { XPath = "date_created", Name = "date_created", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { XPath = "date_modified", Name = "date_modified", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { XPath = "preview", Name = "preview", Renderer = LinkColumnRenderer.Global, Type = eDataType.String },
            new SelectorXPath() { XPath = "analyze_url", Name = "analysis_url", Renderer = LinkColumnRenderer.Global, Type = eDataType.String },
        };

        /// <summary>
        /// Columns for a single survey. Here question_count and response_count are typed String
        /// rather than Int, and response_count is exposed as num_responses, so output column names
        /// differ from the survey list.
        /// </summary>
        internal static List<Selector> SM_surveyDetails = new List<Selector>()
        {
            new SelectorXPath() { XPath = "id", Name = "survey_id", Type = eDataType.String },
            new SelectorXPath() { XPath = "nickname", Name = "nickname", Type = eDataType.String},
            new SelectorXPath() { XPath = "title", Name = "title", Type = eDataType.String},
            new SelectorXPath() { XPath = "date_created", Name = "date_created", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { XPath = "date_modified", Name = "date_modified", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { XPath = "question_count", Name = "question_count", Type = eDataType.String},
            new SelectorXPath() { XPath = "response_count", Name = "num_responses", Type = eDataType.String},
        };

        /// <summary>
        /// Columns for each respondent. Contact details come from nested metadata paths ending in a
        /// value element, custom_variables is flattened into a single string, and total_time is
        /// exposed as an integer named total_time_in_seconds.
        /// </summary>
        internal static List<Selector> SM_respondents = new List<Selector>()
        {
            new SelectorXPath() { XPath = "id", Name = "respondent_id", Type = eDataType.String },
            new SelectorXPath() { XPath = "metadata/contact/email/value", Name = "metadata_contact_email", Type = eDataType.String },
            new SelectorXPath() { XPath = "metadata/contact/first_name/value", Name = "metadata_contact_first_name", Type = eDataType.String },
            new SelectorXPath() { XPath = "metadata/contact/last_name/value", Name = "metadata_contact_last_name", Type = eDataType.String },
            new SelectorFunction("custom_variables") { GetValue = GetCsvListOfCustomVariables("custom_variables"), Type = eDataType.String},
            new SelectorXPath() { XPath = "recipient_id", Name = "recipient_id", Type = eDataType.String },
            new SelectorXPath() { XPath = "survey_id", Name = "survey_id", Type = eDataType.String },
            new SelectorXPath() { XPath = "collector_id", Name = "collector_id", Type = eDataType.String },
            new SelectorXPath() { XPath = "collection_mode", Name = "collection_mode", Type = eDataType.String },
            new SelectorXPath() { XPath = "response_status", Name = "response_status", Type = eDataType.String },
            new SelectorXPath() { XPath = "ip_address", Name = "ip_address", Type = eDataType.String },
            new SelectorXPath() { XPath = "total_time", Name = "total_time_in_seconds", Type = eDataType.Int },
            new SelectorXPath() { XPath = "date_created", Name = "date_created", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { XPath = "date_modified", Name = "date_modified", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { XPath = "analyze_url", Name = "analysis_url", Renderer = LinkColumnRenderer.Global, Type = eDataType.String },
            new SelectorXPath() { XPath = "edit_url", Name = "edit_url", Renderer = LinkColumnRenderer.Global, Type = eDataType.String },
        };

        /// <summary>
        /// Columns for each collector; url is rendered as a link.
        /// </summary>
        internal static List<Selector> SM_collectors = new List<Selector>()
        {
            new SelectorXPath() { XPath = "id", Name = "collector_id", Type = eDataType.String },
            new SelectorXPath() { XPath = "name", Name = "name", Type = eDataType.String},
            new SelectorXPath() { XPath = "response_count", Name = "response_count", Type = eDataType.Int},
            new SelectorXPath() { XPath = "date_created", Name = "date_created", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { XPath = "date_modified", Name = "date_modified", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { XPath = "status", Name = "status", Type = eDataType.String },
            new SelectorXPath() { XPath = "type", Name = "type", Type = eDataType.String },
            new SelectorXPath() { XPath = "url", Name = "url", Renderer = LinkColumnRenderer.Global, Type = eDataType.String },
        };

        /// <summary>
        /// Turns each child element into name=text and joins the pairs with commas; for example,
        /// children &lt;a&gt;1&lt;/a&gt;&lt;b&gt;2&lt;/b&gt; give "a=1,b=2", and a node without
        /// children gives an empty string. Text is inserted as it stands.
        /// </summary>
        public static string GetCsvListOfChildNodes(XmlNode nodes)
        {
            List<string> items = new List<string>();
            int i = 0;
            foreach (XmlNode node in nodes.ChildNodes)
            {
                // The comma is added before every item except the first, so the result has no
                // leading or trailing separator and the final join needs no separator of its own.
                if (i > 0)
                    items.Add(",");

                items.Add(node.Name + "=" + node.InnerText);
                i++;
            }
            return string.Join("", items);
        }

        /// <summary>
        /// Returns a SelectorFunction body that looks up xPath relative to the record node; the
        /// namespace manager argument is not used.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> GetCsvListOfCustomVariables(string xPath)
        {
            return (node, nsm) =>
            {
                var customVariables = node.SelectSingleNode ( xPath );
                // A missing element yields an empty string, never null, so the column always gets
                // a string.
                return customVariables == null ? string.Empty : GetCsvListOfChildNodes(customVariables);
            };
        }

        /// <summary>
        /// Returns a SelectorFunction body that joins the inner text of the nodes matched by
        /// elementName with commas; for example, granted scopes "a" and "b" give "a,b". The
        /// namespace manager is not used.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> GetScopes(string elementName)
        {
            return (node, nsm) =>
            {
                var items = node.SafeSelectNodes(elementName)
                .Select(x => x.InnerText)
                .ToArray();

                return string.Join(",", items);
            };
        }

        /// <summary>
        /// Reads the last-login timestamp from the record node itself, so the selector's own name
        /// plays no part in the lookup.
        /// </summary>
        private static object StripDateTime ( XmlNode n , XmlNamespaceManager nsm )
        {
            var node = n.SelectSingleNode("date_last_login");
            // Text of at most 25 characters is returned unchanged; only longer text is rewritten.
            if (node != null && node.InnerText.Length > 25)
            {
                // Removes every dot followed by digits, such as a fractional-seconds part like
                // ".123", wherever it occurs in the text, then returns the shortened string.
                return Regex.Replace(node.InnerText, @"\.\d+", "");
            }
            else if (node == null)
            {
                // A record without the element gives an empty string rather than null.
                return string.Empty;
            }
            return node.InnerText;
        }
    }
}
