/*
 * Builds the schemas that turn Box API responses into typed rows. For each supported request there
 * is a list of selectors, and each selector pairs a path in the response with an output column
 * name and a data type. The static constructor of SELS fills every per-table selector field, then
 * gathers them into TableToSelector keyed by method name, so each schema can be found by that
 * name. DateTimeFormat is set first because the date selectors copy it. Nested response fields are
 * flattened by turning each slash in the path into an underscore in the column name.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS1591

namespace BoxConnector
{
    internal partial class SELS
    {
        /// <summary>
        /// A static constructor, so the runtime runs it once, before the first access to any static
        /// member of SELS. Every list below is built eagerly at that moment, even if only one table
        /// is ever requested. If any step throws, for example a helper such as BuildSharedLinks,
        /// the runtime wraps the error in a TypeInitializationException. Every later touch of SELS
        /// statics then fails the same way, so an error here disables the whole class and not just
        /// one table.
        /// </summary>
        static SELS()
        {
            // This must stay the first assignment. Each DATE selector below reads DateTimeFormat
            // when it is created and stores that string in its own FormatString. Moving this line
            // lower would leave the earlier selectors holding whatever the field held before, not
            // this constant. Reassigning DateTimeFormat after the constructor would not reach
            // selectors already built, because strings are copied by reference into each selector
            // and never shared as a live link.
            DateTimeFormat = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_K;

            // parentFolderId and path are declared with a Name and Type but no XPath, unlike every
            // other entry in this list. The tags column is the last entry and is the only selector
            // in this file made through SelectorCreator. It is given "tags" both as its source and
            // as its output name and typed STRING. Since this is a plain list initializer, the
            // order written here is the order of the selectors in the list.
            Box_folderItems = new List<Selector>
            {
                // COMPOUND SCHEMA (for local entity)
                new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                new SelectorXPath { Name = "parentFolderId", Type = eDataType.STRING },
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
                new SelectorXPath { Name = "path", Type = eDataType.STRING },
                new SelectorXPath { XPath = "sequence_id", Name = "sequence_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "etag", Name = "etag", Type = eDataType.STRING },
                
                SelectorCreator.
                    CreateConcatenatorSelectorFunction("tags", "tags", eDataType.STRING)
            };

            // The final list is assembled in three parts, in this order: the core item fields,
            // then whatever BuildSharedLinks returns with its default arguments, then the user and
            // parent fields. Concat is lazy, so ToList is what walks the chain and produces a
            // concrete list for the field. The second block uses new[] with no type, so C# infers
            // SelectorXPath[]. That block is accepted by Concat only through IEnumerable
            // covariance, and mixing in another Selector subtype such as SelectorFunction would
            // make the inference fail.
            Box_folderInfo = 
                new List<Selector>
                {
                    new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "description", Name = "description", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.INT },
                    new SelectorXPath { XPath = "item_status", Name = "item_status", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "modified_at", Name = "modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "trashed_at", Name = "trashed_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "purged_at", Name = "purged_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "sequence_id", Name = "sequence_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "etag", Name = "etag", Type = eDataType.STRING },
                }.
                Concat(BuildSharedLinks()).
                Concat(new[]
                {
                    new SelectorXPath { XPath = "folder_upload_email", Name = "folder_upload_email", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "content_created_at", Name = "content_created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "content_modified_at", Name = "content_modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "created_by/id", Name = "created_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/type", Name = "created_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/name", Name = "created_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/login", Name = "created_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/id", Name = "modified_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/type", Name = "modified_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/name", Name = "modified_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/login", Name = "modified_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/id", Name = "owned_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/type", Name = "owned_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/name", Name = "owned_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/login", Name = "owned_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/id", Name = "parent_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/type", Name = "parent_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/name", Name = "parent_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/sequence_id", Name = "parent_sequence_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/etag", Name = "parent_etag", Type = eDataType.STRING },
                }).
                ToList();
            
            // This list is flat: there is no shared-link block and nothing to concatenate, so no
            // ToList is needed. Nested objects follow the file-wide naming rule. For example, the
            // path "accessible_by/login" becomes the column "accessible_by_login", and "item/etag"
            // becomes "item_etag". Four columns are DATE: created_at, modified_at, expires_at and
            // acknowledged_at. Each of them carries DateTimeFormat, so these dates are parsed with
            // the same format string as every other table.
            Box_folderCollaborations = new List<Selector>
            {
                new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "status", Name = "status", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "modified_at", Name = "modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "expires_at", Name = "expires_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "role", Name = "role", Type = eDataType.STRING },
                new SelectorXPath { XPath = "acknowledged_at", Name = "acknowledged_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "item/id", Name = "item_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/type", Name = "item_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/name", Name = "item_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/sequence_id", Name = "item_sequence_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/etag", Name = "item_etag", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/id", Name = "created_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/type", Name = "created_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/name", Name = "created_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/login", Name = "created_by_login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "accessible_by/id", Name = "accessible_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "accessible_by/type", Name = "accessible_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "accessible_by/name", Name = "accessible_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "accessible_by/login", Name = "accessible_by_login", Type = eDataType.STRING },
            };


            // This follows the same three-part pattern as the folder info list, with a few
            // differences. It adds sha1, it has no folder_upload_email, and it places the two
            // content dates before the shared-link block instead of after it. So the two lists
            // share column names but not column order. Here the trailing block is typed explicitly
            // as Selector[], so a non-XPath selector could be added to it without breaking type
            // inference.
            Box_fileInfo =
                new List<Selector>
                {
                    new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "description", Name = "description", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.INT },
                    new SelectorXPath { XPath = "item_status", Name = "item_status", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "modified_at", Name = "modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "trashed_at", Name = "trashed_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "purged_at", Name = "purged_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "sequence_id", Name = "sequence_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "etag", Name = "etag", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "sha1", Name = "sha1", Type = eDataType.STRING },

                    new SelectorXPath { XPath = "content_created_at", Name = "content_created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "content_modified_at", Name = "content_modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                }.
                Concat(BuildSharedLinks()).
                Concat(new Selector[] 
                {
                    new SelectorXPath { XPath = "created_by/id", Name = "created_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/type", Name = "created_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/name", Name = "created_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/login", Name = "created_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/id", Name = "modified_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/type", Name = "modified_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/name", Name = "modified_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/login", Name = "modified_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/id", Name = "owned_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/type", Name = "owned_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/name", Name = "owned_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/login", Name = "owned_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/id", Name = "parent_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/type", Name = "parent_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/name", Name = "parent_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/sequence_id", Name = "parent_sequence_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/etag", Name = "parent_etag", Type = eDataType.STRING },
                }).
                ToList();


            // This list holds version metadata only. It includes sha1 and an INT size, and it
            // records who last modified the version through the four modified_by columns. It has
            // no created_by or owned_by fields and no shared-link block. Its two dates, created_at
            // and modified_at, use the shared DateTimeFormat.
            Box_fileVersions = new List<Selector>
            {
                new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.INT },
                new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "modified_at", Name = "modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "sha1", Name = "sha1", Type = eDataType.STRING },
                new SelectorXPath { XPath = "modified_by/id", Name = "modified_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "modified_by/type", Name = "modified_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "modified_by/name", Name = "modified_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "modified_by/login", Name = "modified_by_login", Type = eDataType.STRING },
            };

            
            // is_reply_comment is one of only two BOOL selectors in this file; the other is
            // source_synced in the user events list. The author of a comment is reached through
            // the four created_by columns, and created_at is the only date. There is no parent or
            // item reference in this schema.
            Box_fileComments = new List<Selector>
            {
                new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "message", Name = "message", Type = eDataType.STRING },
                new SelectorXPath { XPath = "is_reply_comment", Name = "is_reply_comment", Type = eDataType.BOOL },
                new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "created_by/id", Name = "created_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/type", Name = "created_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/name", Name = "created_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/login", Name = "created_by_login", Type = eDataType.STRING },
            };
            
            
            // due_at is the only DATE column here. The task's target item is flattened into item_
            // columns, and item/sha1 is included so the file hash of the item appears next to its
            // id. Unlike the collaboration list, there are no created_by or accessible_by fields.
            Box_fileTasks = new List<Selector>
            {
                new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "due_at", Name = "due_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "item/id", Name = "item_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/type", Name = "item_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/name", Name = "item_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/sequence_id", Name = "item_sequence_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/etag", Name = "item_etag", Type = eDataType.STRING },
                new SelectorXPath { XPath = "item/sha1", Name = "item_sha1", Type = eDataType.STRING },
            };
            
            
            // Paths here go one or two levels deep under source. For example,
            // "source/created_by/login" flattens to "source_created_by_login", and
            // "source/file_version/sha1" becomes "source_file_version_sha1". source_path is the
            // only SelectorFunction in the file. Its value comes from the delegate that
            // ConcatenatePaths returns when given the source entries collection and the field
            // "name". Only this list passes prefixes to BuildSharedLinks, and they are the same
            // "source/" and "source_" used by the hand-written columns. Those shared-link columns
            // come last after ToList.
            Box_userEvents = new List<Selector> 
            {
                new SelectorXPath { XPath = "event_id", Name = "event_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "recorded_at", Name = "recorded_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "session_id", Name = "session_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/id", Name = "created_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/type", Name = "created_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/name", Name = "created_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/login", Name = "created_by_login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/id", Name = "source_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/type", Name = "source_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/name", Name = "source_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/sequence_id", Name = "source_sequence_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/etag", Name = "source_etag", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/sha1", Name = "source_sha1", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/item_status", Name = "source_item_status", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/synced", Name = "source_synced", Type = eDataType.BOOL },
                new SelectorXPath { XPath = "source/created_at", Name = "source_created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "source/modified_at", Name = "source_modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "source/trashed_at", Name = "source_trashed_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "source/purged_at", Name = "source_purged_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "source/description", Name = "source_description", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/size", Name = "source_size", Type = eDataType.INT },
                new SelectorXPath { XPath = "source/folder_upload_email", Name = "source_folder_upload_email", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/content_created_at", Name = "source_content_created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "source/content_modified_at", Name = "source_content_modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "source/created_by/id", Name = "source_created_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/created_by/type", Name = "source_created_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/created_by/name", Name = "source_created_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/created_by/login", Name = "source_created_by_login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/modified_by/id", Name = "source_modified_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/modified_by/type", Name = "source_modified_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/modified_by/name", Name = "source_modified_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/modified_by/login", Name = "source_modified_by_login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/owned_by/id", Name = "source_owned_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/owned_by/type", Name = "source_owned_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/owned_by/name", Name = "source_owned_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/owned_by/login", Name = "source_owned_by_login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/parent/id", Name = "source_parent_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/parent/type", Name = "source_parent_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/parent/name", Name = "source_parent_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/parent/sequence_id", Name = "source_parent_sequence_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/parent/etag", Name = "source_parent_etag", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/file_version/id", Name = "source_file_version_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/file_version/type", Name = "source_file_version_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/file_version/sha1", Name = "source_file_version_sha1", Type = eDataType.STRING },

                new SelectorFunction("source_path")
                {
                    GetValue = ConcatenatePaths("source/path_collection/entries", "name"),
                    Type = eDataType.STRING
                }
            }.
            Concat(BuildSharedLinks("source/", "source_"))
            .ToList();


            // The source object here uses other field names than in user events, such as item_id,
            // folder_name, group_id and user_email. So two tables can share a column name like
            // source_id while drawing on different response shapes. type and event_type are kept
            // as separate columns. created_at is the only date, and additional_details is
            // flattened the same way as the other nested objects. There is no shared-link block or
            // function selector, so a plain list is enough.
            Box_enterpriseEvents = new List<Selector>
            {
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "event_id", Name = "event_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "event_type", Name = "event_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "session_id", Name = "session_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/item_id", Name = "source_item_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/item_type", Name = "source_item_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/item_name", Name = "source_item_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/login", Name = "source_login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/id", Name = "source_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/type", Name = "source_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/name", Name = "source_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/folder_id", Name = "source_folder_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/folder_name", Name = "source_folder_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/group_id", Name = "source_group_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/group_name", Name = "source_group_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/user_id", Name = "source_user_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/user_name", Name = "source_user_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/user_email", Name = "source_user_email", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/parent/id", Name = "source_parent_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/parent/type", Name = "source_parent_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "source/parent/name", Name = "source_parent_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "ip_address", Name = "ip_address", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "created_by/id", Name = "created_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/type", Name = "created_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/name", Name = "created_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_by/login", Name = "created_by_login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "accessible_by/id", Name = "accessible_by_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "accessible_by/type", Name = "accessible_by_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "accessible_by/name", Name = "accessible_by_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "accessible_by/login", Name = "accessible_by_login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/type", Name = "additional_details_type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/collab_id", Name = "additional_details_collab_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/ekm_id", Name = "additional_details_ekm_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/service_id", Name = "additional_details_service_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/service_name", Name = "additional_details_service_name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/shared_link_id", Name = "additional_details_shared_link_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/is_performed_by_admin", Name = "additional_details_is_performed_by_admin", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/role", Name = "additional_details_role", Type = eDataType.STRING },
                new SelectorXPath { XPath = "additional_details/version_id", Name = "additional_details_version_id", Type = eDataType.STRING },
            };


            // The first block matches the file info list up to sha1. The content dates then move
            // after the shared-link block, together with the user and parent fields. The extra
            // path_collection columns point plain XPath selectors at the entries collection, for
            // example "path_collection/entries/name" becomes "path_collection_entries_name". The
            // user events list instead reaches its entries names through a SelectorFunction.
            // path_collection_total_count is typed INT.
            Box_searchResults =
                new List<Selector>
                {
                    new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "description", Name = "description", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "size", Name = "size", Type = eDataType.INT },
                    new SelectorXPath { XPath = "item_status", Name = "item_status", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "modified_at", Name = "modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "trashed_at", Name = "trashed_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "purged_at", Name = "purged_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "sequence_id", Name = "sequence_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "etag", Name = "etag", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "sha1", Name = "sha1", Type = eDataType.STRING },
                }.
                Concat(BuildSharedLinks()).
                Concat(new Selector[]
                {
                    new SelectorXPath { XPath = "content_created_at", Name = "content_created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "content_modified_at", Name = "content_modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                    new SelectorXPath { XPath = "created_by/id", Name = "created_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/type", Name = "created_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/name", Name = "created_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "created_by/login", Name = "created_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/id", Name = "modified_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/type", Name = "modified_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/name", Name = "modified_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "modified_by/login", Name = "modified_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/id", Name = "owned_by_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/type", Name = "owned_by_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/name", Name = "owned_by_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "owned_by/login", Name = "owned_by_login", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/id", Name = "parent_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/type", Name = "parent_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/name", Name = "parent_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/sequence_id", Name = "parent_sequence_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "parent/etag", Name = "parent_etag", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "path_collection/total_count", Name = "path_collection_total_count", Type = eDataType.INT },
                    new SelectorXPath { XPath = "path_collection/entries/id", Name = "path_collection_entries_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "path_collection/entries/type", Name = "path_collection_entries_type", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "path_collection/entries/name", Name = "path_collection_entries_name", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "path_collection/entries/sequence_id", Name = "path_collection_entries_sequence_id", Type = eDataType.STRING },
                    new SelectorXPath { XPath = "path_collection/entries/etag", Name = "path_collection_entries_etag", Type = eDataType.STRING },
                }).
                ToList();


            // Every column here is top-level, with no nested paths and no shared links.
            // space_amount, space_used and max_upload_size are INT. created_at and modified_at are
            // DATE with the shared format. login, language, timezone, phone and address are kept
            // as STRING.
            Box_users = new List<Selector>
            {
                new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                
                new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "modified_at", Name = "modified_at", Type = eDataType.DATE, FormatString = DateTimeFormat },
                new SelectorXPath { XPath = "login", Name = "login", Type = eDataType.STRING },
                new SelectorXPath { XPath = "language", Name = "language", Type = eDataType.STRING },
                new SelectorXPath { XPath = "timezone", Name = "timezone", Type = eDataType.STRING },
                new SelectorXPath { XPath = "space_amount", Name = "space_amount", Type = eDataType.INT },
                new SelectorXPath { XPath = "space_used", Name = "space_used", Type = eDataType.INT },
                new SelectorXPath { XPath = "max_upload_size", Name = "max_upload_size", Type = eDataType.INT },
                new SelectorXPath { XPath = "status", Name = "status", Type = eDataType.STRING },
                new SelectorXPath { XPath = "job_title", Name = "job_title", Type = eDataType.STRING },
                new SelectorXPath { XPath = "phone", Name = "phone", Type = eDataType.STRING },
                new SelectorXPath { XPath = "address", Name = "address", Type = eDataType.STRING },
            };


            // This is the smallest schema in the file: only id, type and name are mapped for each
            // group, all as STRING.
            Box_groups = new List<Selector>
            {
                 new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                 new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                 new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
             };


            // Trashed items get identity fields only: id, type, name, sequence_id, etag and sha1.
            // There are no dates, owners or shared links. Any trash timestamps would have to be
            // added here explicitly, with FormatString = DateTimeFormat like the other date
            // columns.
            Box_trashItems = new List<Selector>
            {
                new SelectorXPath { XPath = "id", Name = "id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
                new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
                new SelectorXPath { XPath = "sequence_id", Name = "sequence_id", Type = eDataType.STRING },
                new SelectorXPath { XPath = "etag", Name = "etag", Type = eDataType.STRING },
                new SelectorXPath { XPath = "sha1", Name = "sha1", Type = eDataType.STRING },
            };


            // This must run last, because it reads the list fields assigned above. Run earlier, it
            // would capture whatever those fields held at that moment. Each key comes from nameof,
            // which yields the member's simple name as a compile-time string. For example,
            // nameof(BoxCNST.Methods.ListFilesAndFolders) is "ListFilesAndFolders" whatever value
            // that member holds, so renaming the member changes the key. Each EXT_AddTo call's
            // result feeds the next, linking 13 keys to 13 lists. A new table needs both its list
            // built above and a line here.
            TableToSelector =
                new Dictionary<string, List<Selector>>().
                EXT_AddTo(nameof(BoxCNST.Methods.ListFilesAndFolders), Box_folderItems).
                EXT_AddTo(nameof(BoxCNST.Methods.FolderInfo), Box_folderInfo).
                EXT_AddTo(nameof(BoxCNST.Methods.Collaborations), Box_folderCollaborations).
                EXT_AddTo(nameof(BoxCNST.Methods.FileInfo), Box_fileInfo).
                EXT_AddTo(nameof(BoxCNST.Methods.FileVersions), Box_fileVersions).
                EXT_AddTo(nameof(BoxCNST.Methods.FileComments), Box_fileComments).
                EXT_AddTo(nameof(BoxCNST.Methods.FileTasks), Box_fileTasks).
                EXT_AddTo(nameof(BoxCNST.Methods.UserEvents), Box_userEvents).
                EXT_AddTo(nameof(BoxCNST.Methods.EnterpriseEvents), Box_enterpriseEvents).
                EXT_AddTo(nameof(BoxCNST.Methods.Search), Box_searchResults).
                EXT_AddTo(nameof(BoxCNST.Methods.Users), Box_users).
                EXT_AddTo(nameof(BoxCNST.Methods.Groups), Box_groups).
                EXT_AddTo(nameof(BoxCNST.Methods.Trash), Box_trashItems);
        }
    }
}
