using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace DropboxConnector
{
    /// <summary>
    /// The column lists of the Dropbox tables, read from the API's JSON after ".tag" became "tag"
    /// (RequestJson); Timestamp columns hold the API's UTC text, e.g. "2015-05-12T15:50:38Z".
    /// </summary>
    internal static class SELS
    {
        /// <summary>
        /// users/get_current_account: the signed-in account.
        /// </summary>
        internal static readonly List<Selector> AccountInfo = new List<Selector>
        {
            new SelectorXPath { XPath = "account_id", Name = "account_id", Type = eDataType.String },
            new SelectorXPath { XPath = "name/given_name", Name = "name_given_name", Type = eDataType.String },
            new SelectorXPath { XPath = "name/surname", Name = "name_surname", Type = eDataType.String },
            new SelectorXPath { XPath = "name/familiar_name", Name = "name_familiar_name", Type = eDataType.String },
            new SelectorXPath { XPath = "name/display_name", Name = "name_display_name", Type = eDataType.String },
            new SelectorXPath { XPath = "name/abbreviated_name", Name = "name_abbreviated_name", Type = eDataType.String },
            new SelectorXPath { XPath = "email", Name = "email", Type = eDataType.String },
            new SelectorXPath { XPath = "email_verified", Name = "email_verified", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "disabled", Name = "disabled", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "locale", Name = "locale", Type = eDataType.String },
            new SelectorXPath { XPath = "referral_link", Name = "referral_link", Type = eDataType.String },
            new SelectorXPath { XPath = "is_paired", Name = "is_paired", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "account_type/tag", Name = "account_type_tag", Type = eDataType.String },
            new SelectorXPath { XPath = "country", Name = "country", Type = eDataType.String },
            new SelectorXPath { XPath = "team/id", Name = "team_id", Type = eDataType.String },
            new SelectorXPath { XPath = "team/name", Name = "team_name", Type = eDataType.String },
            new SelectorXPath { XPath = "team_member_id", Name = "team_member_id", Type = eDataType.String },
        };

        /// <summary>
        /// users/get_space_usage: bytes used and the allocation (individual or team).
        /// </summary>
        internal static readonly List<Selector> Usage = new List<Selector>
        {
            new SelectorXPath { XPath = "used", Name = "used", Type = eDataType.Integer },
            new SelectorXPath { XPath = "allocation/tag", Name = "allocation_tag", Type = eDataType.String },
            new SelectorXPath { XPath = "allocation/allocated", Name = "allocation_allocated", Type = eDataType.Integer },
            new SelectorXPath { XPath = "allocation/used", Name = "allocation_team_used", Type = eDataType.Integer },
        };

        /// <summary>
        /// sharing/list_shared_links: one row per link.
        /// </summary>
        internal static readonly List<Selector> ListSharedLinks = new List<Selector>
        {
            new SelectorXPath { XPath = "tag", Name = "tag", Type = eDataType.String },
            new SelectorXPath { XPath = "url", Name = "url", Type = eDataType.String },
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.String },
            new SelectorXPath { XPath = "path_lower", Name = "path_lower", Type = eDataType.String },
            new SelectorXPath { XPath = "expires", Name = "expires", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "link_permissions/resolved_visibility/tag", Name = "link_permissions_resolved_visibility_tag", Type = eDataType.String },
            new SelectorXPath { XPath = "link_permissions/can_revoke", Name = "link_permissions_can_revoke", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "client_modified", Name = "client_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "server_modified", Name = "server_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "rev", Name = "rev", Type = eDataType.String },
            new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.Integer },
        };

        /// <summary>
        /// files/list_folder and its continue: one row per file, folder or deleted entry.
        /// </summary>
        internal static readonly List<Selector> List = new List<Selector>
        {
            new SelectorXPath { XPath = "tag", Name = "tag", Type = eDataType.String },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.String },
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "path_lower", Name = "path_lower", Type = eDataType.String },
            new SelectorXPath { XPath = "path_display", Name = "path_display", Type = eDataType.String },
            new SelectorXPath { XPath = "client_modified", Name = "client_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "server_modified", Name = "server_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "rev", Name = "rev", Type = eDataType.String },
            new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.Integer },
            new SelectorXPath { XPath = "content_hash", Name = "content_hash", Type = eDataType.String },
            new SelectorXPath { XPath = "is_downloadable", Name = "is_downloadable", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "sharing_info/read_only", Name = "sharing_info_read_only", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "sharing_info/parent_shared_folder_id", Name = "sharing_info_parent_shared_folder_id", Type = eDataType.String },
            new SelectorXPath { XPath = "media_info/metadata/tag", Name = "media_info_metadata_tag", Type = eDataType.String },
            new SelectorXPath { XPath = "media_info/metadata/dimensions/width", Name = "media_info_metadata_dimensions_width", Type = eDataType.Integer },
            new SelectorXPath { XPath = "media_info/metadata/dimensions/height", Name = "media_info_metadata_dimensions_height", Type = eDataType.Integer },
            new SelectorXPath { XPath = "media_info/metadata/time_taken", Name = "media_info_metadata_time_taken", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
        };

        /// <summary>
        /// files/get_metadata: the one file or folder.
        /// </summary>
        internal static readonly List<Selector> Metadata = new List<Selector>
        {
            new SelectorXPath { XPath = "tag", Name = "tag", Type = eDataType.String },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.String },
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "path_lower", Name = "path_lower", Type = eDataType.String },
            new SelectorXPath { XPath = "path_display", Name = "path_display", Type = eDataType.String },
            new SelectorXPath { XPath = "client_modified", Name = "client_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "server_modified", Name = "server_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "rev", Name = "rev", Type = eDataType.String },
            new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.Integer },
            new SelectorXPath { XPath = "content_hash", Name = "content_hash", Type = eDataType.String },
            new SelectorXPath { XPath = "is_downloadable", Name = "is_downloadable", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "sharing_info/read_only", Name = "sharing_info_read_only", Type = eDataType.Boolean },
            new SelectorXPath { XPath = "media_info/metadata/tag", Name = "media_info_metadata_tag", Type = eDataType.String },
            new SelectorXPath { XPath = "media_info/metadata/dimensions/width", Name = "media_info_metadata_dimensions_width", Type = eDataType.Integer },
            new SelectorXPath { XPath = "media_info/metadata/dimensions/height", Name = "media_info_metadata_dimensions_height", Type = eDataType.Integer },
            new SelectorXPath { XPath = "media_info/metadata/time_taken", Name = "media_info_metadata_time_taken", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
        };

        /// <summary>
        /// File metadata: revisions, upload results and the dropbox-api-result header of a download.
        /// </summary>
        internal static readonly List<Selector> CommonFile = new List<Selector>
        {
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.String },
            new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.String },
            new SelectorXPath { XPath = "path_lower", Name = "path_lower", Type = eDataType.String },
            new SelectorXPath { XPath = "path_display", Name = "path_display", Type = eDataType.String },
            new SelectorXPath { XPath = "client_modified", Name = "client_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "server_modified", Name = "server_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "rev", Name = "rev", Type = eDataType.String },
            new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.Integer },
            new SelectorXPath { XPath = "content_hash", Name = "content_hash", Type = eDataType.String },
            new SelectorXPath { XPath = "is_downloadable", Name = "is_downloadable", Type = eDataType.Boolean },
        };

        /// <summary>
        /// files/search (v1): one row per match; SearchV2 gives the same columns.
        /// </summary>
        internal static readonly List<Selector> Search = new List<Selector>
        {
            new SelectorXPath { XPath = "match_type/tag", Name = "match_type", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/tag", Name = "metadata_tag", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/name", Name = "metadata_name", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/id", Name = "metadata_id", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/path_lower", Name = "metadata_path_lower", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/path_display", Name = "metadata_path_display", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/client_modified", Name = "metadata_client_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "metadata/server_modified", Name = "metadata_server_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "metadata/rev", Name = "metadata_rev", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/size", Name = "metadata_size", Type = eDataType.Integer },
            new SelectorXPath { XPath = "metadata/content_hash", Name = "metadata_content_hash", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/is_downloadable", Name = "metadata_is_downloadable", Type = eDataType.Boolean },
        };

        /// <summary>
        /// files/search_v2 and search/continue_v2: the same columns as Search, read from the v2 match shape.
        /// </summary>
        internal static readonly List<Selector> SearchV2 = new List<Selector>
        {
            new SelectorXPath { XPath = "match_type/tag", Name = "match_type", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/metadata/tag", Name = "metadata_tag", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/metadata/name", Name = "metadata_name", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/metadata/id", Name = "metadata_id", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/metadata/path_lower", Name = "metadata_path_lower", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/metadata/path_display", Name = "metadata_path_display", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/metadata/client_modified", Name = "metadata_client_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "metadata/metadata/server_modified", Name = "metadata_server_modified", Type = eDataType.Timestamp, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET },
            new SelectorXPath { XPath = "metadata/metadata/rev", Name = "metadata_rev", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/metadata/size", Name = "metadata_size", Type = eDataType.Integer },
            new SelectorXPath { XPath = "metadata/metadata/content_hash", Name = "metadata_content_hash", Type = eDataType.String },
            new SelectorXPath { XPath = "metadata/metadata/is_downloadable", Name = "metadata_is_downloadable", Type = eDataType.Boolean },
        };

        /// <summary>
        /// The column list of each table that has one, by table name.
        /// </summary>
        internal static readonly IDictionary<string, List<Selector>> TableToSelector = new Dictionary<string, List<Selector>>
        {
            { "AccountInfo", AccountInfo },
            { "Usage", Usage },
            { "ListSharedLinks", ListSharedLinks },
            { "List", List },
            { "Metadata", Metadata },
            { "Revisions", CommonFile },
            { "Search", Search },
            { "SearchV2", Search },
            { "UploadFile", CommonFile },
            { "DownloadFile", CommonFile }
        };
    }
}
