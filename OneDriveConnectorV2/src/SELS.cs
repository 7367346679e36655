/*
 * Defines the static column layouts used to flatten drive, item, search-result and file records
 * into typed table rows. Each list holds SelectorXPath entries that pair a slash-separated path
 * into a record with a column Name, an eDataType and, for some columns, a FormatString or a
 * Renderer. Column names are formed by replacing every slash in the path with an underscore, so
 * nested objects such as createdBy/user/email end up as flat columns. Every DATETIME column
 * carries a format string: most use a shared constant from CONSTS, and Files also uses the local
 * constant declared first in the class.
 */
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace OneDriveConnectorV2
{
    /// <summary>
    /// All members are static, so the lists are reached through the type name and the same List
    /// instances are shared by every caller. The readonly modifier fixes only the field references,
    /// not the list contents, so adding, removing or editing a selector at run time changes the
    /// column layout for every later user of that list. Each entry keeps its position, and a Name
    /// is repeated in other lists when the same path is used, such as id, name, webUrl and the
    /// createdBy_user columns.
    /// </summary>
    internal class SELS
    {
        /// <summary>
        /// Custom .NET date-time pattern in which T and Z are literal characters and FFFFFFF stands
        /// for up to seven optional fractional-second digits with trailing zeros omitted, so
        /// seconds written as 15.5Z or 15.1234567Z both match it. In this class only Files uses it,
        /// for the two lastAccessedDateTime columns; every other DATETIME column uses
        /// CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET. Static field
        /// initializers run in textual order, so this field must stay above Files; moved below it,
        /// Files would capture null as the format string for those columns.
        /// </summary>
        public static readonly string DATE_TIME_FORMAT_STRING_WITH_FFFFFFF_ZULU = "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ";

        /// <summary>
        /// Eighteen columns describing a drive. The owner, creator and last-modifier are read from
        /// nested user objects and flattened with underscores, for example owner/user/email becomes
        /// owner_user_email. The four quota figures total, used, remaining and deleted are typed
        /// INTEGER, while quota/state is kept as a STRING. The two timestamps use the shared
        /// millisecond format from CONSTS, and webUrl is the only column given a renderer, the
        /// shared LinkColumnRenderer.Global instance.
        /// </summary>
        internal static readonly List<Selector> Drives = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING},
            new SelectorXPath { XPath = "driveType", Name = "driveType", Type = eDataType.STRING},
            new SelectorXPath { XPath = "createdBy/user/displayName", Name = "createdBy_user_displayName", Type = eDataType.STRING},
            new SelectorXPath { XPath = "createdDateTime", Name = "createdDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET},
            new SelectorXPath { XPath = "description", Name = "description", Type = eDataType.STRING},
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING},
            new SelectorXPath { XPath = "lastModifiedBy/user/displayName", Name = "lastModifiedBy_user_displayName", Type = eDataType.STRING},
            new SelectorXPath { XPath = "lastModifiedBy/user/id", Name = "lastModifiedBy_user_id", Type = eDataType.STRING},
            new SelectorXPath { XPath = "lastModifiedDateTime", Name = "lastModifiedDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET},
            new SelectorXPath { XPath = "owner/user/id", Name = "owner_user_id", Type = eDataType.STRING},
            new SelectorXPath { XPath = "owner/user/displayName", Name = "owner_user_displayName", Type = eDataType.STRING},
            new SelectorXPath { XPath = "owner/user/email", Name = "owner_user_email", Type = eDataType.STRING},
            new SelectorXPath { XPath = "quota/total", Name = "quota_total", Type = eDataType.INTEGER},
            new SelectorXPath { XPath = "quota/used", Name = "quota_used", Type = eDataType.INTEGER},
            new SelectorXPath { XPath = "quota/remaining", Name = "quota_remaining", Type = eDataType.INTEGER},
            new SelectorXPath { XPath = "quota/deleted", Name = "quota_deleted", Type = eDataType.INTEGER},
            new SelectorXPath { XPath = "quota/state", Name = "quota_state", Type = eDataType.STRING},
            new SelectorXPath { XPath = "webUrl", Name = "webUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING}
        };

        /// <summary>
        /// Twenty-three columns describing a drive item. It is the only list here that reads cTag,
        /// parentReference/path and specialFolder/name. Like SearchFiles and Files, it pulls
        /// creator and last-modifier details from the nested user objects, and file/mimeType and
        /// the fileSystemInfo timestamps from their sub-objects. Size is typed INTEGER, all four
        /// timestamps share the CONSTS millisecond format, and webUrl is rendered through
        /// LinkColumnRenderer.Global.
        /// </summary>
        internal static readonly List<Selector> Items = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdDateTime", Name = "createdDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "createdBy/user/displayName", Name = "createdBy_user_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/user/email", Name = "createdBy_user_email", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/user/id", Name = "createdBy_user_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "cTag", Name = "cTag", Type = eDataType.STRING },
            new SelectorXPath { XPath = "eTag", Name = "eTag", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/user/displayName", Name = "lastModifiedBy_user_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/user/email", Name = "lastModifiedBy_user_email", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/user/id", Name = "lastModifiedBy_user_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedDateTime", Name = "lastModifiedDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "parentReference/driveId", Name = "parentReference_driveId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "parentReference/driveType", Name = "parentReference_driveType", Type = eDataType.STRING },
            new SelectorXPath { XPath = "parentReference/id", Name = "parentReference_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "parentReference/path", Name = "parentReference_path", Type = eDataType.STRING },
            new SelectorXPath { XPath = "specialFolder/name", Name = "specialFolder_name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "file/mimeType", Name = "file_mimeType", Type = eDataType.STRING },
            new SelectorXPath { XPath = "fileSystemInfo/createdDateTime", Name = "fileSystemInfo_createdDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "fileSystemInfo/lastModifiedDateTime", Name = "fileSystemInfo_lastModifiedDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "folder/childCount", Name = "folder_childCount", Type = eDataType.STRING },
            new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.INTEGER},
            new SelectorXPath { XPath = "webUrl", Name = "webUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING}
        };

        /// <summary>
        /// Twenty-one columns for search results. Compared with Items, it adds the file/hashes
        /// values crc32Hash and sha1Hash as strings, and leaves out cTag, eTag,
        /// parentReference/path and specialFolder/name. Here folder/childCount is typed INTEGER and
        /// sits last, after webUrl, so it keeps that position within this list. The timestamps use
        /// the CONSTS millisecond format.
        /// </summary>
        internal static readonly List<Selector> SearchFiles = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.INTEGER},
            new SelectorXPath { XPath = "createdBy/user/displayName", Name = "createdBy_user_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/user/email", Name = "createdBy_user_email", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/user/id", Name = "createdBy_user_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdDateTime", Name = "createdDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "lastModifiedBy/user/displayName", Name = "lastModifiedBy_user_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/user/email", Name = "lastModifiedBy_user_email", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/user/id", Name = "lastModifiedBy_user_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedDateTime", Name = "lastModifiedDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "parentReference/driveId", Name = "parentReference_driveId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "parentReference/driveType", Name = "parentReference_driveType", Type = eDataType.STRING },
            new SelectorXPath { XPath = "parentReference/id", Name = "parentReference_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "file/hashes/crc32Hash", Name = "file_hashes_crc32Hash", Type = eDataType.STRING },
            new SelectorXPath { XPath = "file/hashes/sha1Hash", Name = "file_hashes_sha1Hash", Type = eDataType.STRING },
            new SelectorXPath { XPath = "file/mimeType", Name = "file_mimeType", Type = eDataType.STRING },
            new SelectorXPath { XPath = "fileSystemInfo/createdDateTime", Name = "fileSystemInfo_createdDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "fileSystemInfo/lastModifiedDateTime", Name = "fileSystemInfo_lastModifiedDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "webUrl", Name = "webUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING},
            new SelectorXPath { XPath = "folder/childCount", Name = "folder_childCount", Type = eDataType.INTEGER }
        };

        /// <summary>
        /// The widest layout. It adds application identities beside user identities for the creator
        /// and last modifier, and a block of remoteItem columns that repeat the item fields for the
        /// referenced remote item, including its sharing scope and sharepointIds. The
        /// fileSystemInfo/lastAccessedDateTime columns, for both the item and the remote item, use
        /// the local DATE_TIME_FORMAT_STRING_WITH_FFFFFFF_ZULU rather than the CONSTS format. Three
        /// columns get LinkColumnRenderer.Global: webUrl, remoteItem_webDavUrl and
        /// remoteItem_webUrl. The path remoteItem/parentReference/id is named
        /// remoteItem_parentReference_parentId, the only Name in this class that is not the path
        /// with slashes replaced by underscores.
        /// </summary>
        internal static readonly List<Selector> Files = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.INTEGER},
            new SelectorXPath { XPath = "eTag", Name = "eTag", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/user/displayName", Name = "createdBy_user_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/user/email", Name = "createdBy_user_email", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/user/id", Name = "createdBy_user_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/application/displayName", Name = "createdBy_application_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdBy/application/id", Name = "createdBy_application_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "createdDateTime", Name = "createdDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "lastModifiedBy/application/displayName", Name = "lastModifiedBy_application_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/application/id", Name = "lastModifiedBy_application_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/user/displayName", Name = "lastModifiedBy_user_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/user/email", Name = "lastModifiedBy_user_email", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedBy/user/id", Name = "lastModifiedBy_user_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastModifiedDateTime", Name = "lastModifiedDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "fileSystemInfo/createdDateTime", Name = "fileSystemInfo_createdDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "fileSystemInfo/lastModifiedDateTime", Name = "fileSystemInfo_lastModifiedDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "fileSystemInfo/lastAccessedDateTime", Name = "fileSystemInfo_lastAccessedDateTime", Type = eDataType.DATETIME, FormatString = DATE_TIME_FORMAT_STRING_WITH_FFFFFFF_ZULU },
            new SelectorXPath { XPath = "remoteItem/createdBy/user/displayName", Name = "remoteItem_createdBy_user_displayName", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/createdBy/user/email", Name = "remoteItem_createdBy_user_email", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/createdBy/user/id", Name = "remoteItem_createdBy_user_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/createdBy/application/id", Name = "remoteItem_createdBy_application_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/createdDateTime", Name = "remoteItem_createdDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "webUrl", Name = "webUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING},
            new SelectorXPath { XPath = "folder/childCount", Name = "folder_childCount", Type = eDataType.INTEGER },
            new SelectorXPath { XPath = "remoteItem/id", Name = "remoteItem_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/name", Name = "remoteItem_name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/fileSystemInfo/lastAccessedDateTime", Name = "remoteItem_fileSystemInfo_lastAccessedDateTime", Type = eDataType.DATETIME, FormatString = DATE_TIME_FORMAT_STRING_WITH_FFFFFFF_ZULU },
            new SelectorXPath { XPath = "remoteItem/file/hashes/sha1Hash", Name = "remoteItem_file_hashes_sha1Hash", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/file/mimeType", Name = "remoteItem_file_mimeType", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/parentReference/driveId", Name = "remoteItem_parentReference_driveId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/parentReference/id", Name = "remoteItem_parentReference_parentId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/shared/scope", Name = "remoteItem_shared_scope", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/shared/sharedDateTime", Name = "remoteItem_shared_sharedDateTime", Type = eDataType.DATETIME, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET },
            new SelectorXPath { XPath = "remoteItem/sharepointIds/listId", Name = "remoteItem_sharepointIds_listId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/sharepointIds/listItemId", Name = "remoteItem_sharepointIds_listItemId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/sharepointIds/listItemUniqueId", Name = "remoteItem_sharepointIds_listItemUniqueId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/sharepointIds/siteId", Name = "remoteItem_sharepointIds_siteId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/sharepointIds/siteUrl", Name = "remoteItem_sharepointIds_siteUrl", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/sharepointIds/webId", Name = "remoteItem_sharepointIds_webId", Type = eDataType.STRING },
            new SelectorXPath { XPath = "remoteItem/size", Name = "remoteItem_size", Type = eDataType.INTEGER},
            new SelectorXPath { XPath = "remoteItem/webDavUrl", Name = "remoteItem_webDavUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING},
            new SelectorXPath { XPath = "remoteItem/webUrl", Name = "remoteItem_webUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING}
        };
    }
}
