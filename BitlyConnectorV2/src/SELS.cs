/*
 * Defines, for each table the connector builds, which columns to pull from each XML row node. Each
 * selector pairs an output column name with a path relative to the row, a data type, and
 * optionally a date format or a link renderer. List-valued fields go through GetCsvList, which
 * folds every matching node into one comma-joined cell. TableToSelector exposes every list under
 * its field name. Static field initializers run in textual order, so the dictionary must stay
 * below the lists it references, or it would see them still null.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;
using System.Linq;

namespace BitlyConnectorV2
{
    class SELS
    {
        /// <summary>
        /// The three email columns read children of the emails element; every other column is a
        /// direct child of the row. The created and modified columns are parsed with the
        /// timezone-offset date format.
        /// </summary>
        internal static List<Selector> UserInfo = new List<Selector>()
        {
            new SelectorXPath()    { Name = "name" , XPath = "name", Type = eDataType.csv },
            new SelectorXPath()    { Name = "login" , XPath = "login", Type = eDataType.csv },
            new SelectorXPath()    { Name = "is_active" , XPath = "is_active", Type = eDataType.bool_str },
            new SelectorXPath()    { Name = "is_sso_user" , XPath = "is_sso_user", Type = eDataType.bool_str },
            new SelectorXPath()    { Name = "is_2fa_enabled" , XPath = "is_2fa_enabled", Type = eDataType.bool_str },
            new SelectorXPath()    { Name = "first_is_primary" , XPath = "emails/is_primary", Type = eDataType.bool_str },
            new SelectorXPath()    { Name = "first_is_verified" , XPath = "emails/is_verified", Type = eDataType.bool_str },
            new SelectorXPath()    { Name = "first_email" , XPath = "emails/email", Type = eDataType.csv },
            new SelectorXPath()    { Name = "created" , XPath = "created", Type = eDataType.DateTime, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
            new SelectorXPath()    { Name = "modified" , XPath = "modified", Type = eDataType.DateTime , FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
        };
        /// <summary>
        /// The output column is named timestamp although the source element is date, so column
        /// names do not always match the API's element names.
        /// </summary>
        internal static List<Selector> Clicks = new List<Selector>()
        {
            new SelectorXPath()    { Name = "timestamp" , XPath = "date", Type = eDataType.DateTime , FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
            new SelectorXPath()    { Name = "clicks" , XPath = "clicks", Type = eDataType.Int },
        };
        /// <summary>
        /// unit_reference is exposed as timestamp, which gives this table the same time column name
        /// as Clicks.
        /// </summary>
        internal static List<Selector> ClicksSummary = new List<Selector>()
        {
            new SelectorXPath("total_clicks") { Type = eDataType.Int },
            new SelectorXPath()    { Name = "timestamp" , XPath = "unit_reference", Type = eDataType.DateTime , FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
        };
        /// <summary>
        /// Countries and Referrers both read the value element and only relabel it, as country here
        /// and referrer below.
        /// </summary>
        internal static List<Selector> Countries = new List<Selector>()
        {
            new SelectorXPath()    { Name = "country" , XPath = "value", Type = eDataType.csv},
            new SelectorXPath()    { Name = "clicks" , XPath = "clicks", Type = eDataType.Int },
        };
        internal static List<Selector> Referrers = new List<Selector>()
        {
            new SelectorXPath()    { Name = "referrer" , XPath = "value", Type = eDataType.csv},
            new SelectorXPath("clicks") { Type = eDataType.Int },
        };
        /// <summary>
        /// Both link and long_url carry the global link renderer here, whereas Info renders only
        /// long_url that way.
        /// </summary>
        internal static List<Selector> Expand = new List<Selector>()
        {
            new SelectorXPath("created_at") { Type = eDataType.DateTime , FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
            new SelectorXPath("id") { Type = eDataType.csv },
            new SelectorXPath("link") { Type = eDataType.csv, Renderer = LinkColumnRenderer.Global },
            new SelectorXPath("long_url") { Type = eDataType.csv, Renderer = LinkColumnRenderer.Global },
        };
        /// <summary>
        /// tags may hold several nodes, so it uses a function selector that joins them into one
        /// cell instead of an XPath selector.
        /// </summary>
        internal static List<Selector> Info = new List<Selector>()
        {
            new SelectorXPath("id") { Type = eDataType.csv },
            new SelectorXPath("archived") { Type = eDataType.bool_str },
            new SelectorXPath("created_at") { Type = eDataType.DateTime , FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
            new SelectorXPath("title") { Type = eDataType.csv },
            new SelectorXPath("created_by") { Type = eDataType.csv },
            new SelectorXPath("long_url") { Type = eDataType.csv, Renderer = LinkColumnRenderer.Global },
            new SelectorXPath("client_id") { Type = eDataType.csv },
            new SelectorFunction("tags") { Type = eDataType.csv , GetValue = GetCsvList("tags") },
            new SelectorXPath("link") { Type = eDataType.csv },
        };
        /// <summary>
        /// references can repeat, so it is flattened with GetCsvList in the same way as tags.
        /// </summary>
        internal static List<Selector> Groups = new List<Selector>()
        {
            new SelectorXPath("name") { Type = eDataType.csv },
            new SelectorXPath("organization_guid") { Type = eDataType.csv },
            new SelectorXPath("guid") { Type = eDataType.csv },
            new SelectorXPath("created") { Type = eDataType.DateTime , FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
            new SelectorXPath("modified") { Type = eDataType.DateTime , FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz},
            new SelectorXPath("is_active") { Type = eDataType.bool_str },
            new SelectorXPath("role") { Type = eDataType.csv },
            new SelectorFunction("references") { Type = eDataType.csv , GetValue = GetCsvList("references") },
        };
        /// <summary>
        /// Holds the same columns as Info plus custom_bitlinks, which is also flattened with
        /// GetCsvList.
        /// </summary>
        internal static List<Selector> BitlinksByGroup = new List<Selector>()
        {
            new SelectorXPath("id") { Type = eDataType.csv },
            new SelectorXPath("archived") { Type = eDataType.bool_str },
            new SelectorXPath("created_at") { Type = eDataType.DateTime, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
            new SelectorXPath("title") { Type = eDataType.csv },
            new SelectorXPath("created_by") { Type = eDataType.csv },
            new SelectorXPath("long_url") { Type = eDataType.csv, Renderer = LinkColumnRenderer.Global },
            new SelectorXPath("client_id") { Type = eDataType.csv },
            new SelectorFunction("custom_bitlinks") { Type = eDataType.csv , GetValue = GetCsvList("custom_bitlinks") },
            new SelectorFunction("tags") { Type = eDataType.csv , GetValue = GetCsvList("tags") },
            new SelectorXPath("link") { Type = eDataType.csv },
        };
        /// <summary>
        /// Builds a value getter that captures xPath and runs it against each row node it is given.
        /// For a row with two tags elements whose text is a and b, the result is "a,b". When the
        /// path matches no nodes, joining an empty array yields an empty string.
        /// </summary>
        static System.Func<System.Xml.XmlNode, System.Xml.XmlNamespaceManager, object> GetCsvList(string xPath)
        {
            return (n, nsm) =>
            {
                var values = n.SafeSelectNodes(xPath)
                         .Select(x =>
                         {
                             return x.InnerText;
                         }).ToArray();
                // Text is joined in document order with no spaces and no quoting.
                return string.Join(",", values);
            };
        }
        /// <summary>
        /// Keys come from nameof, so renaming a list field also changes the table name that callers
        /// must use to look it up.
        /// </summary>
        internal static IReadOnlyDictionary<string, List<Selector>> TableToSelector = new Dictionary<string, List<Selector>>()
            .EXT_AddTo(nameof(UserInfo), UserInfo)
            .EXT_AddTo(nameof(Clicks), Clicks)
            .EXT_AddTo(nameof(ClicksSummary), ClicksSummary)
            .EXT_AddTo(nameof(Countries), Countries)
            .EXT_AddTo(nameof(Referrers), Referrers)
            .EXT_AddTo(nameof(Expand), Expand)
            .EXT_AddTo(nameof(Info), Info)
            .EXT_AddTo(nameof(Groups), Groups)
            .EXT_AddTo(nameof(BitlinksByGroup), BitlinksByGroup);
    }
}
