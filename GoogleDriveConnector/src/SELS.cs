using System.Collections.Generic;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace GoogleDriveConnector
{
    /// <summary>
    /// The column lists of the Google Drive and Sheets tables, read from the APIs' JSON items.
    /// </summary>
    internal static class SELS
    {
        /// <summary>
        /// drives (v2): one row per shared drive; createdDate stays text (ISO 8601).
        /// </summary>
        internal static readonly List<Selector> DRIVES = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.String },
            new SelectorXPath { XPath = "createdDate", Name = "createdDate", Type = eDataType.String },
            new SelectorXPath { XPath = "hidden", Name = "hidden", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "restrictions/adminManagedRestrictions", Name = "restrictions_adminManagedRestrictions", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "restrictions/copyRequiresWriterPermission", Name = "restrictions_copyRequiresWriterPermission", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "restrictions/domainUsersOnly", Name = "restrictions_domainUsersOnly", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "restrictions/driveMembersOnly", Name = "restrictions_driveMembersOnly", Type = eDataType.Boolean },
        };

        /// <summary>
        /// files (v2): one row per file; the *Date columns stay text (ISO 8601).
        /// </summary>
        internal static readonly List<Selector> FILES = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "title", Name = "title", Type = eDataType.String },
            new SelectorXPath { XPath = "mimeType", Name = "mimeType", Type = eDataType.String },
            new SelectorXPath { XPath = "fileExtension", Name = "fileExtension", Type = eDataType.String },
            new SelectorXPath { XPath = "fileSize", Name = "fileSize", Type = eDataType.Integer },
            new SelectorXPath { XPath = "md5Checksum", Name = "md5Checksum", Type = eDataType.String },
            new SelectorXPath { XPath = "createdDate", Name = "createdDate", Type = eDataType.String },
            new SelectorXPath { XPath = "modifiedDate", Name = "modifiedDate", Type = eDataType.String },
            new SelectorXPath { XPath = "modifiedByMeDate", Name = "modifiedByMeDate", Type = eDataType.String },
            new SelectorXPath { XPath = "lastViewedByMeDate", Name = "lastViewedByMeDate", Type = eDataType.String },
            new SelectorXPath { XPath = "ownerNames", Name = "ownerNames", Type = eDataType.String },
            new SelectorXPath { XPath = "lastModifyingUserName", Name = "lastModifyingUserName", Type = eDataType.String },
            new SelectorXPath { XPath = "shared", Name = "shared", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "labels/starred", Name = "labels_starred", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "labels/trashed", Name = "labels_trashed", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "parents/id", Name = "parentId", Type = eDataType.String },
            new SelectorXPath { XPath = "driveId", Name = "driveId", Type = eDataType.String },
            new SelectorXPath { XPath = "originalFilename", Name = "originalFilename", Type = eDataType.String },
            new SelectorXPath { XPath = "downloadUrl", Name = "downloadUrl", Type = eDataType.String, Renderer = LinkColumnRenderer.Global },
            new SelectorXPath { XPath = "webContentLink", Name = "webContentLink", Type = eDataType.String, Renderer = LinkColumnRenderer.Global },
            new SelectorXPath { XPath = "alternateLink", Name = "alternateLink", Type = eDataType.String, Renderer = LinkColumnRenderer.Global },
        };

        /// <summary>
        /// files/{id}/permissions (v2): one row per permission.
        /// </summary>
        internal static readonly List<Selector> PERMISSIONS = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.String },
            new SelectorXPath { XPath = "role", Name = "role", Type = eDataType.String },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.String },
            new SelectorXPath { XPath = "emailAddress", Name = "emailAddress", Type = eDataType.String },
            new SelectorXPath { XPath = "domain", Name = "domain", Type = eDataType.String },
            new SelectorXPath { XPath = "withLink", Name = "withLink", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "deleted", Name = "deleted", Type = eDataType.Boolean },
        };

        /// <summary>
        /// files/{id}/revisions (v2): one row per revision; modifiedDate stays text.
        /// </summary>
        internal static readonly List<Selector> REVISION = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "mimeType", Name = "mimeType", Type = eDataType.String },
            new SelectorXPath { XPath = "modifiedDate", Name = "modifiedDate", Type = eDataType.String },
            new SelectorXPath { XPath = "fileSize", Name = "fileSize", Type = eDataType.Integer },
            new SelectorXPath { XPath = "md5Checksum", Name = "md5Checksum", Type = eDataType.String },
            new SelectorXPath { XPath = "originalFilename", Name = "originalFilename", Type = eDataType.String },
            new SelectorXPath { XPath = "lastModifyingUserName", Name = "lastModifyingUserName", Type = eDataType.String },
            new SelectorXPath { XPath = "pinned", Name = "pinned", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "published", Name = "published", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "downloadUrl", Name = "downloadUrl", Type = eDataType.String, Renderer = LinkColumnRenderer.Global },
        };

        /// <summary>
        /// files (v2) of the spreadsheet type: key is the id that ListWorksheets and GetSheetInformation take.
        /// </summary>
        internal static readonly List<Selector> SPREADSHEET = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "key", Type = eDataType.String },
            new SelectorXPath { XPath = "title", Name = "title", Type = eDataType.String },
            new SelectorXPath { XPath = "createdDate", Name = "created", Type = eDataType.String },
            new SelectorXPath { XPath = "modifiedDate", Name = "updated", Type = eDataType.String },
            new SelectorXPath { XPath = "ownerNames", Name = "ownerNames", Type = eDataType.String },
            new SelectorXPath { XPath = "lastModifyingUserName", Name = "lastModifyingUserName", Type = eDataType.String },
            new SelectorXPath { XPath = "alternateLink", Name = "alternateLink", Type = eDataType.String, Renderer = LinkColumnRenderer.Global },
        };

        /// <summary>
        /// sheets/properties of a spreadsheet (Sheets v4): one row per sheet.
        /// </summary>
        internal static readonly List<Selector> SHEETINFO = new List<Selector>
        {
            new SelectorXPath { XPath = "sheetId", Name = "sheetId", Type = eDataType.String },
            new SelectorXPath { XPath = "title", Name = "title", Type = eDataType.String },
            new SelectorXPath { XPath = "index", Name = "index", Type = eDataType.Integer },
            new SelectorXPath { XPath = "sheetType", Name = "sheetType", Type = eDataType.String },
            new SelectorXPath { XPath = "hidden", Name = "hidden", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "gridProperties/rowCount", Name = "rowCount", Type = eDataType.Integer },
            new SelectorXPath { XPath = "gridProperties/columnCount", Name = "columnCount", Type = eDataType.Integer },
            new SelectorXPath { XPath = "gridProperties/frozenRowCount", Name = "frozenRowCount", Type = eDataType.Integer },
        };

        /// <summary>
        /// GRID sheets of a spreadsheet (Sheets v4); worksheetKey has no path: WriteWorksheets fills it.
        /// </summary>
        internal static readonly List<Selector> WORKSHEET = new List<Selector>
        {
            new SelectorXPath { Name = "worksheetKey", Type = eDataType.String },
            new SelectorXPath { XPath = "sheetId", Name = "sheetId", Type = eDataType.String },
            new SelectorXPath { XPath = "title", Name = "title", Type = eDataType.String },
            new SelectorXPath { XPath = "index", Name = "index", Type = eDataType.Integer },
            new SelectorXPath { XPath = "gridProperties/rowCount", Name = "rowCount", Type = eDataType.Integer },
            new SelectorXPath { XPath = "gridProperties/columnCount", Name = "columnCount", Type = eDataType.Integer },
        };

        /// <summary>
        /// The storage browser's file and folder rows (v2 files with the fields it asks for); dates stay text.
        /// </summary>
        internal static readonly List<Selector> WSP_FILE_METADATA = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "fileSize", Name = "fileSize", Type = eDataType.Integer },
            new SelectorXPath { XPath = "title", Name = "title", Type = eDataType.String },
            new SelectorXPath { XPath = "mimeType", Name = "mimeType", Type = eDataType.String },
            new SelectorXPath { XPath = "createdDate", Name = "createdDate", Type = eDataType.String },
            new SelectorXPath { XPath = "modifiedDate", Name = "modifiedDate", Type = eDataType.String },
        };
    }
}
