/*
 * Declares, for each Box table, the ordered list of column selectors that turn an XML node into
 * typed column values, plus a lookup from table constant to list. Most selectors pair a column
 * Name with an XPath relative to the node they are given and an eDataType, and date columns also
 * get DateTimeFormat. A few are callbacks from ConcatenatePaths that join the names in a node
 * collection with slashes, and folder info also gets the shared-link selectors from
 * BuildSharedLinks. Static field initializers run in textual order, so DateTimeFormat must precede
 * every list that uses it, and every list must precede TableToSelector.
 */
using System;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BoxConnector
{
    partial class SELS
    {
        /// <summary>
        /// Custom .NET pattern passed as FormatString to every DateTime selector: a four-digit
        /// year, two-digit month and day, a literal T (T is not a .NET format specifier, so it
        /// passes through), then 24-hour hours, minutes and seconds. It has no fractional-second or
        /// offset part. Static initializers run top to bottom, so this field must stay above every
        /// list and above the first call to BuildSharedLinks. If it were moved below them, it would
        /// still be null when those selectors are built.
        /// </summary>
        static readonly string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// Columns for a folder's contents. Each XPath starts with entries/, so it is evaluated
        /// against the entries children of the node it is given, not against that node's own
        /// fields. All six columns are declared Character, so id and sequence_id stay text rather
        /// than numbers. Output column names match the XML element names one to one.
        /// </summary>
        internal static List<Selector> Box_folderItems =  new List<Selector> 
        {
            new SelectorXPath { Name="type",
                                XPath="entries/type",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="id",
                                XPath="entries/id",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="sequence_id",
                                XPath="entries/sequence_id",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="etag",
                                XPath="entries/etag",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="sha1",
                                XPath="entries/sha1",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="name",
                                XPath="entries/name",
                                    Type = eDataType.Character,
            },
        };
        /// <summary>
        /// Columns for a single folder object, read from the object's own children, with people
        /// flattened from created_by, modified_by and owned_by into name and login pairs. The 19
        /// selectors listed here are followed by the 12 shared-link selectors from
        /// BuildSharedLinks(), giving 31 columns in that order. Concat yields an IEnumerable, so
        /// ToList is needed to produce the List this field declares. The entries column is a
        /// callback rather than an XPath: it joins the names under item_collection/entries with
        /// slashes, as traced in ConcatenatePaths.
        /// </summary>
        internal static 
        List<Selector> Box_folderInfo =  new List<Selector>
        {
            new SelectorXPath   { Name="type",
                                    XPath="type",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="id",
                                    XPath="id",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="sequence_id",
                                    XPath="sequence_id",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="etag",
                                    XPath="etag",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="name",
                                    XPath="name",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_at",
                                    XPath="created_at",
                                        Type = eDataType.DateTime,
                                        FormatString = DateTimeFormat,
            },
            new SelectorXPath   { Name="modified_at",
                                    XPath="modified_at",
                                        Type = eDataType.DateTime,
                                        FormatString = DateTimeFormat,
            },
            new SelectorXPath   { Name="description",
                                    XPath="description",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="url",
                                    XPath="url",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="size",
                                    XPath="size",
                                        Type = eDataType.Integer,
            },
            new SelectorXPath   { Name="path",
                                    XPath="path_collection/entries/name",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_by_name",
                                    XPath="created_by/name",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_by_lgn",
                                    XPath="created_by/login",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="modified_by_name",
                                    XPath="modified_by/name",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="modified_by_lgn",
                                    XPath="modified_by/login",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="owned_by_name",
                                    XPath="owned_by/name",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="owned_by_lgn",
                                    XPath="owned_by/login",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="shar_by_name",
                                    XPath="shared_link/login",
                                        Type = eDataType.Character,
            },
            new SelectorCallback{ Name="entries",
                                    Callback=ConcatenatePaths("item_collection/entries","name")},
        }.Concat(BuildSharedLinks()).ToList();
        /// <summary>
        /// Columns for a folder's collaborations, one set per entries child. The creator and the
        /// collaborator come from the nested created_by and accessible_by objects, and the
        /// collaborator is split into type, id, name and login columns. The created_at, modified_at
        /// and expires_at timestamps are declared Character, so no DateTimeFormat is applied to
        /// them and they are kept as text.
        /// </summary>
        internal static 
        List<Selector> Box_folderCollaborations = new List<Selector>
        {
            new SelectorXPath { Name="type",
                                XPath="entries/type",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="id",
                                XPath="entries/id",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="created_by_usr_name",
                                XPath="entries/created_by/name",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="created_by_usr_lgn",
                                XPath="entries/created_by/login",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="created_at",
                                XPath="entries/created_at",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="modified_at",
                                XPath="entries/modified_at",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="expires_at",
                                XPath="entries/expires_at",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="status",
                                XPath="entries/status",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="acc_by_type",
                                XPath="entries/accessible_by/type",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="acc_by_id",
                                XPath="entries/accessible_by/id",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="acc_by_name",
                                XPath="entries/accessible_by/name",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="acc_by_lgn",
                                XPath="entries/accessible_by/login",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="role",
                                XPath="entries/role",
                                    Type = eDataType.Character,
            },
            new SelectorXPath { Name="invite_email",
                                XPath="entries/invite_email",
                                    Type = eDataType.Character,
            },
        };
        /// <summary>
        /// Columns for a single file object, read from the object's own children. It follows the
        /// folder info layout for identity, timestamps and people, and adds sha1 and a size
        /// declared Real. It ends with the same path XPath and the same entries callback. Nothing
        /// is concatenated onto this list, so it holds exactly the 19 selectors written here, in
        /// this order.
        /// </summary>
        internal static List<Selector> Box_fileInfo = new List<Selector>{

            new SelectorXPath { Name="type",
                                XPath="type",
                                Type = eDataType.Character
                                },
            new SelectorXPath { Name="id",
                                XPath="id",
                                Type = eDataType.Character
                                },
            new SelectorXPath { Name="sequence_id",
                                XPath="sequence_id",
                                Type = eDataType.Character
                                },
            new SelectorXPath { Name="etag",
                                XPath="etag",
                                Type = eDataType.Character
                                },
            new SelectorXPath { Name="sha1",
                                XPath="sha1",
                                Type = eDataType.Character
                                },
            new SelectorXPath { Name="name",
                                XPath="name",
                                Type = eDataType.Character
                                },
            new SelectorXPath { Name="created_at",
                                XPath="created_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat
                                },
            new SelectorXPath { Name="modified_at",
                                XPath="modified_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat
                                },
            new SelectorXPath { Name="description",
                                XPath="description",
                                Type = eDataType.Character
                                },
            new SelectorXPath { Name="size",
                                XPath="size",
                                Type = eDataType.Real
                                },
            new SelectorXPath   { Name="created_by_name",
                                    XPath="created_by/name",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_by_lgn",
                                    XPath="created_by/login",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="modified_by_name",
                                    XPath="modified_by/name",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="modified_by_lgn",
                                    XPath="modified_by/login",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="owned_by_name",
                                    XPath="owned_by/name",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="owned_by_lgn",
                                    XPath="owned_by/login",
                                        Type = eDataType.Character,
            },
            new SelectorXPath   { Name="shar_by_name",
                                    XPath="shared_link/login",
                                        Type = eDataType.Character,
            },
            new SelectorXPath { Name="path",
                                XPath="path_collection/entries/name",
                                    Type = eDataType.Character,
            },
            new SelectorCallback{ Name="entries",
                                    Callback=ConcatenatePaths("item_collection/entries","name")}
        };
        /// <summary>
        /// Columns for file versions. The XPaths carry no entries/ prefix, so each is evaluated
        /// directly against the node passed in. Both modified_by and modified_at are declared
        /// Character with no FormatString, and modified_by is selected as one element, not split
        /// into name and login.
        /// </summary>
        internal static 
        List<Selector> Box_fileVersions = new List<Selector>
        {
            new SelectorXPath   { Name="type",
                                    XPath="type",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="id",
                                    XPath="id",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="sha1",
                                    XPath="sha1",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="name",
                                    XPath="name",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="modified_by",
                                    XPath="modified_by",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="modified_at",
                                    XPath="modified_at",
                                    Type = eDataType.Character,
            },
        };
        /// <summary>
        /// Columns for a file's comments, one set per entries child. The columns are the comment
        /// id, declared Integer here, the commenter's name from the nested created_by object, and
        /// the message text.
        /// </summary>
        internal static 
        List<Selector> Box_fileComments =  new List<Selector> {

            new SelectorXPath {     Name="id",
                                    XPath="entries/id",
                                    Type = eDataType.Integer,
            },
            new SelectorXPath   { Name="name",
                                    XPath="entries/created_by/name",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="message",
                                    XPath="entries/message",
                                    Type = eDataType.Character,
            },
        };
        /// <summary>
        /// Columns for a file's tasks, read from each entries child. The task creator is flattened
        /// from the nested created_by object into four columns: type, id, name and login.
        /// assigned_to is selected as a single Character value from its element, and is_completed
        /// is kept as Character rather than a boolean type.
        /// </summary>
        internal static 
        List<Selector> Box_fileTasks = new List<Selector>
        {

            new SelectorXPath   { Name="type",
                                    XPath="entries/type",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="id",
                                    XPath="entries/id",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="is_completed",
                                    XPath="entries/is_completed",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="message",
                                    XPath="entries/message",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="completion_rule",
                                    XPath="entries/completion_rule",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="action",
                                    XPath="entries/action",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="assigned_to",
                                    XPath="entries/assigned_to",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_by_type",
                                    XPath="entries/created_by/type",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_by_id",
                                    XPath="entries/created_by/id",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_by_name",
                                    XPath="entries/created_by/name",
                                    Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_by_login",
                                    XPath="entries/created_by/login",
                                    Type = eDataType.Character,
            },
        };
        /// <summary>
        /// Columns for a user's event stream. The seven selectors marked generic use the same
        /// names, XPaths and types as in Box_enterpriseEvents, except source_info, which here reads
        /// the source element. The item_* columns come from the event's source object and its
        /// path_collection. The last three columns read additional_details/group and appear in this
        /// table alone, giving fourteen selectors. event_id is declared GUID rather than Character.
        /// </summary>
        internal static 
        List<Selector> Box_userEvents = new List<Selector>
        {
            new SelectorXPath { Name="event_id", // Generic for every type BOX event
                                XPath="event_id",
                                Type = eDataType.GUID,
            },
            new SelectorXPath { Name="event_type",// Generic for every type BOX event
                                XPath="event_type",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="source_info",// Generic for every type BOX event
                                XPath="source",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="created_by_name", // Generic for every type BOX event
                                XPath="created_by/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="created_by_login", // Generic for every type BOX event
                                XPath="created_by/login",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="event_ip", // Generic for every type BOX event
                                XPath="ip_address",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="event_timestamp", // Generic for every type BOX event
                                XPath="created_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat,
            },
            new SelectorXPath { Name="item_type",
                                XPath="source/type",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_name",
                                XPath="source/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_path_id",
                                XPath="source/path_collection/entries/id",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_path_name",
                                XPath="source/path_collection/entries/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="share_req_grp_id",
                                XPath="additional_details/group/id",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="share_req_grp_name",
                                XPath="additional_details/group/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="share_req_grp_email",
                                XPath="additional_details/group/email",
                                Type = eDataType.Character,
            },
        };
        /// <summary>
        /// Columns for enterprise-wide events. These have the same names, order and types as the
        /// first eleven selectors of Box_userEvents, so the two tables line up column for column.
        /// The one difference is source_info, which here is read from session_id instead of source.
        /// There are no additional_details group columns, so this table has eleven selectors
        /// against fourteen.
        /// </summary>
        internal static 
        List<Selector> Box_enterpriseEvents = new List<Selector>
        {
            new SelectorXPath { Name="event_id", // Generic for every type BOX event
                                XPath="event_id",
                                Type = eDataType.GUID,
            },
            new SelectorXPath { Name="event_type",// Generic for every type BOX event
                                XPath="event_type",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="source_info",// Generic for every type BOX event
                                XPath="session_id",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="created_by_name", // Generic for every type BOX event
                                XPath="created_by/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="created_by_login", // Generic for every type BOX event
                                XPath="created_by/login",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="event_ip", // Generic for every type BOX event
                                XPath="ip_address",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="event_timestamp", // Generic for every type BOX event
                                XPath="created_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat,
            },
            new SelectorXPath { Name="item_type",
                                XPath="source/type",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_name",
                                XPath="source/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_path_id",
                                XPath="source/path_collection/entries/id",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_path_name",
                                XPath="source/path_collection/entries/name",
                                Type = eDataType.Character,
            },
        };
        /// <summary>
        /// Columns for search hits, one set per entries child, with the hit's type exposed under
        /// the name item_type. size is declared Real, and both timestamps use DateTimeFormat.
        /// People are flattened from created_by, modified_by and owned_by into name and login
        /// pairs, matching the column names used by the folder info table.
        /// </summary>
        internal static 
        List<Selector> Box_searchResults = new List<Selector>
        {
            new SelectorXPath { Name="item_type",
                                XPath="entries/type",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="name",
                                XPath="entries/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="id",
                                XPath="entries/id",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="description",
                                XPath="entries/description",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="size",
                                XPath="entries/size",
                                Type = eDataType.Real,
            },
            new SelectorXPath { Name="created_at",
                                XPath="entries/created_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat,
            },
            new SelectorXPath { Name="modified_at",
                                XPath="entries/modified_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat,
            },

            new SelectorXPath { Name="created_by_name",
                                XPath="entries/created_by/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="created_by_lgn",
                                XPath="entries/created_by/login",
                                Type = eDataType.Character,
            },

            new SelectorXPath { Name="modified_by_name",
                                XPath="entries/modified_by/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="modified_by_lgn",
                                XPath="entries/modified_by/login",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="owned_by_name",
                                XPath="entries/owned_by/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="owned_by_lgn",
                                XPath="entries/owned_by/login",
                                Type = eDataType.Character,
            },
        };
       /// <summary>
       /// Columns for a user object. The XPaths have no entries/ prefix, so each evaluation reads a
       /// single user from the node it is given. Output names differ from the XML names: id becomes
       /// user_id, name becomes user_name and login becomes user_login. enterprise_id comes from
       /// the nested enterprise object.
       /// </summary>
       internal static 
        List<Selector> Box_users =  new List<Selector>
        {

            new SelectorXPath { Name="user_id",
                                XPath="id",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="role",
                                XPath="role",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="status",
                                XPath="status",
                                Type = eDataType.Character,
            },

            new SelectorXPath { Name="user_name",
                                XPath="name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="user_login",
                                XPath="login",
                                Type = eDataType.Character,
            },

            new SelectorXPath { Name="enterprise_id",
                                XPath="enterprise/id",
                                Type = eDataType.Character,
            },
        };

       /// <summary>
       /// Columns for a group object, read from the given node itself. id and name are renamed
       /// group_id and group_name. enterprise_id comes from the nested enterprise element and uses
       /// the same column name as in Box_users.
       /// </summary>
       internal static 
        List<Selector> Box_groups =  new List<Selector>
        {

            new SelectorXPath { Name="group_id",
                                XPath="id",
                                Type = eDataType.Character,
            },              
            new SelectorXPath { Name="group_name",
                                XPath="name",
                                Type = eDataType.Character,
            },  
            new SelectorXPath { Name="enterprise_id",
                                XPath="enterprise/id",
                                Type = eDataType.Character,
            },    
       };
        /// <summary>
        /// created_at and modified_at carry the "entries/" prefix, like the rest of this table, so
        /// they are read from each trashed item rather than from the response root.
        /// </summary>
        internal static 
        List<Selector> Box_trashItems = new List<Selector>
        {

            new SelectorXPath { Name="item_id",
                                XPath="entries/id",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_name",
                                XPath="entries/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_type",
                                XPath="entries/type",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_etag",
                                XPath="entries/etag",
                                Type = eDataType.Character,
            },
            new SelectorXPath   { Name="created_at",
                                    XPath="entries/created_at",
                                        Type = eDataType.DateTime,
                                        FormatString = DateTimeFormat,
            },
            new SelectorXPath   { Name="modified_at",
                                    XPath="entries/modified_at",
                                        Type = eDataType.DateTime,
                                        FormatString = DateTimeFormat,
            },
            new SelectorXPath { Name="parent_item_name",
                                XPath="entries/parent/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_size",
                                XPath="entries/size",
                                Type = eDataType.Real,
            },
            new SelectorXPath { Name="item_owner",
                                XPath="entries/owned_by/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="item_path",
                                XPath="entries/path_collection/entries/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="trashed_at",
                                XPath="entries/trashed_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat,
            },
            new SelectorXPath { Name="purged_at",
                                XPath="entries/purged_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat,
            },
            new SelectorXPath { Name="delete_by_name",
                                XPath="entries/trashed_by/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="delete_by_lgn",
                                XPath="entries/trashed_by/login",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="restore_by_name",
                                XPath="entries/restored_by/name",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="restore_by_lgn",
                                XPath="entries/restored_by/login",
                                Type = eDataType.Character,
            },
            new SelectorXPath { Name="restored_at",
                                XPath="entries/restored_at",
                                Type = eDataType.DateTime,
                                FormatString = DateTimeFormat,
            },
        };

        /// <summary>
        /// Lookup from table constant to selector list. The collection initializer calls Add for
        /// each pair, so two Globals constants with equal values would throw while the type
        /// initializes; that surfaces as a TypeInitializationException. The values are the list
        /// references read when this initializer runs, so it must stay after every list field,
        /// because a field declared below would still be null here. Reassigning a list field later
        /// would not change what this dictionary returns. readonly only stops reassignment of this
        /// field; it does not stop changes to the dictionary or its lists.
        /// </summary>
        internal static readonly IDictionary<string, List<Selector>> TableToSelector =
            new Dictionary<string, List<Selector>>()
            {
                { Globals.TBL_BOX_FOLDERITEMS, Box_folderItems },
                { Globals.TBL_BOX_FOLDERINFO, Box_folderInfo },
                { Globals.TBL_BOX_FOLDERCOLLABORATIONS, Box_folderCollaborations },
                { Globals.TBL_BOX_FILEINFO, Box_fileInfo },
                { Globals.TBL_BOX_FILEVERSIONS, Box_fileVersions },
                { Globals.TBL_BOX_FILECOMMENTS, Box_fileComments },
                { Globals.TBL_BOX_FILETASKS, Box_fileTasks },
                { Globals.TBL_BOX_user_Events, Box_userEvents },
                { Globals.TBL_BOX_enterprise_Events, Box_enterpriseEvents },
                { Globals.TBL_BOX_SEARCHRESULTS, Box_searchResults },
                { Globals.TBL_BOX_USERS, Box_users },
                { Globals.TBL_BOX_GROUPS, Box_groups },

                { Globals.TBL_BOX_TRASHITEMS, Box_trashItems }
            };

        /// <summary>
        /// Shorthand for shared-link selectors read at the root of the current node with unprefixed
        /// column names. Box_folderInfo uses it, so its extra XPaths start at shared_link/ and its
        /// extra names at shared_link_.
        /// </summary>
        private static IEnumerable<Selector> BuildSharedLinks ()
        {
            // An empty root and prefix leave each XPath and name as written in the array, for
            // example shared_link/url with the column name shared_link_url.
            return BuildSharedLinks ("", "");
        }

        /// <summary>
        /// Builds the twelve selectors for a shared_link object. root is prepended verbatim to
        /// every XPath and colPrefix to every column name, so a non-empty root must end with a
        /// slash. With root entries/ and prefix item_, the first selector gets XPath
        /// entries/shared_link/url and column item_shared_link_url. With root entries and no slash,
        /// it would get entriesshared_link/url. Each call creates new selector objects, so two
        /// lists built from it do not share instances.
        /// </summary>
        private static IEnumerable<Selector> BuildSharedLinks (string root, string colPrefix)
        {
            // The three URL columns carry LinkColumnRenderer.Global, and the others leave Renderer
            // unset. unshared_at is the only date here and gets DateTimeFormat. The two counters
            // are Integer, while flags such as is_password_enabled and the can_preview and
            // can_download permissions stay Character.
            return new SelectorXPath[]
            {
                new SelectorXPath () { XPath=root + "shared_link/url", Name=colPrefix+"shared_link_url", Renderer=LinkColumnRenderer.Global, Type=eDataType.Character },
                new SelectorXPath () { XPath=root + "shared_link/download_url", Name=colPrefix+"shared_link_download_url", Renderer=LinkColumnRenderer.Global, Type=eDataType.Character },
                new SelectorXPath () { XPath=root + "shared_link/vanity_url", Name=colPrefix+"shared_link_vanity_url", Renderer=LinkColumnRenderer.Global, Type=eDataType.Character },
                new SelectorXPath () { XPath=root + "shared_link/effective_access", Name=colPrefix+"shared_link_effective_access", Type=eDataType.Character },
                new SelectorXPath () { XPath=root + "shared_link/effective_permission", Name=colPrefix+"shared_link_effective_permission", Type=eDataType.Character },
                new SelectorXPath () { XPath=root + "shared_link/is_password_enabled", Name=colPrefix+"shared_link_is_password_enabled", Type=eDataType.Character },
                new SelectorXPath () { XPath=root + "shared_link/unshared_at",  Name=colPrefix+"shared_link_unshared_at", Type=eDataType.DateTime, FormatString = DateTimeFormat  },
                new SelectorXPath () { XPath=root + "shared_link/download_count", Name=colPrefix+"shared_link_download_count", Type=eDataType.Integer },
                new SelectorXPath () { XPath=root + "shared_link/preview_count", Name=colPrefix+"shared_link_preview_count", Type=eDataType.Integer },
                new SelectorXPath () { XPath=root + "shared_link/access", Name=colPrefix+"shared_link_access", Type=eDataType.Character },
                new SelectorXPath () { XPath=root + "shared_link/permissions/can_preview", Name=colPrefix+"shared_link_permissions_can_preview", Type=eDataType.Character },
                new SelectorXPath () { XPath=root + "shared_link/permissions/can_download", Name=colPrefix+"shared_link_permissions_can_download", Type=eDataType.Character },
            };
        }

        /// <summary>
        /// Callback to concatenate multiple xml nodes together with a separator
        /// </summary>
        /// <param name="collectionXPath">root xpath to the collection to iterate</param>
        /// <param name="propertyXPath">relative xpath to the property to use within each collection object</param>
        /// <returns></returns>
        private static Func<XmlNode, XmlNamespaceManager, object> ConcatenatePaths (string collectionXPath, string propertyXPath)
        {
            // Returns a closure rather than a value. The two paths are captured when the selector
            // list is built, and the work runs each time the callback is invoked with a node, so
            // one SelectorCallback can be evaluated on many nodes.
            return (node, nsm) =>
            {
                // Matches collectionXPath relative to the node passed to the callback. The loop
                // walks this list directly, so the joined value follows the list's order.
                IList<XmlNode> entries = node.SafeSelectNodes (collectionXPath);
                // Accumulates the joined names. If no entry yields text, it stays empty and the
                // callback returns an empty string, not null.
                StringBuilder value = new StringBuilder ();
                // Each matched entry is visited once, and a slash is only written between two
                // accepted names.
                foreach(XmlNode entry in entries)
                {
                    // propertyXPath is evaluated relative to each entry, not to the original node.
                    // SelectSingleNode returns the first match, or null when there is none, so an
                    // entry without such an element is dropped by the check below.
                    XmlNode element = entry.SelectSingleNode (propertyXPath);
                    // A missing element and one with empty text are both skipped, so neither
                    // leaves an empty segment or a doubled slash. For example, names A, empty and
                    // B join to A/B rather than A//B.
                    if(element != null && !string.IsNullOrEmpty (element.InnerText))
                    {
                        // The separator goes before every segment except the first, so the result
                        // never starts or ends with a slash. After A has been written, appending B
                        // adds /B, giving A/B.
                        if(value.Length > 0)
                        {
                            value.Append ("/");
                        }
                        // InnerText includes the text of all descendants, so a name element with
                        // child markup contributes all of its text. Names are not escaped, so a
                        // name that itself contains a slash reads the same as two joined segments
                        // in the result.
                        value.Append (element.InnerText);
                    }
                }

                // The string is returned through the object-typed signature. For entries named
                // Docs, Reports and Archive the value is Docs/Reports/Archive, and for an empty or
                // nameless collection it is the empty string.
                return value.ToString ();
            };

        }

    }
}
