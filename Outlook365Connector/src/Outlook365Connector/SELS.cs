/*
 * Defines fixed column lists that turn each XML item node for events, messages, mail folders,
 * attachments, user profiles, users, contacts and calendars into typed table columns. Most columns
 * are SelectorXPath entries that read a child path relative to the item node and give it a column
 * Name, an eDataType, a date FormatString and sometimes a renderer. Fields that hold repeated or
 * nested elements use SelectorFunction with a lambda that calls one of the private flatten helpers
 * or buildEmailSelector, collapsing several nodes into one comma-joined string. All lists are
 * static fields built once, in the order they appear in the class.
 */
namespace Outlook365Connector
{
    using APIConnectorInterfaces;
    using static APIConnectorInterfaces.CONSTS;
    using APIConnectorInterfaces.Tables_and_Data;
    using APIConnectorInterfaces.Tables_and_Data.Rendering;
    using APIConnectorInterfaces.Tables_and_Data.Sels;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// Holds only static lists and private helpers, with no per-call state, so every caller shares
    /// the same List instances and any change made through these references is seen by all of them.
    /// </summary>
    internal class SELS
    {
        /// <summary>
        /// Each constant serves as an XPath and, in several lists, as the column Name too, so
        /// renaming one changes both the element that is read and the column's name wherever it is
        /// used for both.
        /// </summary>
        private const string webLinkXPath = "webLink";
        private const string nameXPath = "name";
        private const string idXPath = "id";
        private const string surnameXPath = "surname";
        /// <summary>
        /// The constant indentifierXPath holds "userPrincipalName"; UserProfile and User use it as
        /// both path and column name.
        /// </summary>
        private const string indentifierXPath = "userPrincipalName";
        private const string contentTypeXPath = "contentType";
        private const string lastModifiedDateTimeXPath = "lastModifiedDateTime";
        private const string categoriesXPath = "categories";
        private const string parentFolderIdXPath = "parentFolderId";
        private const string changeKeyXPath = "changeKey";

        /// <summary>
        /// This field is static readonly rather than const, so it is assigned in textual order with
        /// the other static fields. It and DateTimeFormatEvent must stay above the lists that read
        /// them, or those lists would capture null as their FormatString.
        /// </summary>
        private static readonly string DateTimeFormat = FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET;
        /// <summary>
        /// Unlike DateTimeFormat it has no offset part, and only the event start and end times use
        /// it, beside their own timeZone columns. The FFFFFFF fraction allows up to seven digits
        /// and drops trailing zeros, so half a second is written as .5 rather than .5000000.
        /// </summary>
        private static readonly string DateTimeFormatEvent = "yyyy-MM-ddTHH:mm:ss.FFFFFFF";
        #region Calls
        #region Selectors for event
        /// <summary>
        /// Event columns. attendees collects every attendees/emailAddress/address through
        /// buildEmailSelector. recurrence keeps the InnerXml of the first recurrence child, so its
        /// nested markup stays in one string instead of being reduced to text. The id is exposed as
        /// eventId.
        /// </summary>
        internal static readonly List<Selector> Event = new List<Selector>
        {
            new SelectorXPath("subject"){ Name = "subject", Type = eDataType.String, },
            new SelectorXPath("start/dateTime"){ Name = "start_dateTime", Type = eDataType.DateTime,FormatString=DateTimeFormatEvent},
            new SelectorXPath("start/timeZone"){ Name = "start_timeZone", Type = eDataType.String, },
            new SelectorXPath("end/dateTime"){ Name = "end_dateTime", Type = eDataType.DateTime,FormatString=DateTimeFormatEvent},
            new SelectorXPath("end/timeZone"){ Name = "end_timeZone", Type = eDataType.String, },
            new SelectorXPath("id") { Name = "eventId", Type = eDataType.String, },
            new SelectorFunction
            {
                Name = "attendees",
                GetValue = buildEmailSelector("attendees"),
                Type = eDataType.String,
            },
            new SelectorXPath("location/displayName") { Name = "location_displayName", Type = eDataType.String, },
            new SelectorXPath("importance") { Name = "importance", Type = eDataType.String, },
            new SelectorXPath("bodyPreview") { Name = "body_preview", Type = eDataType.String, },
            new SelectorFunction
            {
                Name = "recurrence",
                GetValue = (n, _) => n["recurrence"].InnerXml,
                Type = eDataType.String,
            },
            new SelectorXPath(categoriesXPath) { Name = categoriesXPath, Type = eDataType.String, },
            new SelectorXPath("hasAttachments") { Name = "hasAttachments", Type = eDataType.Bool },
            new SelectorXPath(webLinkXPath) { Name = webLinkXPath, Type = eDataType.String,Renderer =LinkColumnRenderer.Global },
        }; 
        #endregion
        #region Selectors for Message

