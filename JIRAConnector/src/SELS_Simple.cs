/*
 * Defines fixed column lists (selectors) that turn XML nodes for projects, issues, comments,
 * change history, issue fields and worklogs into table columns. Each list is built once in a
 * static initializer from inline SelectorXPath entries plus shared helpers that make user and
 * avatar columns from an XPath root, so every enumeration yields the same selector instances. Date
 * columns carry a data type and format string, while long text and image URLs get renderers.
 * Repeating child elements are flattened into one comma-joined string by SelectorFunction entries
 * that run their XPath when a value is read.
 */
namespace JIRAConnector
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using APIConnectorInterfaces;
    using APIConnectorInterfaces.Tables_and_Data;
    using APIConnectorInterfaces.Tables_and_Data.Rendering;
    using APIConnectorInterfaces.Tables_and_Data.Sels;

    static class SELS_Simple
    {
        /// <summary>
        /// Timestamp pattern for every DateTime column: FFF allows zero to three fractional-second
        /// digits and K carries the zone offset.
        /// </summary>
        const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.FFFK";
        /// <summary>
        /// Date-only pattern, used for the due date column.
        /// </summary>
        const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Project columns. The empty root makes the project's own avatar columns unprefixed
        /// (avatarUrls_16x16 from avatarUrls/...), while the lead helper gives lead_accountId,
        /// lead_active, lead_displayName and lead_avatarUrls_* columns.
        /// </summary>
        internal static IEnumerable<Selector> Projects = new List<Selector>(){
            new SelectorXPath("id"), //
            new SelectorXPath("key"), //
            new SelectorXPath("name"), //
            new SelectorXPath("description"), //
            new SelectorXPath("url"), //
            new SelectorXPath("projectTypeKey"), //
            new SelectorXPath("simplified"), //
            }.Concat(CreateAvatarSels("")).Concat(CreateUserProject("lead")).Concat(new Selector[]{//
            new SelectorXPath("projectCategory/id"), //
            new SelectorXPath("projectCategory/name"), //
            new SelectorXPath("projectCategory/description"), //
        });

        /// <summary>
        /// Issue columns come from CreateIssuesSels, which also holds the multi-value and link
        /// functions.
        /// </summary>
        internal static IEnumerable<Selector> Issues = CreateIssuesSels();

        /// <summary>
        /// Comment columns: the body is cut by the 200-limit renderer, and author and updateAuthor
        /// each add five user columns plus four avatar columns, e.g. author_displayName.
        /// </summary>
        internal static IEnumerable<Selector> Comments = new Selector[]{//
            new SelectorXPath("id"), //
            new SelectorXPath("created") { Type = eDataType.DateTime, FormatString = DateTimeFormat }, //
            new SelectorXPath("updated") { Type = eDataType.DateTime, FormatString = DateTimeFormat }, //
            new SelectorXPath("body") { Renderer = TruncateLongTextRenderer.Global_Max200 },//
            new SelectorXPath("visibility/type"),//
            new SelectorXPath("visibility/value")//
            }.Concat(CreateUserAuthor("author")).Concat(CreateUserAuthor("updateAuthor"));

        /// <summary>
        /// Each row here is one change item, so id, created and the author are read from the parent
        /// change through ../ paths. CreateUserAuthor strips the ../ from column names, so
        /// ../author/accountId becomes the column author_accountId.
        /// </summary>
        internal static IEnumerable<Selector> History = new Selector[]{//
            new SelectorXPath("id", "../id"), //
            new SelectorXPath("created", "../created") { Type = eDataType.DateTime, FormatString = DateTimeFormat },//
            new SelectorXPath("field"),//
            new SelectorXPath("fieldtype"),//
            new SelectorXPath("from"),
            new SelectorXPath("fromString"),
            new SelectorXPath("to"),
            new SelectorXPath("toString")}.Concat(CreateUserAuthor("../author"));
        /// <summary>
        /// Issue field metadata columns, all plain text with no typed or rendered columns.
        /// </summary>
        internal static readonly IEnumerable<Selector> IssueFields = new List<Selector>() {
                    new SelectorXPath("id"), //
                    new SelectorXPath("key"), //
                    new SelectorXPath("name"), //
                    new SelectorXPath("custom"), //
                    new SelectorXPath("orderable"), //
                    new SelectorXPath("navigable"),
                    new SelectorXPath("searchable")

        };

        /// <summary>
        /// Worklog columns: three timestamps are typed as DateTime, while timeSpent and
        /// timeSpentSeconds stay as raw text.
        /// </summary>
        internal static IEnumerable<Selector> Worklog = new Selector[]{//
            new SelectorXPath("id"), //
            new SelectorXPath("created") { Type = eDataType.DateTime, FormatString = DateTimeFormat }, //
            new SelectorXPath("started") { Type = eDataType.DateTime, FormatString = DateTimeFormat },//
            new SelectorXPath("updated") { Type = eDataType.DateTime, FormatString = DateTimeFormat },//
            new SelectorXPath("issueId"),//
            new SelectorXPath("comment"),
            new SelectorXPath("timeSpent"),
            new SelectorXPath("timeSpentSeconds")}.Concat(CreateUserAuthor("author")).Concat(CreateUserAuthor("updateAuthor"));

        /// <summary>
        /// Joins the inner text of every node the XPath matches under n with commas, e.g. two label
        /// elements "ui" and "bug" give "ui,bug".
        /// </summary>
        static string Concat(XmlNode n, string xpath)
        {
            return n.SafeSelectNodes(xpath).Select(a => a.InnerText).EXT_Join(",");
        }

        /// <summary>
        /// Column order follows the concatenation: scalar issue fields and comma-joined lists, then
        /// creator, assignee and reporter user columns, then nested type, priority, status,
        /// resolution, vote, watch, parent and link columns. User columns get a fields_ prefix,
        /// e.g. fields_assignee_displayName.
        /// </summary>
        internal static IEnumerable<Selector> CreateIssuesSels()
        {
            return new Selector[]{
                    new SelectorXPath("id"), //
                    new SelectorXPath("key"), //
                    new SelectorXPath("fields/summary"), //
                    new SelectorXPath("fields/description") { Renderer = TruncateLongTextRenderer.Global_Max200 }, //
                    new SelectorXPath("fields/environment") { Renderer = TruncateLongTextRenderer.Global_Max200 }, //
                    new SelectorXPath("fields/created")  { Type = eDataType.DateTime, FormatString = DateTimeFormat }, //
                    new SelectorXPath("fields/lastViewed") { Type = eDataType.DateTime, FormatString = DateTimeFormat },
                    new SelectorXPath("fields/updated") { Type = eDataType.DateTime, FormatString = DateTimeFormat },
                    new SelectorXPath("fields/resolutiondate") { Type = eDataType.DateTime, FormatString = DateTimeFormat },
                    new SelectorXPath("fields/duedate")  { Type = eDataType.Date, FormatString = DateFormat },
                    new SelectorFunction("fields_labels") { GetValue=(n,nm) => Concat(n, "fields/labels")},
                    new SelectorFunction("fields_components_ids") { GetValue=(n,nm) => Concat(n, "fields/components/id")},
                    new SelectorFunction("fields_components_names")  { GetValue=(n,nm) => Concat(n, "fields/components/name")},
                    new SelectorFunction("fields_fixVersions_ids") { GetValue=(n,nm) => Concat(n, "fields/fixVersions/id")},
                    new SelectorFunction("fields_fixVersions_names") { GetValue=(n,nm) => Concat(n, "fields/fixVersions/name")},
                    new SelectorFunction("fields_versions_ids") { GetValue=(n,nm) => Concat(n, "fields/versions/id")},
                    new SelectorFunction("fields_versions_names") { GetValue=(n,nm) => Concat(n, "fields/versions/name")},
                    }.Concat(CreateUserIssues("fields/creator"))
                .Concat(CreateUserIssues("fields/assignee"))
                .Concat(CreateUserIssues("fields/reporter"))
                .Concat(new Selector[] {
                    new SelectorXPath("fields/issuetype/avatarId"),
                    new SelectorXPath("fields/issuetype/description"),
                    new SelectorXPath("fields/issuetype/iconUrl") { Renderer = ImageColumnRenderer.Global_50 },
                    new SelectorXPath("fields/issuetype/id"),
                    new SelectorXPath("fields/issuetype/name"),
                    new SelectorXPath("fields/issuetype/subtask"),
                    new SelectorXPath("fields/priority/iconUrl") { Renderer = ImageColumnRenderer.Global_50 },
                    new SelectorXPath("fields/priority/id"),
                    new SelectorXPath("fields/priority/name"),
                    new SelectorXPath("fields/status/id"),
                    new SelectorXPath("fields/status/name"),
                    new SelectorXPath("fields/status/description"),
                    new SelectorXPath("fields/status/iconUrl") { Renderer = ImageColumnRenderer.Global_50 },
                    new SelectorXPath("fields/resolution/id"),
                    new SelectorXPath("fields/resolution/name"),
                    new SelectorXPath("fields/resolution/description"),
                    new SelectorXPath("fields/votes/hasVoted"),
                    new SelectorXPath("fields/votes/votes"),
                    new SelectorXPath("fields/watches/isWatching"),
                    new SelectorXPath("fields/watches/watchCount"),
                    new SelectorXPath("fields/parent/key"),
                    new SelectorXPath("fields/parent/id"),
                    new SelectorFunction("fields_subtasks_ids") { GetValue=(n,nm) => Concat(n, "fields/subtasks/id"), Renderer = TruncateLongTextRenderer.Global_Max200 },
                    new SelectorFunction("fields_subtasks_keys") { GetValue=(n,nm) => Concat(n, "fields/subtasks/key"), Renderer = TruncateLongTextRenderer.Global_Max200 },
                    new SelectorFunction("fields_issuelinks_ids") { GetValue=(n,nm) => Concat(n, "fields/issuelinks/*[contains(name(), 'Issue')]/id")},
                    new SelectorFunction("fields_issuelinks_keys") { GetValue=(n,nm) => Concat(n, "fields/issuelinks/*[contains(name(), 'Issue')]/key")},
                    new SelectorFunction("fields_outwardIssueLinks") { GetValue=(n,nm) => GetIssueLinks(n, nm, "outward") },
                    new SelectorFunction("fields_inwardIssueLinks") { GetValue=(n,nm) => GetIssueLinks(n, nm, "inward") },
                    });
        }

        /// <summary>
        /// Builds one "label|id|key" entry for each issue link that has a child named inwardIssue
        /// or outwardIssue (per the argument), and joins them with commas. Example: a link whose
        /// type/outward is "blocks" and whose outwardIssue has id 10001 and key ABC-1 gives
        /// "blocks|10001|ABC-1".
        /// </summary>
        static object GetIssueLinks(XmlNode n, System.Xml.XmlNamespaceManager a, string inwardOrOutward)
        {
            var issueLinks = n.SafeSelectNodes("fields/issuelinks");
            var list = new List<string>();
            // The child element name is the direction plus "Issue", e.g. "outward" gives
            // "outwardIssue".
            string nodeName = inwardOrOutward + "Issue";
            // Links lacking that child point the other way and are skipped here.
            foreach (XmlNode issueNode in issueLinks.Where(issueNode => issueNode[nodeName] != null))
            {

                XmlElement child = (XmlElement)issueNode[nodeName];
                // The label comes from the link type's element named after the direction. A
                // missing type, label, id or key yields null through ?. and adds an empty segment,
                // e.g. "||ABC-1".
                list.Add(issueNode["type"]?[inwardOrOutward]?.InnerText + "|" + child["id"]?.InnerText + "|" + child["key"]?.InnerText);
            }

            return list.EXT_Join(",");
        }

        /// <summary>
        /// Issue user columns: the XPath root becomes the column prefix with ../ removed and /
        /// turned into _, so fields/creator gives fields_creator_accountId read from
        /// fields/creator/accountId.
        /// </summary>
        internal static IEnumerable<Selector> CreateUserIssues(string rootWithoutTrailingSlash)
        {
            var rootAsColName = rootWithoutTrailingSlash.Replace("../", "").Replace("/", "_");

            return new Selector[] { //
                        new SelectorXPath(rootAsColName + "_accountId", rootWithoutTrailingSlash + "/accountId"), //
                        new SelectorXPath(rootAsColName + "_active", rootWithoutTrailingSlash + "/active"), //
                        new SelectorXPath(rootAsColName + "_displayName", rootWithoutTrailingSlash + "/displayName"), //
                        new SelectorXPath(rootAsColName + "_emailAddress", rootWithoutTrailingSlash + "/emailAddress"), //
                        new SelectorXPath(rootAsColName + "_key", rootWithoutTrailingSlash + "/key"), //
                        new SelectorXPath(rootAsColName + "_name", rootWithoutTrailingSlash + "/name"), //
                        new SelectorXPath(rootAsColName + "_timeZone", rootWithoutTrailingSlash + "/timeZone"), //
                    }.Concat(CreateAvatarSels(rootWithoutTrailingSlash));
        }

        /// <summary>
        /// Same naming as CreateUserIssues, but with five user columns instead of seven (no key or
        /// name), plus avatars.
        /// </summary>
        internal static IEnumerable<Selector> CreateUserAuthor(string rootWithoutTrailingSlash)
        {
            var rootAsColName = rootWithoutTrailingSlash.Replace("../", "").Replace("/", "_");

            return new Selector[] { //
                        new SelectorXPath(rootAsColName + "_accountId", rootWithoutTrailingSlash + "/accountId"), //
                        new SelectorXPath(rootAsColName + "_active", rootWithoutTrailingSlash + "/active"), //
                        new SelectorXPath(rootAsColName + "_displayName", rootWithoutTrailingSlash + "/displayName"), //
                        new SelectorXPath(rootAsColName + "_emailAddress", rootWithoutTrailingSlash + "/emailAddress"), //
                        new SelectorXPath(rootAsColName + "_timeZone", rootWithoutTrailingSlash + "/timeZone"), //
                    }.Concat(CreateAvatarSels(rootWithoutTrailingSlash));
        }
        /// <summary>
        /// Reduced user set with three columns plus avatars, used for the project lead.
        /// </summary>
        internal static IEnumerable<Selector> CreateUserProject(string rootWithoutTrailingSlash)
        {
            var rootAsColName = rootWithoutTrailingSlash.Replace("../", "").Replace("/", "_");

            return new Selector[] { //
                        new SelectorXPath(rootAsColName + "_accountId", rootWithoutTrailingSlash + "/accountId"), //
                        new SelectorXPath(rootAsColName + "_active", rootWithoutTrailingSlash + "/active"), //
                        new SelectorXPath(rootAsColName + "_displayName", rootWithoutTrailingSlash + "/displayName"), //
                    }.Concat(CreateAvatarSels(rootWithoutTrailingSlash));
        }

        /// <summary>
        /// Derives the column prefix from the root and adds an underscore only when the root is not
        /// empty, so project avatars are named avatarUrls_16x16 rather than _avatarUrls_16x16.
        /// </summary>
        internal static IEnumerable<Selector> CreateAvatarSels(string rootWithoutTrailingSlash)
        {
            var rootAsColName = rootWithoutTrailingSlash.Replace("../", "").Replace("/", "_");

            if (!string.IsNullOrEmpty(rootAsColName))
                rootAsColName = rootAsColName + "_";

            return CreateAvatarSels(rootWithoutTrailingSlash, rootAsColName);
        }

        /// <summary>
        /// The slash is added only to a non-empty root. Otherwise the path would start with / and
        /// resolve from the document root instead of the current node.
        /// </summary>
        internal static IEnumerable<Selector> CreateAvatarSels(string rootWithoutTrailingSlash, string rootAsColName)
        {
            if (!string.IsNullOrEmpty(rootWithoutTrailingSlash))
                rootWithoutTrailingSlash = rootWithoutTrailingSlash + "/";

            // XML element names cannot start with a digit, so size keys such as 16x16 appear with
            // their first digit escaped in the _xHHHH_ form; the column names keep the readable
            // size, and every avatar URL is shown as an image at 50.
            return new Selector[] { //
                        new SelectorXPath(rootAsColName + "avatarUrls_16x16", rootWithoutTrailingSlash + "avatarUrls/_x0031_6x16") { Renderer = ImageColumnRenderer.Global_50 }, //
                        new SelectorXPath(rootAsColName + "avatarUrls_24x24", rootWithoutTrailingSlash + "avatarUrls/_x0032_4x24") { Renderer = ImageColumnRenderer.Global_50 }, //
                        new SelectorXPath(rootAsColName + "avatarUrls_32x32",rootWithoutTrailingSlash + "avatarUrls/_x0033_2x32") { Renderer = ImageColumnRenderer.Global_50 }, //
                        new SelectorXPath(rootAsColName + "avatarUrls_48x48", rootWithoutTrailingSlash + "avatarUrls/_x0034_8x48") { Renderer = ImageColumnRenderer.Global_50 }, //
                    };
        }
    }
}
