/*
 * Defines the column sets that turn XML record nodes into table rows for the Slack connector. Each
 * column pairs a name and data type with either an XPath relative to one record node or a delegate
 * that computes the value from that node. The lists for channels, private groups, users and
 * direct-message channels are built once as static fields. BuildMessageSels builds a new message
 * list on each call because two of its delegates capture the channel id. The private helpers below
 * return or serve as those delegates; each takes the record node and a namespace manager it never
 * reads, and returns a string or number for one cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace SlackConnector {

    /// <summary>
    /// Holds only static members; its only state is the readonly selector lists, created once when
    /// the type is initialized.
    /// </summary>
    internal class SELS {

        /// <summary>
        /// Columns for channel records. Created uses the "created" branch of
        /// BuildConvertUnixToDateFunc, so a record without a created element gets an empty string
        /// instead of a date. User_Ids flattens every members child into one comma-separated cell.
        /// </summary>
        internal static readonly List<Selector> Channels = new List<Selector>() {
            new SelectorFunction("Created") {GetValue = BuildConvertUnixToDateFunc("created"), Type = eDataType.date_time, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorXPath() {Name = "Channel_Id", XPath = "id", Type = eDataType.text},
            new SelectorXPath() {Name = "Channel_Name", XPath = "name", Type =eDataType.text},
            new SelectorFunction("User_Ids") {Type = eDataType.text, GetValue = GetCsvListOfMembers},
            new SelectorXPath() {Name = "Creator_Id", XPath = "creator", Type = eDataType.text},
            new SelectorXPath() {Name = "Current_Member_Count", XPath = "num_members", Type =eDataType.integer},
            new SelectorXPath() {Name = "Purpose", XPath = "purpose/value", Type = eDataType.text},
            new SelectorXPath() {Name = "Is_Archived", XPath = "is_archived", Type = eDataType.boolean}
        }; 

        /// <summary>
        /// Same shape as Channels, with three differences: the id column is named Group_Id, there
        /// is no member count, and Is_Group is added.
        /// </summary>
        internal static readonly List<Selector> PrivateGroups = new List<Selector>() {
            new SelectorFunction("Created") {GetValue = BuildConvertUnixToDateFunc("created"), Type = eDataType.date_time, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorXPath() {Name = "Group_Id", XPath = "id", Type = eDataType.text},
            new SelectorXPath() {Name = "Channel_Name", XPath = "name", Type =eDataType.text},
            new SelectorFunction("User_Ids") {Type = eDataType.text, GetValue = GetCsvListOfMembers},
            new SelectorXPath() {Name = "Creator_Id", XPath = "creator", Type = eDataType.text},
            new SelectorXPath() {Name = "Purpose", XPath = "purpose/value", Type = eDataType.text},
            new SelectorXPath() {Name = "Is_Group", XPath = "is_group", Type = eDataType.boolean},
            new SelectorXPath() {Name = "Is_Archived", XPath = "is_archived", Type = eDataType.boolean}
        };

        /// <summary>
        /// User records; every column is a direct XPath lookup, and Profile_Picture carries the
        /// image renderer instead of being plain text.
        /// </summary>
        internal static readonly List<Selector> AllUsers = new List<Selector>() {
            new SelectorXPath() {Name = "Team_Id", XPath = "team_id", Type = eDataType.text},
            new SelectorXPath() {Name = "User_Id", XPath = "id", Type = eDataType.text},
            new SelectorXPath() {Name = "Full_Name", XPath = "real_name ", Type = eDataType.text},
            new SelectorXPath() {Name = "Profile_Full_Name", XPath = "profile/real_name ", Type = eDataType.text},
            new SelectorXPath() {Name = "Profile_Picture", XPath = "profile/image_48", Renderer = ImageColumnRenderer.Global, Type = eDataType.text},
            new SelectorXPath() {Name = "Email", XPath = "profile/email", Type = eDataType.text},
            new SelectorXPath() {Name = "Title", XPath = "profile/title", Type = eDataType.text},
            new SelectorXPath() {Name = "Time_Zone", XPath = "tz", Type = eDataType.text},
            new SelectorXPath() {Name = "Is_Admin", XPath = "is_admin", Type = eDataType.boolean},
            new SelectorXPath() {Name = "Deleted", XPath = "deleted", Type = eDataType.boolean}
        };

        /// <summary>
        /// Direct-message channel records; Created uses the same "created" conversion as the
        /// channel lists.
        /// </summary>
        internal static readonly List<Selector> DmChannels = new List<Selector>() {
            new SelectorXPath() {Name = "Channel_Id", XPath = "id", Type = eDataType.text},
            new SelectorXPath() {Name = "Is_DM_Channel", XPath = "is_im", Type = eDataType.boolean},
            new SelectorXPath() {Name = "User", XPath = "user", Type = eDataType.text},
            new SelectorFunction("Created") {GetValue = BuildConvertUnixToDateFunc("created"), Type = eDataType.date_time, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorXPath() {Name = "Is_User_Deleted", XPath = "is_user_deleted", Type = eDataType.boolean}
        }; 
        
        /// <summary>
        /// Parses the text of each reactions/count node as an int and adds them up; for example,
        /// counts 2 and 3 give 5. With no matching nodes the LINQ sum is 0, and a count whose text
        /// is not an integer makes int.Parse throw.
        /// </summary>
        private static object CountReactions(XmlNode n, XmlNamespaceManager nsm) {
            return n.SafeSelectNodes("reactions/count").Select((node) => node.InnerText).Select(str => int.Parse(str)).Sum();
        }

        /// <summary>
        /// Joins the text of every members child with commas and no spaces; for example, members U1
        /// and U2 give "U1,U2". An empty array makes string.Join return an empty string.
        /// </summary>
        private static object GetCsvListOfMembers(XmlNode n, XmlNamespaceManager nsm) {
            var vals = n.SafeSelectNodes("members").Select(x => x.InnerText).ToArray();
            return string.Join(",", vals);
        }

        /// <summary>
        /// Produces one token per reaction in the form name|user,user, with tokens separated by
        /// spaces. For example, reaction a by U1 and U2 plus reaction b by U3 gives "a|U1,U2 b|U3".
        /// With no reactions the result is an empty string.
        /// </summary>
        private static object GetReactionTypeAndUser(XmlNode n, XmlNamespaceManager nsm) {

            var attachment = n["file"];

            var comment = n["comment"];
            var tempList = new List<string>();
            IList<XmlNode> nodes;
            // A comment child takes precedence over a file child; the message's own reactions are
            // read only when neither child exists.
            if (comment != null)
            {
                nodes = comment.SafeSelectNodes("reactions");
            }
            else if (attachment != null)
            {
                nodes = attachment.SafeSelectNodes("reactions");
            }
            else
            {
                nodes = n.SafeSelectNodes("reactions");
            }
            foreach (var node in nodes) {
                if (node != null) {
                    var attNode = node;
                    var s = new System.Text.StringBuilder();
                    // Each reactions element needs a name child, because the XmlNode indexer
                    // returns null when it is absent and InnerText would then throw.
                    s.Append(attNode["name"].InnerText).Append("|");
                    var users = attNode.SafeSelectNodes("users");
                    // count only decides whether a comma goes before a user, so only users after
                    // the first get one.
                    var count = 0;
                    foreach (var user in users) {
                        if (count > 0) s.Append(",");
                        s.Append(user.InnerText);
                        count++;
                    }
                    tempList.Add(s.ToString());
                }
            }

            return string.Join(" ", tempList);

        }

        /// <summary>
        /// Returns a delegate that reads a Unix time value from the record and formats it through
        /// UnixTime as a UTC date string. elementName picks the source: "edited" reads edited/ts
        /// and "created" reads created. Any other value, including the default empty string, takes
        /// the message timestamp path.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> BuildConvertUnixToDateFunc(string elementName="") {
            return (n, nsm) => {
                var innerText = "";

                // These three lookups run on every call, but only the default branch uses them.
                var comment = n.SelectSingleNode("comment");
                var file = n.SelectSingleNode("file");
                var basicTs = n.SelectSingleNode("ts");
                
                switch (elementName) {
                    case "edited":
                        // A missing edited or created element returns an empty string before any
                        // parsing, so an unedited message leaves Edited_Timestamp blank.
                        var editedNode = n[elementName];
                        if (editedNode != null) {
                            innerText = editedNode.SelectSingleNode("ts").InnerText;
                        } else {
                            return "";
                        }
                        break;
                    case "created":
                        var createdNode = n[elementName];
                        if (createdNode != null) {
                            innerText = createdNode.InnerText;
                        } else {
                            return "";
                        }
                        break;
                    default:
                        
                        // For a file record, comment/timestamp is preferred, and the
                        // null-conditional falls back to ts when there is no comment node. A
                        // comment that exists must have a timestamp child. Without a file, ts must
                        // exist or the access throws.
                        if (file != null) {
                            var timestamp = comment?["timestamp"].InnerText;
                            if (timestamp == null) {
                                timestamp = basicTs.InnerText;
                            }

                            innerText = timestamp;
                        } else {
                            innerText = basicTs.InnerText;
                        }
                        break;
                }
                    
                
                // The text is parsed as a double, so a fractional value such as
                // "1500000000.000200" is accepted as is and passed whole to the conversion.
                var d = UnixTime.ConvertFromUnixTimeToUtc(Parsing.ParseStandardDouble(innerText));
                return d.EXT_ToStringInvariant(FormatStrings.DATE_TIME_FORMAT_STRING);
            };
        }

        /// <summary>
        /// For the file_comment subtype, the text is read from comment/comment and a missing node
        /// yields null. Every other record reads its text child, which must exist.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> Messages() {
            return (n, nsm) => {
                var subType = n.SelectSingleNode("subtype");
                if (subType != null && subType.InnerText == "file_comment") {
                 return n["comment"]?.SelectSingleNode("comment")?.InnerText;
                } else {
                    return n.SelectSingleNode("text").InnerText;
                }
            };
        }

        /// <summary>
        /// The row id is the channel id and ts joined by an underscore; for example, channel C1
        /// with ts 1500000000.000200 gives "C1_1500000000.000200". ts must exist or the call
        /// throws.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> CreatesIdFromTsAndChannelId(string channelId) {
            return (n, nsm) => {
                return channelId+"_"+n.SelectSingleNode("ts").InnerText;
            };
        }

        /// <summary>
        /// Uses the same channel_ts format as the row id but reads thread_ts, so messages with
        /// equal thread_ts share one Thread_Id. A missing or empty thread_ts gives an empty string.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> CreatesIdFromThreadTsAndChannelId(string channelId) {
            return (n, nsm) => {
                var threadTs = n.SelectSingleNode("thread_ts")?.InnerText;
                if (string.IsNullOrEmpty(threadTs)) return "";
                return channelId + "_" + threadTs;
            };
        }

        /// <summary>
        /// The user id depends on the subtype: file_comment takes comment/user, bot_message takes
        /// bot_id, and any other or missing subtype reads user. A missing node in any of these
        /// cases gives an empty string instead of null.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> GetUserId() {
            return (n, nsm) => {
                var node = n.SelectSingleNode("subtype");
                if (node != null) {
                    switch (node.InnerText) {
                        case "file_comment":
                            var fileCommentUsernode = n.SelectSingleNode("comment/user");
                            return (fileCommentUsernode?.InnerText) ?? "";
                        case "bot_message":
                            var userNode3 = n.SelectSingleNode("bot_id");
                            return (userNode3?.InnerText) ?? "";
                    }
                }
                return (n.SelectSingleNode("user")?.InnerText) ?? "";
            };
        }

        /// <summary>
        /// Builds a new list on each call because the Id and Thread_Id delegates capture channelId;
        /// the list is tied to that one channel.
        /// </summary>
        public static List<Selector> BuildMessageSels(string channelId) {
            // Timestamp uses the default branch of BuildConvertUnixToDateFunc, while
            // Edited_Timestamp uses the "edited" branch. Attachment_Count and File_Count return
            // the number of matching child elements, which is 0 when none exist.
            var ret = new List<Selector>() {
                new SelectorFunction("Timestamp") { GetValue = BuildConvertUnixToDateFunc(),Type = eDataType.date_time, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
                new SelectorFunction("Id") {GetValue = CreatesIdFromTsAndChannelId(channelId), Type = eDataType.text},
                new SelectorFunction("User_Id") { GetValue = GetUserId(), Type = eDataType.text},
                new SelectorXPath() { Name = "Type", XPath = "type", Type = eDataType.text},
                new SelectorXPath() { Name = "Subtype", XPath = "subtype", Type = eDataType.text},
                new SelectorFunction("Message") { GetValue = Messages(), Type = eDataType.text},
                new SelectorFunction("Reactions_By_Users") {GetValue = GetReactionTypeAndUser, Type = eDataType.text},
                new SelectorFunction("Reaction_Count") {GetValue = CountReactions, Type = eDataType.integer},
                new SelectorFunction("Attachment_Count") {GetValue = (n,nsm) => n.SafeSelectNodes("attachments").Count, Type = eDataType.integer},
                new SelectorXPath() { Name = "First_Attachment_Fallback", XPath = "attachments/fallback", Type = eDataType.text},
                new SelectorXPath() { Name = "First_Attachment_Text", XPath = "attachments/text", Type = eDataType.text},
                new SelectorXPath() { Name = "First_Attachment_Title", XPath = "attachments/title", Type = eDataType.text},
                new SelectorXPath() { Name = "First_Attachment_Title_Link", XPath = "attachments/title_link", Type = eDataType.text},
                new SelectorXPath() { Name = "Bot_Username", XPath = "username", Type = eDataType.text},
                new SelectorFunction("File_Count") { GetValue = (n, nsm)=> n.SafeSelectNodes("file").Count, Type = eDataType.integer},
                new SelectorFunction("Thread_Id") {GetValue=CreatesIdFromThreadTsAndChannelId(channelId), Type = eDataType.text},
                new SelectorXPath() { Name = "Reply_Count", XPath = "reply_count", Type = eDataType.integer},
                new SelectorXPath() { Name = "Unread_Count", XPath = "unread_count", Type = eDataType.integer},
                new SelectorXPath() { Name= "Subscribed", XPath = "subscribed", Type = eDataType.boolean},
                new SelectorXPath() { Name = "Parent_User_Id", XPath = "parent_user_id", Type = eDataType.text},
                new SelectorFunction("Edited_Timestamp"){ GetValue = BuildConvertUnixToDateFunc("edited"), Type = eDataType.date_time, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
                new SelectorXPath() { Name = "Edited_User_Id", XPath = "edited/user", Type = eDataType.text},

                new SelectorXPath() { Name = "File_Id", XPath = "file/id", Type = eDataType.text},
                new SelectorXPath() { Name = "File_Name", XPath = "file/name", Type = eDataType.text},
                new SelectorXPath() { Name = "File_Title", XPath = "file/title", Type = eDataType.text},
                new SelectorXPath() { Name = "File_Filetype", XPath = "file/filetype", Type = eDataType.text},
                new SelectorXPath() { Name = "File_Comments_Count", XPath = "file/comments_count", Type = eDataType.integer},
                new SelectorXPath() { Name = "File_User", XPath = "file/user", Type = eDataType.text},
                new SelectorXPath() { Name = "File_Size", XPath = "file/size", Type = eDataType.integer},
                new SelectorXPath() { Name = "File_Url_Private_Download", XPath = "file/url_private_download", Renderer = LinkColumnRenderer.Global, Type = eDataType.text},
                new SelectorXPath() { Name = "Starred", XPath = "is_starred", Type = eDataType.boolean}
            };
            // The list holds the message columns plus the file_ columns; file_ XPaths only find
            // values in records that have a file child.
            return ret;


        }

    }

}