        /// <summary>
        /// Message columns. All six address fields (from, toRecipients, ccRecipients,
        /// bccRecipients, replyTo, sender) go through buildEmailSelector. It selects every matching
        /// address element, so it serves a single-valued field like from as well as a list like
        /// toRecipients. body/content and body/contentType become two separate columns.
        /// toRecipients, bodyPreview and body_content carry TruncateLongTextRenderer instances.
        /// </summary>
        internal static readonly List<Selector> Message = new List<Selector>
        {
            new SelectorXPath("subject") { Name = "subject", Type = eDataType.String, },
            new SelectorXPath("id") { Name = "message_id", Type = eDataType.String, },
            new SelectorFunction
            {
                Name = "from",
                GetValue = buildEmailSelector("from"),
                Type = eDataType.String,
            },
            new SelectorFunction
            {
                Name = "toRecipients",
                GetValue = buildEmailSelector("toRecipients"),
                Type = eDataType.String,
                Renderer = TruncateLongTextRenderer.Global_Max100
            },
            new SelectorFunction
            {
                Name = "ccRecipients",
                GetValue = buildEmailSelector("ccRecipients"),
                Type = eDataType.String,
            },
            new SelectorFunction
            {
                Name = "bccRecipients",
                GetValue = buildEmailSelector("bccRecipients"),
                Type = eDataType.String,
            },
            new SelectorXPath("createdDateTime") { Name = "createdDateTime", Type = eDataType.DateTime,FormatString=DateTimeFormat},
            new SelectorXPath("receivedDateTime") { Name = "receivedDateTime", Type = eDataType.DateTime,FormatString=DateTimeFormat},
            new SelectorXPath("sentDateTime") { Name = "sentDateTime", Type = eDataType.DateTime,FormatString=DateTimeFormat},
            new SelectorXPath(parentFolderIdXPath) { Name = parentFolderIdXPath, Type = eDataType.String, },
            new SelectorXPath("bodyPreview") { Name = "bodyPreview", Type = eDataType.String, Renderer=TruncateLongTextRenderer.Global_Max200},
            new SelectorXPath(categoriesXPath) { Name = categoriesXPath, Type = eDataType.String, },
            new SelectorXPath("hasAttachments") { Name = "hasAttachments", Type = eDataType.Bool },
            new SelectorXPath("importance") { Name = "importance", Type = eDataType.String, },
            new SelectorXPath("body/content") { Name = "body_content", Type = eDataType.String ,Renderer= TruncateLongTextRenderer.Global_Max200},
            new SelectorXPath("body/contentType") { Name = "body_contentType", Type = eDataType.String, },
            new SelectorXPath(changeKeyXPath) { Name = changeKeyXPath, Type = eDataType.String, },
            new SelectorXPath("conversationId") { Name = "conversationId", Type = eDataType.String, },
            new SelectorXPath("inferenceClassification") { Name = "inferenceClassification", Type = eDataType.String, },
            new SelectorXPath("internetMessageId") { Name = "internetMessageId", Type = eDataType.String, },
            new SelectorXPath("isDeliveryReceiptRequested") { Name = "isDeliveryReceiptRequested", Type = eDataType.Bool },
            new SelectorXPath("isDraft") { Name = "isDraft", Type = eDataType.Bool },
            new SelectorXPath("isRead") { Name = "isRead", Type = eDataType.Bool },
            new SelectorXPath("isReadReceiptRequested") { Name = "isReadReceiptRequested", Type = eDataType.Bool },
            new SelectorXPath(lastModifiedDateTimeXPath) { Name = "lastModifiedDateTime", Type = eDataType.DateTime,FormatString=DateTimeFormat},
            new SelectorFunction
            {
                Name = "replyTo",
                GetValue = buildEmailSelector("replyTo"),
                Type = eDataType.String,
            },
            new SelectorFunction
            {
                Name = "sender",
                GetValue = buildEmailSelector("sender"),
                Type = eDataType.String,
            },
            new SelectorXPath(webLinkXPath) { Name = webLinkXPath, Type = eDataType.String,Renderer=LinkColumnRenderer.Global},
        };
        #endregion

