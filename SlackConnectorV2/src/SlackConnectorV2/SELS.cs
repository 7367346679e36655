/*
 * Defines the column layouts that turn XML records for channels, user conversations, users,
 * profiles, reactions and messages into typed table columns. Each list holds Selector objects:
 * SelectorXPath reads text at a path relative to the record node, and SelectorFunction computes a
 * value through a delegate that receives the node and a namespace manager. The helper factories at
 * the end build those delegates. They convert Unix timestamps into formatted UTC strings, join
 * repeated elements into comma lists, flatten reactions into "name|users" groups, and compose row
 * ids from a channel and a ts. The static lists are built once and shared by every caller, while
 * Messages builds a fresh list per call because its id column captures the channel id passed in.
 */
using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace SlackConnectorV2
{
    /// <summary>
    /// Holds only static selector definitions and the private delegate factories they use, so it is
    /// never instantiated.
    /// </summary>
    internal class SELS
    {
        #region Users
        /// <summary>
        /// Column layout for channel records. The "id" element is exposed as channel_id, the same
        /// column name UsersConversations uses, so rows from both layouts share a key column.
        /// "created" goes through BuildConvertUnixToDateFunc, so a record without that element
        /// yields an empty string rather than a date.
        /// </summary>
        internal static readonly List<Selector> Channels = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "channel_id", Type = eDataType.STRING},
            new SelectorFunction("created"){GetValue = BuildConvertUnixToDateFunc("created"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorXPath("name"){ Type = eDataType.STRING},
            new SelectorXPath("creator"){ Type = eDataType.STRING},
            new SelectorXPath("num_members"){ Type = eDataType.INTEGER},
            new SelectorXPath("topic/value"){ Type = eDataType.STRING},
            new SelectorXPath("purpose/value"){ Type = eDataType.STRING},
            new SelectorXPath("is_channel") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_group") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_im") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_general") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_shared") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_ext_shared") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_org_shared") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_archived") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_member") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_private") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_mpim") { Type = eDataType.BOOLEAN},
            new SelectorXPath("user") { Type = eDataType.STRING}            
        };

        // https://api.slack.com/methods/users.conversations

        internal static readonly List<Selector> UsersConversations = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "channel_id", Type = eDataType.STRING},
            new SelectorXPath("name"){ Type = eDataType.STRING},
            new SelectorXPath("is_channel") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_group") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_im") { Type = eDataType.BOOLEAN},
            new SelectorFunction("created"){GetValue = BuildConvertUnixToDateFunc("created"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorXPath("is_archived") { Type = eDataType.BOOLEAN},
            new SelectorXPath("unlinked") { Type = eDataType.INTEGER},
            new SelectorXPath("is_shared") { Type = eDataType.BOOLEAN},
            new SelectorXPath("creator") { Type = eDataType.STRING},
            new SelectorXPath("is_ext_shared") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_org_shared") { Type = eDataType.BOOLEAN},
            new SelectorFunction("shared_team_ids"){GetValue = GetCsvList("shared_team_ids"), Type = eDataType.STRING},
            new SelectorXPath("is_private") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_mpim") { Type = eDataType.BOOLEAN},
            new SelectorXPath("topic/value"){ Type = eDataType.STRING},
            new SelectorXPath("purpose/value"){ Type = eDataType.STRING},
            new SelectorFunction("previous_names"){GetValue = GetCsvList("previous_names"), Type = eDataType.STRING},
            new SelectorXPath("user") { Type = eDataType.STRING}
        };

        // https://api.slack.com/methods/users.list

        internal static readonly List<Selector> AllUsers = new List<Selector>
        {
            new SelectorXPath("team_id") { Type = eDataType.STRING},
            new SelectorXPath("id"){ Name = "user", Type = eDataType.STRING},
            new SelectorXPath("real_name") { Type = eDataType.STRING},
            new SelectorXPath("profile/real_name") { Type = eDataType.STRING},
            new SelectorXPath("profile/real_name_normalized") { Type = eDataType.STRING},
            new SelectorXPath("profile/display_name") { Type = eDataType.STRING},
            new SelectorXPath("profile/display_name_normalized") { Type = eDataType.STRING},
            new SelectorXPath("profile/status_text") { Type = eDataType.STRING},
            new SelectorXPath("profile/status_emoji") { Type = eDataType.STRING},
            new SelectorXPath("profile/status_expiration") { Type = eDataType.INTEGER},
            new SelectorXPath("profile/first_name") { Type = eDataType.STRING},
            new SelectorXPath("profile/last_name") { Type = eDataType.STRING},
            new SelectorXPath("profile/email") { Type = eDataType.STRING},
            new SelectorXPath("profile/skype") { Type = eDataType.STRING},
            new SelectorXPath("profile/phone") { Type = eDataType.STRING},
            new SelectorXPath("profile/title") { Type = eDataType.STRING},
            new SelectorXPath() { Name = "profile_image_48", XPath = "profile/image_48", Type = eDataType.STRING, Renderer = LinkColumnRenderer.Global},
            new SelectorXPath("tz") { Type = eDataType.STRING},
            new SelectorXPath("is_admin") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_owner") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_primary_owner") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_restricted") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_ultra_restricted") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_bot") { Type = eDataType.BOOLEAN},
            new SelectorXPath("is_app_user") { Type = eDataType.BOOLEAN},
            new SelectorXPath("has_2fa") { Type = eDataType.BOOLEAN},
            new SelectorXPath("deleted") { Type = eDataType.BOOLEAN},
            new SelectorFunction("updated"){GetValue = (n,nsm) => UnixTime.ConvertFromUnixTimeToUtc(Parsing.ParseStandardDouble(n.SelectSingleNode("updated")?.InnerText)).EXT_ToStringInvariant(FormatStrings.DATE_TIME_FORMAT_STRING), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING}
        };
        #endregion

        #region Profile (User specific properties)
        // users.getProfile

        internal static readonly List<Selector> Profile = new List<Selector>
        {
            new SelectorXPath("title") { Type = eDataType.STRING},
            new SelectorXPath("phone") { Type = eDataType.STRING},
            new SelectorXPath("skype") { Type = eDataType.STRING},
            new SelectorXPath("real_name") { Type = eDataType.STRING},
            new SelectorXPath("real_name_normalized") { Type = eDataType.STRING},
            new SelectorXPath("display_name") { Type = eDataType.STRING},
            new SelectorXPath("display_name_normalized") { Type = eDataType.STRING},
            new SelectorXPath("status_text") { Type = eDataType.STRING},
            new SelectorXPath("status_emoji") { Type = eDataType.STRING},
            new SelectorXPath("status_expiration") { Type = eDataType.INTEGER},
            new SelectorXPath() { Name = "image_48", XPath = "image_48", Type = eDataType.STRING, Renderer = LinkColumnRenderer.Global},
            new SelectorXPath("is_custom_image") { Type = eDataType.STRING},
            new SelectorXPath("email") { Type = eDataType.STRING},
            new SelectorXPath("first_name") { Type = eDataType.STRING},
            new SelectorXPath("last_name") { Type = eDataType.STRING}
        };
        #endregion

        #region Reactions
        /// <summary>
        /// Column layout for reaction records that wrap a message. The id is built from the
        /// record's channel element and message/ts. For example, channel "C1" and message/ts
        /// "1600000000.000100" give "C1_1600000000.000100". Timestamp columns read under message/
        /// turn an absent element into an empty string. message_reactions uses the same
        /// "name|users" format as the Messages layout.
        /// </summary>
        internal static readonly List<Selector> Reactions = new List<Selector>
        {
            new SelectorFunction("id"){GetValue = CreatesIdFromChannelIdAndTs("channel", "message/ts"), Type = eDataType.STRING},
            new SelectorXPath("type") { Type = eDataType.STRING},
            new SelectorXPath("channel") { Type = eDataType.STRING},
            new SelectorXPath("message/type") { Type = eDataType.STRING},
            new SelectorXPath("message/subtype") { Type = eDataType.STRING},
            new SelectorXPath("message/text") { Type = eDataType.STRING},
            new SelectorFunction("message_ts"){GetValue = BuildConvertUnixToDateFunc("message/ts"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorXPath("message/username") { Type = eDataType.STRING},
            new SelectorXPath("message/bot_id") { Type = eDataType.STRING},
            new SelectorFunction("message_thread_ts"){GetValue = BuildConvertUnixToDateFunc("message/thread_ts"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorXPath("message/reply_count") { Type = eDataType.INTEGER},
            new SelectorXPath("message/reply_users_count") { Type = eDataType.INTEGER},
            new SelectorFunction("message_latest_reply"){GetValue = BuildConvertUnixToDateFunc("message/latest_reply"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorFunction("message_reply_users"){GetValue = GetCsvList("message/reply_users"), Type = eDataType.STRING},
            new SelectorXPath("message/subscribed") { Type = eDataType.STRING},
            new SelectorFunction("message_last_read"){GetValue = BuildConvertUnixToDateFunc("message/last_read"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            new SelectorFunction("message_reactions"){GetValue = GetReactionTypeAndUser("message/reactions"), Type = eDataType.STRING},
        };
        #endregion

        #region Messages
        /// <summary>
        /// A method rather than a field because the message records handled here carry no channel
        /// element of their own, so the caller's channel id is captured into the id delegate.
        /// </summary>
        public static List<Selector> Messages(string channelId)
        {

            // attachments_count and files_count count every matching child, while reactions_count
            // sums the per-reaction count values rather than counting reaction entries. The
            // reactions column lists reaction names and users in the "name|user,user" form built
            // by GetReactionTypeAndUser.
            return new List<Selector>()
            {
                new SelectorFunction("id"){GetValue = CreatesIdFromChannelIdAndTs(channelId, "ts"), Type = eDataType.STRING},
                new SelectorXPath("type") { Type = eDataType.STRING},
                new SelectorXPath("text") { Type = eDataType.STRING},
                new SelectorXPath("subtype") { Type = eDataType.STRING},
                new SelectorXPath("upload") { Type = eDataType.BOOLEAN},
                new SelectorXPath("display_as_bot") { Type = eDataType.BOOLEAN},
                new SelectorXPath("user") { Type = eDataType.STRING},
                new SelectorFunction("attachments_count"){GetValue = (n,nsm) => n.SafeSelectNodes("attachments").Count, Type = eDataType.INTEGER},
                new SelectorXPath { XPath="attachments/service_name", Name = "first_attachment_service_name", Type = eDataType.STRING},
                new SelectorXPath { XPath="attachments/fallback", Name = "first_attachment_fallback", Type = eDataType.STRING},
                new SelectorXPath { XPath="attachments/text", Name = "first_attachment_text", Type = eDataType.STRING},
                new SelectorXPath { XPath="attachments/title", Name = "first_attachment_title", Type = eDataType.STRING},
                new SelectorXPath { XPath="attachments/title_link", Name = "first_attachment_title_link", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING},
                new SelectorFunction("first_attachments_ts"){GetValue = BuildConvertUnixToDateFunc("attachments/ts"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
                new SelectorFunction("files_count"){GetValue = (n,nsm) => n.SafeSelectNodes("files").Count, Type = eDataType.INTEGER},
                new SelectorXPath { XPath="files/id", Name = "first_file_id", Type = eDataType.STRING},
                new SelectorXPath { XPath="files/name", Name = "first_file_name", Type = eDataType.STRING},
                new SelectorXPath { XPath="files/title", Name = "first_file_title", Type = eDataType.STRING},
                new SelectorXPath { XPath="files/filetype", Name = "first_file_filetype", Type = eDataType.STRING},
                new SelectorXPath { XPath="files/user", Name = "first_file_user", Type = eDataType.STRING},
                new SelectorXPath { XPath="files/size", Name = "first_file_size", Type = eDataType.INTEGER},
                new SelectorXPath { XPath="files/url_private_download", Name = "first_file_url_private_download", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING},
                new SelectorFunction("first_files_ts"){GetValue =BuildConvertUnixToDateFunc("files/timestamp"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
                new SelectorFunction("reactions"){GetValue = GetReactionTypeAndUser("reactions"), Type = eDataType.STRING},
                new SelectorFunction("reactions_count"){GetValue = CountReactions, Type = eDataType.INTEGER},
                new SelectorXPath("edited/user") { Type = eDataType.STRING},
                new SelectorFunction("edited_ts"){GetValue =BuildConvertUnixToDateFunc("edited/ts"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
                new SelectorXPath("comment/id") { Type = eDataType.STRING},
                new SelectorXPath("comment/user") { Type = eDataType.STRING},
                new SelectorXPath("comment/comment") { Type = eDataType.STRING},
                new SelectorFunction("comment_ts"){GetValue =BuildConvertUnixToDateFunc("comment/timestamp"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
                new SelectorFunction("ts"){GetValue =BuildConvertUnixToDateFunc("ts"), Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING},
            };
        }

        /// <summary>
        /// Adds the count child of every reaction, so counts of 3 and 1 give 4 and a message with
        /// no reactions gives 0. Each value goes through int.Parse with the current culture, which
        /// throws FormatException if a count is not an integer.
        /// </summary>
        private static object CountReactions(XmlNode n, XmlNamespaceManager nsm) => n.SafeSelectNodes("reactions/count").Select(node => node.InnerText).Select(str => int.Parse(str)).Sum();

        #endregion

        #region Helper Functions
        /// <summary>
        /// Factory for a column that collapses a repeated element into one string. The path is
        /// captured, so each call yields an independent delegate.
        /// </summary>
        private static System.Func<XmlNode, XmlNamespaceManager, object> GetCsvList(string xPath) => (n, nsm) =>
        {
            // With no matching nodes the array is empty and the join returns an empty string.
            // Elements "general" and "random" become "general,random".
            string[] res = n.SafeSelectNodes(xPath).Select(x => x.InnerText).ToArray();
            return string.Join(",", res);
        };

        /// <summary>
        /// Flattens a list of reaction elements into one string. Each reaction becomes
        /// "name|user1,user2", and reactions are separated by a single space. For example, thumbsup
        /// by U1 and U2 plus eyes by U3 gives "thumbsup|U1,U2 eyes|U3".
        /// </summary>
        private static System.Func<XmlNode, XmlNamespaceManager, object> GetReactionTypeAndUser(string xPath) => (n, nsm) =>
        {
            List<string> res = new List<string>();
            foreach (XmlNode r in n.SafeSelectNodes(xPath))
            {
                if (r == null) continue;
                StringBuilder reactionStr = new StringBuilder();

                // The indexer returns the first child element called "name". When it is missing,
                // appending null adds nothing, so the entry starts with "|".
                reactionStr.Append(r["name"]?.InnerText).Append("|");

                // m counts the users written so far, so a comma goes between users but never
                // before the first one.
                int m = 0;
                foreach (XmlNode user in r.SafeSelectNodes("users"))
                {
                    if (m > 0)
                    {
                        reactionStr.Append(",");
                    }
                    reactionStr.Append(user.InnerText);
                    m++;
                }

                // A reaction with no users elements is still added, as its name followed by "|".
                res.Add(reactionStr.ToString());
            }

            // No reactions at all gives an empty string.
            return string.Join(" ", res);
        };

        /// <summary>
        /// Factory for date columns. elementName is an XPath relative to the record, such as
        /// "message/ts" or "files/timestamp".
        /// </summary>
        private static System.Func<XmlNode, XmlNamespaceManager, object> BuildConvertUnixToDateFunc(string elementName) => (n, nsm) =>
        {

            XmlNode node = n.SelectSingleNode(elementName);
            string tsStr = node?.InnerText ?? "";
            // An absent element yields an empty string, not a default date. Otherwise the text is
            // parsed as a double, so fractional ts values such as "1600000000.000100" are
            // accepted. The result is converted with UnixTime.ConvertFromUnixTimeToUtc and
            // formatted with the shared DATE_TIME_FORMAT_STRING through EXT_ToStringInvariant.
            return node != null ? (UnixTime.ConvertFromUnixTimeToUtc(Parsing.ParseStandardDouble(tsStr)).EXT_ToStringInvariant(FormatStrings.DATE_TIME_FORMAT_STRING)) : "";
        };

        /// <summary>
        /// Builds "channel_ts" ids. The channel argument is first tried as an XPath into the
        /// record. Reactions passes the path "channel", while Messages passes a literal channel id
        /// that is expected to match no element.
        /// </summary>
        private static System.Func<XmlNode, XmlNamespaceManager, object> CreatesIdFromChannelIdAndTs(string channel, string ts) => (n, nsm) =>
        {
            // If the channel path finds no node, the argument text itself is used and the ts is
            // read from the fixed element "ts", ignoring the ts parameter. Messages with channelId
            // "C1" and ts "1700.5" give "C1_1700.5". Otherwise the element's text and the ts path
            // are used. A missing ts element leaves the id ending in "_", for example "C1_".
            var result = (n.SelectSingleNode(channel) == null) ? (channel + '_' + n.SelectSingleNode("ts")?.InnerText) : n.SelectSingleNode(channel)?.InnerText + '_' + n.SelectSingleNode(ts)?.InnerText;
            return result;
        };
        #endregion
    }
}
