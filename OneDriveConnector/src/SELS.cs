/*
 * Declares static lists of column selectors that turn nodes of OneDrive API responses into named,
 * typed table columns. Each selector reads one value, mostly by an XPath-style path relative to
 * the record node, so nested paths such as owner/user/id become flat column names such as user_id.
 * The items list also computes one column with a function.
 */
using APIConnectorInterfaces.Tables_and_Data.Sels;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using System.Collections.Generic;

namespace OneDriveConnector
{
	class SELS
	{
		/// <summary>
		/// C# runs static field initializers in textual order, so this must stay above
		/// OneDrive_items, which reads it; moved below, those FormatString values would be null.
		/// </summary>
		static readonly string DateTimeFormat = FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET;

		/// <summary>
		/// Columns for a user record. Only link gets LinkColumnRenderer.Global, and updated_time is
		/// typed STRING, so no DateTimeFormat parsing applies to it.
		/// </summary>
		internal static List<Selector> OneDrive_userInfo = new List<Selector>() {
			new SelectorXPath(){ XPath = "id", Name = "id", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "name", Name = "name", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "first_name", Name = "first_name", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "last_name", Name = "last_name", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "link", Name = "link", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "gender", Name = "gender", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "locale", Name = "locale", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "updated_time", Name = "updated_time", Type = eDataType.STRING },
		};

		/// <summary>
		/// Drive columns. The four numeric quota fields are typed INTEGER, while quota/state stays
		/// a string.
		/// </summary>
		internal static List<Selector> OneDrive_drives = new List<Selector>() {
			new SelectorXPath(){ XPath = "id", Name = "id", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "driveType", Name = "driveType", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "owner/user/id", Name = "user_id", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "owner/user/displayName", Name = "user_displayName", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "quota/total", Name = "quota_total", Type = eDataType.INTEGER },
			new SelectorXPath(){ XPath = "quota/used", Name = "quota_used", Type = eDataType.INTEGER },
			new SelectorXPath(){ XPath = "quota/remaining", Name = "quota_remaining", Type = eDataType.INTEGER },
			new SelectorXPath(){ XPath = "quota/deleted", Name = "quota_deleted", Type = eDataType.INTEGER },
			new SelectorXPath(){ XPath = "quota/state", Name = "quota_state", Type = eDataType.STRING },
		};

		/// <summary>
		/// Item columns. The first, "type", tests for a folder child before a file child, so a node
		/// with both gives "folder" and a node with neither gives "unknown". The folder_ and file_
		/// columns come from those same child objects. Both timestamps parse with the shared
		/// DateTimeFormat, and size is typed STRING.
		/// </summary>
		internal static List<Selector> OneDrive_items = new List<Selector>() {
			new SelectorFunction("type") { GetValue = (n, ns) => n["folder"] == null ? (n["file"] == null ? "unknown" : "file") : "folder" },
			new SelectorXPath(){ XPath = "id", Name = "id", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "name", Name = "name", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "createdBy/user/id", Name = "createdBy_id", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "createdBy/user/displayName", Name = "createdBy_displayName", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "createdDateTime", Name = "created_time", Type = eDataType.DATETIME, FormatString = DateTimeFormat },
			new SelectorXPath(){ XPath = "lastModifiedDateTime", Name = "updated_time", Type = eDataType.DATETIME, FormatString = DateTimeFormat },
			new SelectorXPath(){ XPath = "parentReference/driveId", Name = "parent_driveId", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "parentReference/id", Name = "parent_id", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "size", Name = "size", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "webUrl", Name = "link", Renderer = LinkColumnRenderer.Global, Type = eDataType.STRING },

			new SelectorXPath(){ XPath = "folder/childCount", Name = "folder_childCount", Type = eDataType.INTEGER },

			new SelectorXPath(){ XPath = "file/mimeType", Name = "file_mimeType", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "file/hashes/sha1Hash", Name = "file_sha1Hash", Type = eDataType.STRING },
			new SelectorXPath(){ XPath = "file/hashes/crc32Hash", Name = "file_crc32Hash", Type = eDataType.STRING },
		};
	}
}