        #region Selectors for Mail Folder

        /// <summary>
        /// Mail folder columns. The id is renamed folderId, and the three count fields are declared
        /// eDataType.String like the rest of this list.
        /// </summary>
        internal static readonly List<Selector> MailFolder = new List<Selector>
        {
            new SelectorXPath("displayName") { Name = "displayName", Type = eDataType.String, },
            new SelectorXPath("id") { Name = "folderId", Type = eDataType.String, },
            new SelectorXPath("childFolderCount") { Name = "childFolderCount", Type = eDataType.String, },
            new SelectorXPath(parentFolderIdXPath) { Name = parentFolderIdXPath, Type = eDataType.String, },
            new SelectorXPath("totalItemCount") { Name = "totalItemCount", Type = eDataType.String, },
            new SelectorXPath("unreadItemCount") { Name = "unreadItemCount", Type = eDataType.String, },
        };
        #endregion

        #region Selectors for Attachment

        /// <summary>
        /// These columns set no Name, so each one takes whatever name SelectorXPath gives by
        /// default for its path. Only lastModifiedDateTime gets a Type and FormatString; size and
        /// isInline carry no explicit Type.
        /// </summary>
        internal static readonly List<Selector> Attachment = new List<Selector>
        {
            new SelectorXPath(idXPath),
            new SelectorXPath(nameXPath),
            new SelectorXPath("size"),
            new SelectorXPath(contentTypeXPath),
            new SelectorXPath(lastModifiedDateTimeXPath){ Type = eDataType.DateTime,FormatString=DateTimeFormat},
            new SelectorXPath("isInline"),
        };
        #endregion


        #endregion
        #region UserProfile
        /// <summary>
        /// Single-user profile. The id is exposed as userId here, while User names the same element
        /// id, so a lookup by column name must use the name of the list that was read.
        /// businessPhones is read as plain XPath text here, whereas Contact flattens it per node.
        /// </summary>
        internal static readonly List<Selector> UserProfile = new List<Selector>
        {
            new SelectorXPath("displayName") { Name = "displayName", Type = eDataType.String, },
            new SelectorXPath("mail") { Name = "mail", Type = eDataType.String, },
            new SelectorXPath(idXPath) { Name = "userId", Type = eDataType.String, },
            new SelectorXPath("givenName") { Name = "givenName", Type = eDataType.String, },
            new SelectorXPath(surnameXPath) { Name = surnameXPath, Type = eDataType.String, },
            new SelectorXPath(indentifierXPath) { Name = indentifierXPath, Type = eDataType.String, },
            new SelectorXPath("jobTitle") { Name = "jobTitle", Type = eDataType.String, },

            new SelectorXPath("businessPhones") { Name = "businessPhones", Type = eDataType.String, },
            new SelectorXPath("mobilePhone") { Name = "mobilePhone", Type = eDataType.String, },
            new SelectorXPath("officeLocation") { Name = "officeLocation", Type = eDataType.String, },
            new SelectorXPath("preferredLanguage") { Name = "preferredLanguage", Type = eDataType.String, },
        };
        #endregion
        #region User

