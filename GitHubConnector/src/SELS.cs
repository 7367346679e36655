/*
 * Converts XML nodes from GitHub API responses into table columns, keeping one static selector
 * list per kind of response, such as repositories, commits, pull requests, issues, releases, tags
 * and rate limits. Each SelectorXPath reads its column from a path relative to the record node,
 * while each SelectorFunction computes a value through a delegate that gets the node and a
 * namespace manager. Optional Type, FormatString and Renderer settings control how each column is
 * typed, formatted and shown. Two private helpers turn repeated child nodes into one joined string
 * for the Commits, Pulls and Issues lists.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using System.Collections.Generic;
using System.Xml;
using System;
using System.Linq;

namespace GitHubConnector
{
    /*
     * Selector definitions used to convert the XmlNodes returned by the API into table columns.
     * Each selector either reads a value by XPath or computes it with a function in this class.
     */
    internal class SELS
    {
        /// <summary>
        /// Declared before every list on purpose: C# runs static field initializers in textual
        /// order, so the lists read an already set format here; moved below them, they would
        /// capture null.
        /// </summary>
        private static readonly string DateTimeFormat = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET;

        /// <summary>
        /// Each XPath is relative to one repository node; nested paths such as owner/login and
        /// permissions/admin reach into child objects. Entries without a Type fall back to whatever
        /// default Selector defines.
        /// </summary>
        internal static readonly List<Selector> Repository = new List<Selector>
        {
            new SelectorXPath { XPath = "full_name", Name = "Full_Name"},
            new SelectorXPath { XPath = "owner/login", Name = "Owner"},
            new SelectorXPath { XPath = "description", Name = "Description"},
            new SelectorXPath { XPath = "private", Name = "Is_Private", Type = eDataType.Bool},
            new SelectorXPath { XPath = "created_at", Name="Created", Type = eDataType.DateTime, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "updated_at", Name = "Updated", Type = eDataType.DateTime, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "pushed_at", Name = "Pushed", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "forks_count", Name = "Forks_Count", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "default_branch", Name = "Default_Branch"},
            new SelectorXPath { XPath = "size", Name = "Size"},
            new SelectorXPath { XPath = "language", Name = "Language"},
            new SelectorXPath { XPath = "open_issues_count", Name = "Open_Issues_Count"},

            new SelectorXPath { XPath = "permissions/admin", Name = "Admin", Type = eDataType.Bool},
            new SelectorXPath { XPath = "permissions/push", Name = "Push_Permission", Type = eDataType.Bool},
            new SelectorXPath { XPath = "permissions/pull", Name = "Pull_Permission", Type = eDataType.Bool},
            new SelectorXPath { XPath = "archived", Name = "Archived", Type = eDataType.Bool}
        };

        /// <summary>
        /// Two columns per branch, where the SHA comes from the commit child object of the branch
        /// record.
        /// </summary>
        internal static readonly List<Selector> Branch = new List<Selector>
        {
            new SelectorXPath { XPath = "name", Name = "Name" },
            new SelectorXPath { XPath = "commit/sha", Name = "SHA" }
        };

        /// <summary>
        /// The paths distinguish two sources: commit/author and commit/committer hold the Git name
        /// and date stored in the commit, while the top-level author and committer objects hold the
        /// account login and avatar. The last column is computed by GetParentShas rather than read
        /// by a single path.
        /// </summary>
        internal static readonly List<Selector> Commits = new List<Selector>
        {
            new SelectorXPath { XPath = "commit/committer/date", Name = "DateTime", Type = eDataType.DateTime, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "sha", Name = "SHA" },

            new SelectorXPath { XPath = "commit/author/name", Name = "Author" },
            new SelectorXPath { XPath = "author/login", Name = "Author_Username" },
            new SelectorXPath { XPath = "author/avatar_url", Name = "Author_Avatar", Renderer = ImageColumnRenderer.Global },

            new SelectorXPath { XPath = "commit/committer/name", Name = "Committer" },
            new SelectorXPath { XPath = "committer/login", Name = "Committer_Username" },
            new SelectorXPath { XPath = "committer/avatar_url", Name = "Committer_Avatar" },


            new SelectorXPath { XPath = "commit/message", Name = "Message" },
            new SelectorFunction("Parent_SHAs") { GetValue = GetParentShas}
        };


        /// <summary>
        /// Counts are stored as short text columns. File_Count is the number of files/sha nodes, so
        /// a response listing three changed files, each with a sha, gives 3.
        /// </summary>
        internal static readonly List<Selector> Stats = new List<Selector>
        {
            new SelectorXPath { XPath = "stats/additions", Name = "File_Additions", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "stats/deletions", Name = "File_Deletions", Type = eDataType.VarChar10},
            new SelectorFunction("File_Count") { Type = eDataType.VarChar10, GetValue = (n, nsm) => n.SafeSelectNodes("files/sha").Count}
        };

        /// <summary>
        /// Labels_Name uses the same GetLabelNames helper as the Issues list, so both tables format
        /// labels the same way.
        /// </summary>
        internal static readonly List<Selector> Pulls = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "Id"},
            new SelectorXPath { XPath = "url", Name = "Url", Renderer=LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "number", Name = "Number", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "title", Name = "Title"},
            new SelectorXPath { XPath = "state", Name = "State"},
            new SelectorXPath { XPath = "body", Name = "Body"},
            new SelectorXPath { XPath = "assignee/login", Name = "Assignee_Login"},
            new SelectorFunction("Labels_Name") { GetValue  = GetLabelNames},
            new SelectorXPath { XPath = "created_at", Name = "Created", Type=eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "updated_at", Name = "Updated", Type=eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "closed_at", Name = "Closed_At", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "merged_at", Name = "Merged_At", Type = eDataType.DateTime, FormatString = DateTimeFormat}
        };

        /// <summary>
        /// Url and Commit_Url both use the link renderer; they come from the record itself and from
        /// its nested commit object.
        /// </summary>
        internal static readonly List<Selector> PullsCommit = new List<Selector>
        {
            new SelectorXPath { XPath = "sha", Name = "SHA"},
            new SelectorXPath { XPath = "url", Name = "Url", Renderer = LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "commit/url", Name = "Commit_Url", Renderer = LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "commit/author/name", Name = "Commit_Author_Name"},
            new SelectorXPath { XPath = "commit/author/email", Name = "Commit_Author_Email"},
            new SelectorXPath { XPath = "commit/author/date", Name = "Commit_Author_Date", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "commit/committer/name", Name = "Commit_Committer_Name"},
            new SelectorXPath { XPath = "commit/committer/email", Name = "Commit_Committer_Email"},
            new SelectorXPath { XPath = "commit/committer/date", Name = "Commit_Committer_Date", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "commit/message", Name = "Commit_Message"}
        };

        /// <summary>
        /// Defines the same six columns as FileChanges, but the two lists are separate objects, so
        /// editing one leaves the other unchanged.
        /// </summary>
        internal static readonly List<Selector> PullsFiles = new List<Selector>
        {
            new SelectorXPath { XPath = "filename", Name = "Filename"},
            new SelectorXPath { XPath = "sha", Name = "SHA"},
            new SelectorXPath { XPath = "status", Name = "Status"},
            new SelectorXPath { XPath = "additions", Name = "File_Addition", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "deletions", Name = "File_Deletion", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "changes", Name = "Total_Changes", Type = eDataType.VarChar10}
        };

        /// <summary>
        /// Each row is one review, with its author taken from the nested user object.
        /// </summary>
        internal static readonly List<Selector> PullsReview = new List<Selector>
        { 
            new SelectorXPath { XPath = "id", Name = "Id"},
            new SelectorXPath { XPath = "submitted_at", Name = "Submitted", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "user/login", Name = "User_Login"},
            new SelectorXPath { XPath = "body", Name = "Body"},
            new SelectorXPath { XPath = "commit_id", Name = "Commit_Id"},
            new SelectorXPath { XPath = "state", Name = "State"}
        };

        /// <summary>
        /// Paths here sit at the top level of the node, so each node is expected to be a user
        /// record itself, not a review that contains a user.
        /// </summary>
        internal static readonly List<Selector> UserReview = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "Id"},
            new SelectorXPath { XPath = "login", Name = "User_Login"}
        };

        /// <summary>
        /// Path and Commit_Id are read straight from each comment record, and Created and Updated
        /// use the shared date format.
        /// </summary>
        internal static readonly List<Selector> Comments = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "Id"},
            new SelectorXPath { XPath = "url", Name = "Url", Renderer=LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "path", Name = "Path"},
            new SelectorXPath { XPath = "commit_id", Name = "Commit_Id"},
            new SelectorXPath { XPath = "user/login", Name = "User_Login"},
            new SelectorXPath { XPath = "body", Name = "Body"},
            new SelectorXPath { XPath = "created_at", Name = "Created", Type=eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "updated_at", Name = "Updated", Type=eDataType.DateTime, FormatString = DateTimeFormat}
        };

        /// <summary>
        /// Comments holds the count field of the issue, not the comment bodies; it is typed as
        /// short text like the other counts.
        /// </summary>
        internal static readonly List<Selector> Issues = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "Id"},
            new SelectorXPath { XPath = "number", Name = "Number"},
            new SelectorXPath { XPath = "title", Name = "Title"},
            new SelectorXPath { XPath = "state", Name = "State"},
            new SelectorFunction("Labels_Name") { GetValue  = GetLabelNames},
            new SelectorXPath { XPath = "assignee/login", Name = "Assignee" },
            new SelectorXPath { XPath = "comments", Name = "Comments", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "created_at", Name = "Created", Type=eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "updated_at", Name = "Updated", Type=eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "closed_at", Name = "Closed", Type=eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "html_url", Name = "Html_Url"},
            new SelectorXPath { XPath = "body", Name = "Body"}
        };
        
        /// <summary>
        /// Columns for each file entry of a change list: additions, deletions and changes are kept
        /// as short text.
        /// </summary>
        internal static readonly List<Selector> FileChanges = new List<Selector>
        {
            new SelectorXPath { XPath = "filename", Name = "Filename"},
            new SelectorXPath { XPath = "sha", Name = "SHA"},
            new SelectorXPath { XPath = "status", Name = "Status"},
            new SelectorXPath { XPath = "additions", Name = "File_Addition", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "deletions", Name = "File_Deletion", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "changes", Name = "Total_Changes", Type = eDataType.VarChar10}
        };

        /// <summary>
        /// Besides fields read by path, Assets_Count counts the assets nodes under the release, so
        /// a release with two uploaded assets gives 2 and one with none gives 0.
        /// </summary>
        internal static readonly List<Selector> Release = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "Id"},
            new SelectorXPath { XPath = "node_id", Name = "Node_Id"},
            new SelectorXPath { XPath = "tag_name", Name = "Tag_Name"},
            new SelectorXPath { XPath = "target_commitish", Name = "Target_Commitish"},
            new SelectorXPath { XPath = "name", Name = "Name" },
            new SelectorXPath { XPath = "body", Name = "Body"},
            new SelectorXPath { XPath = "draft", Name = "Draft", Type = eDataType.Bool},
            new SelectorXPath { XPath = "prerelease", Name = "Prerelease", Type = eDataType.Bool},
            new SelectorXPath { XPath = "created_at", Name = "Created", Type=eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "published_at", Name = "Published", Type=eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "author/id", Name = "Author_Id"},
            new SelectorXPath { XPath = "author/login", Name = "Author_Username"},
            new SelectorXPath { XPath = "url", Name = "Url", Renderer=LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "html_url", Name = "Html_Url", Renderer=LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "assets_url", Name = "Assets_Url", Renderer=LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "tarball_url", Name = "Tarball_Url", Renderer=LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "zipball_url", Name = "Zipball_Url", Renderer=LinkColumnRenderer.Global},
            new SelectorFunction("Assets_Count") { Type = eDataType.VarChar10, GetValue = (n, nsm) => n.SafeSelectNodes("assets").Count}
        };

        /// <summary>
        /// Url is the URL of the tagged commit, not of the tag; the archive links also use the link
        /// renderer.
        /// </summary>
        internal static readonly List<Selector> Tags = new List<Selector>
        {
            new SelectorXPath { XPath = "name", Name = "Name"},
            new SelectorXPath { XPath = "commit/sha", Name = "SHA"},
            new SelectorXPath { XPath = "commit/url", Name = "Url", Renderer=LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "zipball_url", Name = "Zipball_Url", Renderer=LinkColumnRenderer.Global},
            new SelectorXPath { XPath = "tarball_url", Name = "Tarball_Url", Renderer=LinkColumnRenderer.Global}
        };

        /// <summary>
        /// Only the core resource bucket is read. Reset_Time needs resources/core/reset to exist,
        /// since SelectSingleNode returns null when nothing matches and reading InnerText then
        /// throws. Its text is parsed as a number, passed to ConvertFromUnixTimeToUtc, and returned
        /// already formatted with DateTimeFormat.
        /// </summary>
        internal static readonly List<Selector> RateLimit = new List<Selector>
        {
            new SelectorXPath { XPath = "resources/core/limit", Name = "Limit", Type = eDataType.VarChar10},
            new SelectorXPath { XPath = "resources/core/remaining", Name = "Remaining_Limit", Type = eDataType.VarChar10},
            new SelectorFunction("Reset_Time") { Type = eDataType.DateTime, FormatString = DateTimeFormat, GetValue=  (n, nsm) => n.SelectSingleNode("resources/core/reset").InnerText.ParseStandardDouble().ConvertFromUnixTimeToUtc().EXT_ToStringInvariant(DateTimeFormat)}
        };

        /// <summary>
        /// Matches the SelectorFunction delegate shape; the namespace manager is accepted but not
        /// used.
        /// </summary>
        private static object GetParentShas(XmlNode n, XmlNamespaceManager nsm)
        {
            // n is node provided by default.
            var shas = n.SafeSelectNodes("parents/sha");

            // Sized from the node count, so every slot is filled exactly once by the loop below.
            var parentSHAs = new string[shas.Count];

            var x = 0;
            // Keeps the order in which the parents appear in the response, so the first parent
            // stays first in the joined text.
            foreach (XmlNode shaNode in shas)
            {
                // InnerXml is used as the value; for a plain text SHA node it holds just the hash.
                parentSHAs[x++] = shaNode.InnerXml;
            }

            // Uses a comma and a space: parents a1 and b2 give "a1, b2", a single parent gives
            // just its SHA, and no parents give an empty string.
            return string.Join(", ", parentSHAs);
        }

        /// <summary>
        /// Shared by the Pulls and Issues lists to put all label names of one record into a single
        /// column.
        /// </summary>
        private static object GetLabelNames(XmlNode n, XmlNamespaceManager nsm)
        {
            // Takes each labels/name node in document order and joins their InnerXml with a bare
            // comma, unlike the comma and space used for parent SHAs.
            return n.SafeSelectNodes("labels/name").Select(node => node.InnerXml).EXT_Join(",");
        }
    }
}