        /// <summary>
        /// Holds the first six fields of UserProfile in the same order. The one difference is that
        /// the id column is named "id" through idXPath rather than userId.
        /// </summary>
        internal static readonly List<Selector> User = new List<Selector>
        {
            new SelectorXPath("displayName") { Name = "displayName", Type = eDataType.String, },
            new SelectorXPath("mail") { Name = "mail", Type = eDataType.String, },
            new SelectorXPath("id") { Name = idXPath, Type = eDataType.String, },
            new SelectorXPath("givenName") { Name = "givenName", Type = eDataType.String, },
            new SelectorXPath(surnameXPath) { Name = surnameXPath, Type = eDataType.String, },
            new SelectorXPath(indentifierXPath) { Name = indentifierXPath, Type = eDataType.String, },

        };
        #endregion
        #region Contact
        /// <summary>
        /// Contact columns. Address fields use the child-flattening overload of FlattenXmlNodeList.
        /// emailAddresses uses the keyed overload, which takes only each entry's address child.
        /// Phone lists and children use FlattenXmlNodeListWithDuplicatedFields, one entry per
        /// matched node. As in UserProfile, the id is named userId. These lambdas ignore their
        /// XmlNamespaceManager argument.
        /// </summary>
        internal static readonly List<Selector> Contact = new List<Selector>
        {
            new SelectorXPath("displayName") { Name = "displayName", Type = eDataType.String, },
            new SelectorXPath("id") { Name = "userId", Type = eDataType.String, },

            new SelectorXPath(surnameXPath) { Name = surnameXPath, Type = eDataType.String, },
            new SelectorXPath("givenName") { Name = "givenName", Type = eDataType.String, },
            new SelectorXPath("middleName") { Name = "middleName", Type = eDataType.String, },
            new SelectorXPath ("nickName") {Name= "nickName", Type = eDataType.String},
            new SelectorXPath ("title"){Name ="title",Type=eDataType.String},

            new SelectorFunction
            {
                Name="homeAddress",
                GetValue=(n,_)=> FlattenXmlNodeList(n.SafeSelectNodes("homeAddress")),
                Type = eDataType.String
            },
            new SelectorFunction
            {
                Name="otherAddress",
                GetValue=(n,_)=>FlattenXmlNodeList(n.SafeSelectNodes("otherAddress")),
                Type = eDataType.String
            },
            new SelectorFunction
            {
                Name="emailAddresses",
                GetValue =(n,_)=>FlattenXmlNodeList(n.SafeSelectNodes("emailAddresses"),"address"),
                Type = eDataType.String
            },
            new SelectorFunction
            {
                Name = "homePhones",
                GetValue = (n,_) => FlattenXmlNodeListWithDuplicatedFields(n.SafeSelectNodes("homePhones")),
                Type = eDataType.String,
            },
            new SelectorFunction
            {
                Name = "mobilePhone",
                GetValue = (n,_) => FlattenXmlNodeListWithDuplicatedFields(n.SafeSelectNodes("mobilePhone")),
                Type = eDataType.String,
            },
            new SelectorFunction
            {
                Name = "businessPhones",
                GetValue = (n,_) => FlattenXmlNodeListWithDuplicatedFields(n.SafeSelectNodes("businessPhones")),
                Type = eDataType.String,
            },
            
            new SelectorXPath ("assistantName"){Name="assistantName",Type = eDataType.String},
            new SelectorXPath ("initials"){Name ="initials",Type = eDataType.String},
            new SelectorXPath ("jobTitle"){Name ="jobTitle",Type = eDataType.String},
            new SelectorXPath ("companyName"){Name="companyName",Type = eDataType.String},
            new SelectorXPath ("manager"){Name ="manager",Type = eDataType.String},
            new SelectorXPath ("officeLocation"){Name ="officeLocation",Type = eDataType.String},
            new SelectorXPath ("createdDateTime"){Name ="createdDateTime",Type = eDataType.DateTime, FormatString= DateTimeFormat},
            new SelectorXPath ("birthday"){Name ="birthday",Type = eDataType.DateTime, FormatString= DateTimeFormat},
            new SelectorFunction
            {
                Name="businessAddress",
                GetValue =(n,_)=> FlattenXmlNodeList(n.SafeSelectNodes("businessAddress")),
                Type = eDataType.String
            },
            new SelectorXPath ("businessHomePage"){Name ="businessHomePage",Type = eDataType.String},
            new SelectorXPath (categoriesXPath){Name =categoriesXPath,Type = eDataType.String},
            new SelectorXPath (changeKeyXPath){Name =changeKeyXPath,Type = eDataType.String},
            new SelectorFunction
            {
                Name = "children",
                GetValue = (n,_) => FlattenXmlNodeListWithDuplicatedFields(n.SafeSelectNodes("children")),
                Type = eDataType.String,
            },
            new SelectorXPath ("department"){Name ="department",Type = eDataType.String},
            new SelectorXPath ("fileAs"){Name ="fileAs",Type = eDataType.String},
            new SelectorXPath ("generation"){Name ="generation",Type = eDataType.String},
            new SelectorXPath ("imAddresses"){Name ="imAddresses",Type = eDataType.String},
            new SelectorXPath (lastModifiedDateTimeXPath){Name =lastModifiedDateTimeXPath,Type =eDataType.DateTime, FormatString= DateTimeFormat},
            new SelectorXPath (parentFolderIdXPath){Name=parentFolderIdXPath,Type =eDataType.String},
            new SelectorXPath ("personalNotes"){Name ="personalNotes",Type = eDataType.String},
            new SelectorXPath ("profession"){Name ="profession",Type = eDataType.String},
            new SelectorXPath ("spouseName"){Name ="spouseName",Type = eDataType.String},
            new SelectorXPath ("yomiCompanyName"){Name ="yomiCompanyName",Type = eDataType.String},
            new SelectorXPath ("yomiGivenName"){Name ="yomiGivenName",Type = eDataType.String},
            new SelectorXPath ("yomiSurname"){Name ="yomiSurname",Type = eDataType.String},
        };
        #endregion
        #region Calendar
        /// <summary>
        /// Calendar columns, named by default as in Attachment. The three permission flags are
        /// typed Bool, and the owner is split into two columns read from owner/name and
        /// owner/address.
        /// </summary>
        internal static readonly List<Selector> Calendars = new List<Selector>
        {
            new SelectorXPath(idXPath),
            new SelectorXPath(nameXPath),
            new SelectorXPath("color"),
            new SelectorXPath(changeKeyXPath),
            new SelectorXPath("canShare"){ Type = eDataType.Bool },
            new SelectorXPath("canViewPrivateItems"){ Type = eDataType.Bool },
            new SelectorXPath("canEdit"){ Type = eDataType.Bool },
            new SelectorXPath("owner/name"),/*POCO is IEmailAddress*/
            new SelectorXPath("owner/address"),
        };

        #endregion


        /// <summary>
        /// Joins the InnerText of each node's key child, in node order. For three emailAddresses
        /// nodes whose address children read "a" and "b", plus one with no address child, the
        /// result is "a,b".
        /// </summary>
        private static string FlattenXmlNodeList(IList<XmlNode> nodes, string key)
        {
            // A null or empty list returns an empty string rather than null.
            if (nodes == null || nodes.Count == 0) return "";
            //byKey
            var q
                = from _ in nodes
                  where _[key] != null
                  select _[key].InnerText;
            // The query runs lazily, when string.Join enumerates it. _[key] returns only the first
            // child element with that name, so a node with several key children contributes only
            // its first.
            return string.Join(",", q);
        }
        /// <summary>
        /// Flattens each node by its direct children, and each child with non-blank text becomes
        /// one entry. A child's InnerText joins all of its descendant text without separators, so
        /// deeper nesting is not split further.
        /// </summary>
        private static string FlattenXmlNodeList(IList<XmlNode> nodes)
        {
            // Same empty-string result for a null or empty list as the keyed overload.
            if (nodes == null || nodes.Count == 0) return "";
            List<string> flattenedValues = new List<string>();
            foreach (var node in nodes)
            {
                // Null entries in the list are skipped rather than dereferenced.
                if (node != null)
                {
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        // Blank and whitespace-only children are dropped, so a node with children
                        // "a", "" and "b" yields "a,b" with no empty slot.
                        if(!string.IsNullOrWhiteSpace(child.InnerText))
                            flattenedValues.Add(child.InnerText);
                    }
                }
            }
            // Entries from all nodes share one list, so nodes with children "a","b" and then "c"
            // give "a,b,c", with nothing marking where one node ended.
            return string.Join(",", flattenedValues);
        }
        /// <summary>
        /// Takes each matched node's whole InnerText as one entry, which suits fields that repeat
        /// as sibling elements holding one value each. Unlike FlattenXmlNodeList it does not filter
        /// blank values, so nodes reading "A", "" and "B" give "A,,B".
        /// </summary>
        private static string FlattenXmlNodeListWithDuplicatedFields(IList<XmlNode> nodes)
        {
            // A null or empty list gives an empty string, the same as the other helpers.
            if (nodes == null || nodes.Count == 0) return "";
            List<string> flattenedValues = new List<string>();
            foreach (var node in nodes)
            {
                flattenedValues.Add(node.InnerText);
            }
            return string.Join(",", flattenedValues);
        }


        /// <summary>
        /// Returns a GetValue delegate for one email field. The delegate selects every
        /// field/emailAddress/address element, keeps only XmlElement results, takes their text in
        /// document order and passes it to EXT_Join with ",". For two toRecipients entries with
        /// addresses "x" and "y", it reads both and hands "x" then "y" to EXT_Join. The
        /// XmlNamespaceManager argument is ignored.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> buildEmailSelector(string field) => (n, _) => n.SafeSelectNodes(field + "/emailAddress/address").OfType<XmlElement>().Select(x => x.InnerText).EXT_Join(",");
    }
}
