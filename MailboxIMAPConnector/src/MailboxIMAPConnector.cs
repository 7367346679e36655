/*
 * Exposes an IMAP mailbox as a set of tables. The table set declares the connection and query
 * parameters, and each request is routed by table name to a method that opens its own Rebex Imap
 * connection, selects a folder and writes rows back through the request. Parameter values are
 * first copied into a per-request Inputs object, so the handlers work from that copy rather than
 * from the shared parameter fields. Message listing streams envelopes through a callback that
 * builds one row per message, reuses serialised rows from the cache keyed by server, user, folder
 * and UID, and writes rows in batches of 50. It stops the download early by disconnecting once a
 * row limit or cancellation is reached. For Gmail hosts a second connection fetches the Gmail
 * message, thread and label attributes for each message, and whether the host runs integrated
 * changes the default port and SSL setting, the offered parameter sets, the row caps and whether
 * the Gmail columns exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using Rebex;
using Rebex.Mail;
using Rebex.Net;
using Rebex.Mime.Headers;
using Rebex.Security.Certificates;

namespace MailboxIMAPConnector
{
    /// <summary>
    /// Table-based connector over IMAP. The host calls PopulateTableSet to learn the tables and
    /// onRequestTable for each request, and the parameter fields set up in the first are read back
    /// in the second.
    /// </summary>
    public class MailboxIMAPConnector : APIConnectorBase, IUseNonStandardHTTPCalls,
        IAmAnInterfaceWhichCanBeAppliedToAConnector

    {
        /// <summary>
        /// Key passed with every tracked API call so that calls are grouped under IMAP, with the
        /// second ExtraInfo value naming the operation.
        /// </summary>
        private const string TrackKey = "IMAP";
        /// <summary>
        /// Default folder name. SafeFolderName upper-cases any case-insensitive match of it before
        /// the name is sent to the server.
        /// </summary>
        private const string Inbox = "Inbox";
        /// <summary>
        /// Marker used both as the Status column text for a failed row and as the value
        /// SafeGetGmailIds returns on failure, which PopulateEmail compares against to flag the
        /// row.
        /// </summary>
        private const string Error = "ERROR";
        /// <summary>
        /// Number of rows ProcessMessage accumulates before the partial table is written and
        /// cleared, which keeps memory bounded for large folders.
        /// </summary>
        private const int MessagesInFolderBatchSize = 50;
        /// <summary>
        /// Hard row cap in integrated mode. It is enforced both in GetMessageCount and inside
        /// ProcessMessage, and is also used as the MaxNoEmails maximum.
        /// </summary>
        private const int MaxEmailsIntegrated = 100000;

        /// <summary>
        /// Schema used outside integrated mode. It is identical to Cols except for the three gmail
        /// columns placed before Status, which CreateRow fills only when IncludeGmailIds is true.
        /// </summary>
        public static readonly string[] ColsWithGmailIds =
        {
            "id",
            "UID",
            "UID_validity",
            "UID_id",
            "inReplyTo",
            "folder",
            "to",
            "cc",
            "bcc",
            "from",
            "subject",
            "sentLocalTime",
            "sentOriginalTime",
            "sentUniversalTime",
            "text",
            "html",
            "size",
            "flags",
            "seen",
            "attachments",
            "gmailMessageId",
            "gmailThreadId",
            "gmailLabels",
            "Status"
        };

        /// <summary>
        /// Schema used in integrated mode, without the Gmail columns; CreateRow writes the Gmail
        /// columns only when the schema from GetColumns contains them.
        /// </summary>
        public static readonly string[] Cols =
        {
            "id",
            "UID",
            "UID_validity",
            "UID_id",
            "inReplyTo",
            "folder",
            "to",
            "cc",
            "bcc",
            "from",
            "subject",
            "sentLocalTime",
            "sentOriginalTime",
            "sentUniversalTime",
            "text",
            "html",
            "size",
            "flags",
            "seen",
            "attachments",
            "Status"
        };

        /// <summary>
        /// Format used to turn the sent times into text in CreateRow. GetAdditionalFields relies on
        /// the date and time sitting at fixed positions in that text.
        /// </summary>
        private static readonly string DateFormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING;

        /// <summary>
        /// Shared type info that marks a text column as a DateTime written in DateFormatString.
        /// </summary>
        private static readonly DataTypeInfo DateDataTypeInfo = new DataTypeInfo
        {
            DataType = eDataType.DateTime,
            DateFormat = DateFormatString
        };

        /// <summary>
        /// Maps the three sent-time columns to their date type. SetKnownColumnTypes applies it to
        /// new tables, and GetAdditionalFields uses it to choose which columns get derived date
        /// fields.
        /// </summary>
        private static readonly Dictionary<string, DataTypeInfo> ColToDataTypeInfo =
            new Dictionary<string, DataTypeInfo>
            {
                {"sentLocalTime", DateDataTypeInfo},
                {"sentOriginalTime", DateDataTypeInfo},
                {"sentUniversalTime", DateDataTypeInfo}
            };

        // cache version
        private const int CACHE_VERSION = 2;

        // fields
        private ParameterSimple pUser;
        /// <summary>
        /// Parameter definitions are created in PopulateTableSet and read back through the table
        /// set's thread-safe update in onRequestTable.
        /// </summary>
        private ParameterSimple pPwd;
        private ParameterSimple pPort;
        private ParameterSimple pServer;
        private ParameterSimple pSSL;
        /// <summary>
        /// Plain IMAP port, used as the Port default outside integrated mode.
        /// </summary>
        private static readonly int defaultPort = 143;
        /// <summary>
        /// Implicit-TLS IMAP port, used in integrated mode, where SSL defaults to true and no Port
        /// parameter is offered.
        /// </summary>
        private static readonly int defaultPortIntegrated = 993;
        private ParameterSimple pMaxEmails;
        private ParameterSimple pSince;
        private ParameterSimple pBefore;
        private ParameterSimple pSearch;
        private ParameterSimple pUnreadOnly;
        private ParameterSimple pFolder;
        private ParameterSimple pMessageId;
        private ParameterSimple pMessageIds;
        private ParameterSimple pTargetPath;
        private ParameterSimple pAttachmentFileName;
        private ParameterSimple pIgnoreClientCertificateErrors;

        /// <summary>
        /// Resolved on every call, so the server label, the Port default and the CurrentValueAsInt
        /// fallback all agree with the current host mode.
        /// </summary>
        private int DefaultPort => HostServices.Environment.IsRunningIntegratedInSense ? defaultPortIntegrated : defaultPort;

        /// <summary>
        /// One parser instance shared by all requests. Its ParseSingleValue and ParseValues methods
        /// are passed to SafeGetGmailIds as delegates.
        /// </summary>
        private static readonly GmailImapExtensions _gmailImapExtensions = new GmailImapExtensions();

        public override string Name => "Garvovex Mailbox IMAP Connector";

        /// <summary>
        /// True because MessagesInFolder stores each fully built email under a cache key and reads
        /// it back on later runs.
        /// </summary>
        public override bool NeedCache => true;

        public override string HelpUrl => ConvertHelpIdToURL("helpid:MailboxIMAP_connector");

        /// <summary>
        /// Declares every parameter, the parameter sets that carry the connection settings, and
        /// each table with its required and optional extras.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            // Licensing.Key is a static property, so setting it here applies to every Imap object
            // the connector creates later.
            Licensing.Key = CONSTS.REBEX_KEY;

            #region parameters

            // set up parameters
            pServer = new ParameterSimple("Server")
            {
                Label = HostServices.Environment.IsRunningIntegratedInSense ? $"Server (port={DefaultPort})" : "Server",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                IsConnectionParam = true
            };

            // The localhost-blocking rule is attached whenever the connector runs integrated or
            // the environment disallows localhost access.
            if (HostServices.Environment.IsRunningIntegratedInSense || !HostServices.Environment.AllowLocalHostAccess)
            {
                pServer.AddValidationRule(new BlockLocalhostNameValidationRule());
            }

            // SSL defaults to true in integrated mode, matching the 993 default port. Elsewhere it
            // defaults to false, matching port 143.
            pSSL = new ParameterSimple("SSL")
            {
                Label = "Use SSL",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.Boolean,
                DefaultValue = HostServices.Environment.IsRunningIntegratedInSense ? true.ToString() : false.ToString(),
                InitialUIValue = HostServices.Environment.IsRunningIntegratedInSense ? true.ToString() : false.ToString(),
                IsConnectionParam = true
            };

            // The default is DefaultPort, and onRequestTable also falls back to it when no value
            // is given.
            pPort = new ParameterSimple("Port")
            {
                Label = "Port",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.Integer,
                DefaultValue = DefaultPort.ToString(),
                AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.OnlyIfParameterSetIsConfigured,
                IsConnectionParam = true
            };

            pUser = new ParameterSimple("Username")
            {
                Label = "Username",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                IsConnectionParam = true
            };

            // Stored encrypted. On the desktop, onRequestTable may replace its value with an
            // unencrypted query value.
            pPwd = new ParameterSimple("Password")
            {
                Label = "Password",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Password,
                Encrypted = true,
                IsConnectionParam = true
            };

            // When true outside integrated mode, Connect hooks ValidateCertificateIgnoreSelfSigned
            // into certificate validation. Integrated mode ignores this setting.
            pIgnoreClientCertificateErrors = new ParameterSimple("ignoreClientCertificateErrors")
            {
                Label = "Allow Self Signed Client Certificate",
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString(),
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.Boolean,
                Notes = "You might wish to check this if you are receiving an 'The remote certificate is invalid according to the validation procedure' error or other certificate related error as long as you are sure you are connecting with the correct server.",
                IsConnectionParam = true
            };

            // Blank means no user limit, because GetMessageCount and ProcessMessage treat a null
            // value as unlimited, apart from the integrated cap.
            pMaxEmails = new ParameterSimple("MaxNoEmails")
            {
                Label = "Max Number Of Emails",
                Notes = "Leave blank to return all emails.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Integer,
                Minimum = 1,
                AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.OnlyIfParameterSetIsConfigured
            };

            // In integrated mode the upper bound becomes MaxEmailsIntegrated, and the note states
            // what blank means there.
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                pMaxEmails.Notes = $"Leave blank to return up to {MaxEmailsIntegrated} emails.";
                pMaxEmails.Maximum = MaxEmailsIntegrated;
            }

            pSince = new ParameterSimple("Since")
            {
                Label = "Since Date",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Date
            };

            pBefore = new ParameterSimple("Before")
            {
                Label = "Before Date",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Date
            };

            // ValidateStartDate is given pSince, so Before is checked relative to Since.
            pBefore.AddValidationRule(new ValidateStartDate(pSince));

            // Feeds a Subject search in MessagesInFolder. Any non-empty value switches listing
            // from the whole folder to search results.
            pSearch = new ParameterSimple("Search")
            {
                Label = "Search Query",
                Notes = "Search for emails with the specified query in the email subject.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            pUnreadOnly = new ParameterSimple("UnreadOnly")
            {
                Label = "Unread only",
                Notes = "Return unread emails only.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Boolean
            };

            // Defaults to Inbox, and SelectFolder also substitutes Inbox when the value is empty.
            pFolder = new ParameterSimple("Folder")
            {
                Label = "Folder",
                Notes = "Get valid values from Folders table.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                DefaultValue = Inbox
            };

            // A single UID, as shown in the UID column, passed directly to GetMessageInfo and
            // GetMailMessage.
            pMessageId = new ParameterSimple("MessageID")
            {
                Label = "Message UID",
                Notes = "This should be the value from the UID column.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            // Comma-separated UIDs for the mark-as-read and mark-as-unread tables. MarkMessagesAs
            // splits them, trims them and drops empty entries.
            pMessageIds = new ParameterSimple("MessageIDs")
            {
                Label = "Message UIDs",
                Notes = "This should be comma separated value(s) from the UID column.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            pMessageIds.AddValidationRule(new LengthValidationRule(50000));
            pMessageIds.AddValidationRule(new CommaSeparatedListValidationRule(5000));

            // Full file path for MessageDownloadAttachment, checked by the host's path permission
            // checker before the attachment is saved.
            pTargetPath = new ParameterSimple("TargetPath")
            {
                Label = "Target Path (including filename)",
                Notes = $"Include the full path and file name. Note that {CONSTS.ProductName} should have write file permissions to this location.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            pAttachmentFileName = new ParameterSimple("AttachmentFileName")
            {
                Label = "Attachment FileName",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            #endregion parameters

            #region parameter sets

            // Outside integrated mode the connection settings come as four sets, with SSL, port
            // and certificate handling optional. Integrated mode offers one required set of
            // server, user and password, so SSL and port fall back to their defaults.
            var parameterSets = (!HostServices.Environment.IsRunningIntegratedInSense
                    ? new ParameterSet[]
                    {
                        ParameterSetCreator.Required(pServer),
                        ParameterSetCreator.Optional(pSSL, pPort),
                        ParameterSetCreator.Required(pUser, pPwd),
                        ParameterSetCreator.Optional(pIgnoreClientCertificateErrors)
                    }
                    : new ParameterSet[]
                    {
                        ParameterSetCreator.Required(pServer, pUser, pPwd) // No SSL/port support
                    })
                .ToArray();

            #endregion parameter sets

            #region tables

            #region connection

            // Connection check table. For this table onRequestTable only connects, logs in and
            // disposes the connection.
            ts.AddTableDefinition("CanAuthenticate")
                .AddParameterSets(parameterSets)
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            #endregion connection

            #region folders

            // Needs only the connection settings. Folders lists every folder the server reports
            // and reads the counts of the selectable ones.
            ts.AddTableDefinition("Folders")
                .AddParameterSets(parameterSets);

            #endregion folders

            #region messages

            // Main listing table. Its schema depends on the host mode through GetColumns, and
            // duplicate column names throw.
            ts.AddTableDefinition("MessagesInFolder")
                .AddParameterSets(parameterSets)
                .AsOptional(pFolder, pMaxEmails, pSearch, pSince, pBefore, pUnreadOnly)
                .SetSchema(GetColumns(), eSchemaErrorMode.ThrowOnDuplicates, eSchemaColumnMode.AllColumnsCanOccurInAnyUsage)
                .SetNotes(HostServices.Environment.IsRunningIntegratedInSense 
                          ? $"This will return a maximum of {MaxEmailsIntegrated} results."
                          : "");

            // Both marking tables share MarkMessagesAs and differ only in whether they add or
            // remove the Seen flag.
            ts.AddTableDefinition("MarkMessagesAsRead")
                .AddParameterSets(parameterSets)
                .AsOptional(pFolder)
                .AsRequired(pMessageIds)
                .SetNotes("This table will not error if a message is already set to read/seen.");

            ts.AddTableDefinition("MarkMessagesAsUnread")
                .AddParameterSets(parameterSets)
                .AsOptional(pFolder)
                .AsRequired(pMessageIds)
                .SetNotes("This table will not error if a message is already set to unread.");

            #endregion messages

            #region attachments

            // Lists the file name and media type of each attachment of one message, looked up by
            // UID in the chosen folder.
            ts.AddTableDefinition("MessageAttachments")
                .AddParameterSets(parameterSets)
                .AsOptional(pFolder)
                .AsRequired(pMessageId);

            #endregion attachments

            #region message headers

            // Returns the raw header lines of one message, fetched without downloading its body.
            ts.AddTableDefinition("MessageHeaders")
                .AddParameterSets(parameterSets)
                .AsOptional(pFolder)
                .AsRequired(pMessageId);

            #endregion message headers

            #region download attachments

            // Saves one attachment to disk, so the table requires file system access. The result
            // is a one-row Status table.
            ts.AddTableDefinition("MessageDownloadAttachment")
                .AddParameterSets(parameterSets)
                .AsOptional(pFolder)
                .AsRequired(pMessageId, pAttachmentFileName, pTargetPath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.CanReadWriteFileSystem);

            // Raw tables that return the matched attachment's content as text or as a binary
            // stream instead of rows.
            ts.AddTableDefinition("MessageGetAttachmentAsText")
                .AddParameterSets(parameterSets)
                .AsOptional(pFolder)
                .AsRequired(pMessageId, pAttachmentFileName)
                .SetIsRaw(TableDefinition.eRawDataType.CSV);

            ts.AddTableDefinition("MessageGetAttachmentAsBinary")
                .AddParameterSets(parameterSets)
                .AsOptional(pFolder)
                .AsRequired(pMessageId, pAttachmentFileName)
                .SetIsRaw(TableDefinition.eRawDataType.OctetStream);

            #endregion download attachments

            #endregion tables
        }

        /// <summary>
        /// The Gmail columns and the second Gmail connection exist only outside integrated mode.
        /// </summary>
        private bool IncludeGmailIds => !this.HostServices.Environment.IsRunningIntegratedInSense;

        /// <summary>
        /// Picks the schema that matches IncludeGmailIds, so the table created in MessagesInFolder
        /// and the columns CreateRow fills stay in step.
        /// </summary>
        private string[] GetColumns()
        {
            if (!this.IncludeGmailIds)
            {
                return Cols;
            }

            return ColsWithGmailIds;
        }

        /// <summary>
        /// Runs once per request. It snapshots the parameters, applies the desktop password
        /// override, then dispatches on the table name; unknown names throw.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            // Per-request copy of the parameter values, so the handlers below never read the
            // shared parameter objects.
            var i = new Inputs();

            // reads parameter variables from request and saves them to local Inputs object
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.server = pServer.CurrentValue;
                i.ssl = pSSL.CurrentValueAsBool();
                // Falls back to DefaultPort when no port value is present: 993 in integrated mode,
                // 143 otherwise.
                i.port = pPort.CurrentValueAsInt(DefaultPort);
                i.user = pUser.CurrentValue;
                i.pwd = pPwd.CurrentValue;
                i.ignoreClientCertificateErrors = pIgnoreClientCertificateErrors.CurrentValueAsBool();

                i.folder = pFolder.CurrentValue;
                i.since = pSince.CurrentValueAsDate();
                i.before = pBefore.CurrentValueAsDate();
                // Null when blank, which means no user-set limit.
                i.maxEmails = pMaxEmails.CurrentValueAsInt();
                i.messageId = pMessageId.CurrentValue;
                i.messageIds = pMessageIds.CurrentValue;
                i.searchQuery = pSearch.CurrentValue;
                i.unreadOnly = pUnreadOnly.CurrentValueAsBool();
                i.attachmentFileName = pAttachmentFileName.CurrentValue;
                i.targetPath = pTargetPath.CurrentValue;
            });

            // On the desktop outside integrated mode, a non-empty PasswordUnencrypted query value
            // replaces the password read from the encrypted parameter.
            if (!HostServices.Environment.IsRunningIntegratedInSense
                && r.Environment == eEnvironment.Desktop
                && !string.IsNullOrEmpty(r.QueryParams["PasswordUnencrypted"]))
            {
                i.pwd = r.QueryParams["PasswordUnencrypted"];
            }

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    // Connect throws an APIConnectorException when connecting or logging in fails.
                    // On success the connection is disposed straight away and null is returned.
                    this.WriteStandardAuthTable(r, () => { using (Connect(i, r)) { } return null; });
                    break;
                case "Folders":
                    Folders(i, r);
                    break;
                case "MessagesInFolder":
                    MessagesInFolder(i, r);
                    break;
                case "MarkMessagesAsRead":
                    MarkMessagesAsRead(i, r);
                    break;
                case "MarkMessagesAsUnread":
                    MarkMessagesAsUnread(i, r);
                    break;
                case "MessageAttachments":
                    // Each attachment table fetches the whole message through
                    // GetMessageAttachments, on its own connection, before writing rows or
                    // matching by file name.
                    WriteAttachmentsTable(GetMessageAttachments(i, r), r);
                    break;
                case "MessageHeaders":
                    WriteHeadersTable(GetMessageHeaders(i, r), r);
                    break;
                case "MessageDownloadAttachment":
                    MessageDownloadAttachment(i, r, GetMessageAttachments(i, r));
                    break;
                case "MessageGetAttachmentAsText":
                    MessageDownloadAttachmentAsText(i, r, GetMessageAttachments(i, r));
                    break;
                case "MessageGetAttachmentAsBinary":
                    MessageDownloadAttachmentAsBinary(i, r, GetMessageAttachments(i, r));
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Builds an Imap client, applies logging, proxy and certificate options, connects with
        /// implicit TLS or none, logs in, then sets peeking and the timeout. The caller owns the
        /// result and must dispose it.
        /// </summary>
        private Imap Connect(Inputs i, RequestPackage r)
        {
            try
            {
                var imap = new Imap();

                // Protocol logging happens only at trace level and never in integrated mode.
                if (Logger.Level == eLogLevel.Trace && !this.HostServices.Environment.IsRunningIntegratedInSense)
                {
                    imap.LogWriter = new RebexLogger(Logger);
                }

                if (HostServices.Environment.IsProxyEnabled)
                {
                    // SetProxy maps the host's proxy settings onto an HTTP CONNECT tunnel.
                    SetProxy(imap.Proxy, HostServices.Environment.ProxyConfig);
                }

                if (!this.HostServices.Environment.IsRunningIntegratedInSense)
                {
                    // Relaxed certificate checking is opt-in and applies only outside integrated
                    // mode; otherwise the library's own validation applies.
                    if (i.ignoreClientCertificateErrors)
                    {
                        imap.ValidatingCertificate += ValidateCertificateIgnoreSelfSigned;
                    }
                }

                // Set before Connect and Login, so the whole session uses UTF-8.
                imap.Encoding = Encoding.UTF8;
                // SSL on means implicit TLS from the first byte, matching port 993. SSL off means
                // an unencrypted session.
                var ssl = SslMode.None;
                if (i.ssl)
                {
                    ssl = SslMode.Implicit;
                }

                // Connect and Login are tracked as separate API calls under the table name.
                TrackAPICall(() => imap.Connect(i.server, i.port, ssl), TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "Connect")));
                TrackAPICall(() => imap.Login(i.user, i.pwd), TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "Login")));
                imap.Settings.UsePeekForGetMessage = true; // avoid marking messages as read as side-effect of other operations
                imap.Timeout = 10 * 60 * 1000; // 10 minutes

                return imap;
            }
            catch (Exception e)
            {
                // Any failure, including one during client setup, becomes an APIConnectorException
                // that carries the original message.
                throw new APIConnectorException($"Error connecting to IMAP server ({e.Message})", this);
            }
        }

        /// <summary>
        /// For whatever reason inbox only works when passed uppercase.
        /// </summary>
        private static string SafeFolderName(string folder)
        {
            // Only an exact case-insensitive match changes. For example, "inbox" or "Inbox"
            // becomes "INBOX", while "Inbox/Sub" or null passes through unchanged.
            if (!string.IsNullOrEmpty(folder) && folder.Equals(Inbox, StringComparison.InvariantCultureIgnoreCase))
            {
                folder = folder.ToUpperInvariant();
            }

            return folder;
        }

        /// <summary>
        /// Writes one row per selectable folder with its total and unseen counts, each read by a
        /// separate GetFolderInfo call.
        /// </summary>
        private void Folders(Inputs i, RequestPackage r)
        {
            using var dt = new DataTable();
            dt.Columns.Add("Name");
            // The count columns are typed as object and tagged as integers for the host.
            dt.Columns.Add("MessageCount", typeof(object)).EXT_SetDataColumnTag(eDataType.Integer, null);
            dt.Columns.Add("UnreadMessageCount", typeof(object)).EXT_SetDataColumnTag(eDataType.Integer, null);

            r.Progress.Set(0, 0, "Getting all folders");

            using (var impap = Connect(i, r))
            {
                // subscriptons don't seem to be supported in iCloud, but are supported in gmail
                // so all folders are listed here
                var folderList = TrackAPICall(() => impap.GetFolderList("", ImapFolderListMode.All, true),
                    TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetFolderList")));

                var index = 0;
                foreach (var folder in folderList)
                {
                    // Non-selectable folders are skipped, since counts are read only for folders
                    // that can be opened.
                    if (folder.IsSelectable)
                    {
                        // The name goes through SafeFolderName for the lookup, but the row keeps
                        // the server's spelling.
                        var info = impap.GetFolderInfo(SafeFolderName(folder.Name));
                        dt.Rows.Add(folder.Name, info.TotalMessageCount, info.NotSeenMessageCount);
                        index++;
                        // The progress total is the full list count, including skipped
                        // non-selectable folders.
                        r.Progress.Set(folderList.Count, index, $"Processed {index} of {folderList.Count} folders.");
                        if (r.Progress.Cancelled)
                        {
                            // On cancel the loop stops, and the rows gathered so far are still
                            // written.
                            break;
                        }
                    }
                }
            }

            // WriteSingle sends the table in one piece, unlike the batched writes in
            // MessagesInFolder.
            r.WriteSingle(dt);
        }

        /// <summary>
        /// Lists messages from one folder. It builds IMAP search criteria from the optional inputs,
        /// works out how many messages to download, streams envelopes through a callback that fills
        /// rows, and writes the remaining rows at the end.
        /// </summary>
        private void MessagesInFolder(Inputs inputs, RequestPackage r)
        {
            using var dt = this.DataHelper.CreateEmptyDataTable(GetColumns());
            // Marks the sent-time columns as dates before any rows are added.
            this.DataHelper.SetKnownColumnTypes(dt, ColToDataTypeInfo);

            Imap imap = Connect(inputs, r);

            // A second session is used for the Gmail attributes because the main session is
            // occupied with the streaming GetMessages call while the callback runs. Both sessions
            // select the same folder, so their sequence numbers match.
            Imap gmailImap = null;
            if (this.IncludeGmailIds && inputs.IsGmailServer)
            {
                gmailImap = Connect(inputs, r);
                SelectFolder(gmailImap, inputs, r, readOnly: true);
            }

            try
            {
                SelectFolder(imap, inputs, r, readOnly: true);

                var searchParameters = new List<ImapSearchParameter>();

                if (!string.IsNullOrEmpty(inputs.searchQuery))
                {
                    var p = ImapSearchParameter.Subject(inputs.searchQuery);
                    searchParameters.Add(p);
                }

                // The date filters map onto one Sent range. With only Since, the range ends at
                // tomorrow so today's mail is included; with only Before, it starts at
                // DateTime.MinValue.
                if (inputs.before != null && inputs.since != null)
                {
                    searchParameters.Add(ImapSearchParameter.Sent(inputs.since.Value, inputs.before.Value));
                }
                else if (inputs.since != null)
                {
                    searchParameters.Add(ImapSearchParameter.Sent(inputs.since.Value, DateTime.Today.AddDays(1)));
                }
                else if (inputs.before != null)
                {
                    searchParameters.Add(ImapSearchParameter.Sent(DateTime.MinValue, inputs.before.Value));
                }

                // Unread-only adds the NotSeen criterion, which is combined with the others in a
                // single Search call.
                if (inputs.unreadOnly)
                {
                    searchParameters.Add(ImapSearchParameter.NotSeen);
                }

                // Previews in integrated mode are capped at the preview row limit, which replaces
                // any larger user value.
                if (r.Environment == eEnvironment.Preview && HostServices.Environment.IsRunningIntegratedInSense)
                {
                    inputs.maxEmails = inputs.maxEmails != null
                        ? Math.Min(CONSTS.SENSE_PREVIEW_ROW_LIMIT, inputs.maxEmails.Value)
                        : CONSTS.SENSE_PREVIEW_ROW_LIMIT;
                }

                ImapMessageCollection messages;
                var numMessages = 0;
                ImapMessageSet messageSet = ImapMessageSet.All;

                // With criteria, only the first numMessages UIDs of the search result are fetched.
                // Without criteria the whole folder is requested, and the limit is enforced by the
                // callback stopping early.
                if (searchParameters.Count > 0)
                {
                    r.Progress.Set(0, 0, "Searching " + inputs.folder + "...");
                    messages = TrackAPICall(() => imap.Search(searchParameters.ToArray()), TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "Search")));
                    numMessages = GetMessageCount(inputs.maxEmails, messages.Count);
                    messageSet = GetMessageSet(messages, numMessages);
                }
                else
                {
                    r.Progress.Set(0, 0, "Checking " + inputs.folder + "...");
                    // Total taken from the folder selection, used for progress and for the count
                    // limit.
                    var totalMessageCount = imap.CurrentFolder.TotalMessageCount;
                    numMessages = GetMessageCount(inputs.maxEmails, totalMessageCount);
                    messageSet = ImapMessageSet.All;
                }

                r.Progress.Set(numMessages, 0, $"Downloading {numMessages} emails from {inputs.folder}...");

                var messageIndex = 0;
                var fromCache = 0;
                var complete = false;
                var forceDisconnect = false;
                // Runs once per fetched envelope. Once ProcessMessage returns false, it sets
                // complete so later callbacks are ignored, and it disconnects if the session is
                // still mid-command, which aborts the rest of the transfer.
                Action<ImapMessage> messageReceiver = (ImapMessage message) =>
                {
                    if (!complete)
                    {
                        messageIndex++;
                        if (!ProcessMessage(
                            inputs, r, message.Info, gmailImap, 
                            dt, numMessages, messageIndex, ref fromCache,
                            (dummy) => message.ToMailMessage()))
                        {
                            // Disconnecting makes GetMessages fail with an ImapException, and
                            // forceDisconnect marks that failure as expected so the catch below
                            // swallows it.
                            if (imap.IsBusy)
                            {
                                forceDisconnect = true;
                                imap.Disconnect();
                            }

                            complete = true;
                        }
                    }
                };

                try
                {
                    // ImapListFields.Envelope limits what the server sends for each message. The
                    // getMessage delegate converts the received ImapMessage with ToMailMessage and
                    // ignores its argument.
                    TrackAPICall(() => imap.GetMessages(messageSet, ImapListFields.Envelope, messageReceiver),
                        TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetMessages")));
                }
                catch (ImapException) when (forceDisconnect)
                {
                }

                this.Logger.Trace(this, $"Got {messageIndex} of {numMessages} messages ({fromCache} from cache).");
            }
            catch (Exception e)
            {
                // Any other failure, including one from search or folder selection, is rethrown
                // with its message. Both connections are still disposed in finally.
                throw new APIConnectorException($"Error getting messages ({e.Message})", this);
            }
            finally
            {
                imap.Dispose();
                gmailImap?.Dispose();
            }

            // Writes the rows left over after the last batch of 50. When an error was rethrown,
            // nothing more is written.
            r.Write(dt);
        }

        /// <summary>
        /// Applies the user limit first, then the integrated cap. For example, maxEmails 20 with
        /// 500 matches gives 20, and no limit with 150000 messages in integrated mode gives 100000.
        /// </summary>
        private int GetMessageCount(int? maxEmails, int messageCount)
        {
            if (maxEmails != null && maxEmails < messageCount)
            {
                messageCount = maxEmails.Value;
            }

            if (HostServices.Environment.IsRunningIntegratedInSense && MaxEmailsIntegrated < messageCount)
            {
                messageCount = MaxEmailsIntegrated;
            }

            return messageCount;
        }

        /// <summary>
        /// Keeps the first count search results in the order returned and builds a set of their
        /// unique IDs. With count 50 and 120 results, only 50 UIDs are fetched.
        /// </summary>
        private static ImapMessageSet GetMessageSet(ImapMessageCollection messages, int count)
        {
            var messageInfos = messages.ToList();

            if (count < messageInfos.Count)
            {
                messageInfos = messageInfos.Take(count).ToList();
            }

            var uniqueIds = new List<string>();
            messageInfos.ForEach(message => uniqueIds.Add(message.UniqueId));

            return new ImapMessageSet(uniqueIds.ToArray());
        }

        /// <summary>
        /// Turns one envelope into a table row, using the cache when it can. Returns true to keep
        /// receiving messages, and false to stop on cancel or when a limit is reached.
        /// </summary>
        private bool ProcessMessage(
            Inputs inputs, RequestPackage r,
            ImapMessageInfo messageInfo,
            Imap gmailImap,
            DataTable dt, int numMessages, int messageIndex, ref int fromCache,
            Func<int, MailMessage> getMessage)
        {
            var uid = messageInfo.UniqueId;
            // A message without a UID gets no row and is not cached, but it still counts in
            // messageIndex, and the limit checks below are skipped for it.
            if (string.IsNullOrEmpty(uid))
            {
                this.Logger.Warn(this, $"No UID found for {messageInfo.SequenceNumber}");
                return true;
            }

            // Trace and progress updates happen only on every 100th message.
            if (messageIndex % 100 == 0)
            {
                this.Logger.Trace(this, $"About to process email {messageIndex}, uid = {uid}");
            }

            string uidValidity = null;
            string uidIdParsed = null;
            // A unique ID that parses splits into the UID validity and the UID within it. These
            // form the last two cache key parts and fill the UID_validity and UID_id columns;
            // otherwise both stay null and show as N/A.
            if (ImapMessageSet.ParseUniqueId(uid, out var part1, out var part2))
            {
                uidValidity = part1.ToString();
                uidIdParsed = part2.ToString();
            }

            Email email = null;
            var hasError = false;
            try
            {
                var cacheKey = GetCacheKey(inputs.server, inputs.user, inputs.folder, uidValidity, uidIdParsed);
                // An invalid key skips the cache in both directions, so the message is rebuilt
                // from the server on every run.
                var cached = cacheKey.IsValid ? this.Cache.GetFromCache(cacheKey.Key) : null;

                if (!string.IsNullOrEmpty(cached))
                {
                    // A cache hit restores the stored Email and skips all server work for it,
                    // including the Gmail attribute fetches. Flags and seen still come from the
                    // live envelope in CreateRow.
                    email = Email.Get(cached);
                    fromCache++;
                }
                else
                {
                    email = new Email();
                    hasError = PopulateEmail(email, inputs, r, messageInfo, gmailImap, messageIndex, getMessage, uid);
                    // Only error-free results are cached, so a message that failed is retried on
                    // the next run instead of being served again as ERROR.
                    if (cacheKey.IsValid && !hasError)
                    {
                        this.Cache.SaveToCache(cacheKey.Key, email.Serialise());
                    }
                }
            }
            catch (Exception e)
            {
                // The row is still added below, marked with Status ERROR.
                this.Logger.Error(this, e, $"Error processing message number {messageIndex} (id = {uid})");
                hasError = true;
            }

            if (messageIndex % 100 == 0)
            {
                r.Progress.Set(numMessages, messageIndex, $"Downloaded {messageIndex} of {numMessages} emails from {inputs.folder} ({fromCache} retrieved from cache)");
            }

            // Cancellation is checked before the row is added, so the message being processed at
            // that moment gets no row.
            if (r.Progress.Cancelled)
            {
                return false;
            }

            // add row to datatable
            var row = CreateRow(inputs, messageInfo, dt, email, uidValidity ?? "N/A", uidIdParsed ?? "N/A", hasError);
            dt.Rows.Add(row);
            // Every 50 rows the partial table is written and cleared, and MessagesInFolder writes
            // whatever is left at the end.
            if (dt.Rows.Count >= MessagesInFolderBatchSize)
            {
                r.Write(dt);
                dt.Rows.Clear();
            }

            // With maxEmails 3, the third processed message adds its row and then returns false
            // here, which ends the fetch.
            if (inputs.maxEmails != null && messageIndex >= inputs.maxEmails)
            {
                return false;
            }

            // In integrated mode the 100000th message stops the fetch even when no user limit was
            // set.
            if (HostServices.Environment.IsRunningIntegratedInSense && MaxEmailsIntegrated <= messageIndex)
            {
                this.Logger.Warn(this, $"Limited to {messageIndex} results.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills an Email from the envelope, the optional Gmail attributes and the message body.
        /// Returns true when something failed badly enough to mark the row as an error.
        /// </summary>
        private bool PopulateEmail(
            Email email,
            Inputs inputs, RequestPackage r, ImapMessageInfo messageInfo, Imap gmailImap, int messageIndex,
            Func<int, MailMessage> getMessage, string uid)
        {
            bool hasError = false;
            email.InReplyTo = messageInfo.InReplyTo.ToString();

            if (this.IncludeGmailIds && inputs.IsGmailServer)
            {
                // Three separate FETCH round trips per message on the Gmail session. Any of them
                // returning the ERROR marker flags the row.
                email.GmailMessageId = SafeGetGmailIds(gmailImap, messageInfo.SequenceNumber, r.TableName, 
                    messageIndex, uid, _gmailImapExtensions.ParseSingleValue, "X-GM-MSGID");
                email.GmailThreadId = SafeGetGmailIds(gmailImap, messageInfo.SequenceNumber, r.TableName, 
                    messageIndex, uid, _gmailImapExtensions.ParseSingleValue, "X-GM-THRID");
                email.GmailLabels = SafeGetGmailIds(gmailImap, messageInfo.SequenceNumber, r.TableName, 
                    messageIndex, uid, _gmailImapExtensions.ParseValues, "X-GM-LABELS");
                hasError = (email.GmailMessageId == Error ||
                             email.GmailThreadId == Error ||
                             email.GmailLabels == Error);
            }

            email.Uid = uid;
            // Message-ID may be missing, which leaves the id column null.
            email.Id = messageInfo.MessageId?.ToString();
            email.Subject = messageInfo.Subject;

            // Without a Date header the three time fields keep their Email defaults.
            if (messageInfo.Date != null)
            {
                email.SentLocalTime = messageInfo.Date.LocalTime;
                email.SentOriginalTime = messageInfo.Date.OriginalTime;
                email.SentUniversalTime = messageInfo.Date.UniversalTime;
            }

            email.To = GetRecipients(messageInfo.To);
            email.Cc = GetRecipients(messageInfo.CC);
            email.Bcc = GetRecipients(messageInfo.Bcc);

            // Size is set only for a positive length; otherwise it keeps its default.
            if (messageInfo.Length > 0)
            {
                email.Size = messageInfo.Length;
            }

            if (messageInfo.From.Count > 0)
            {
                // note that addresses might be duplicated in From field
                // and if this occurs 'messageInfo.From[0]' could be
                // surprising for the user but will still be a proper value
                email.From = messageInfo.From[0].Address;
            }

            // analyze text and/or html content of the message
            Exception textException = null;
            Exception htmlException = null;
            // The sequence number is passed in, but the delegate from MessagesInFolder ignores it
            // and converts the message it already received.
            var message = getMessage(messageInfo.SequenceNumber);
            // Text and HTML are read separately, so a failure in one still keeps the other. A
            // single failure is only logged as a warning.
            if (message.HasBodyText)
            {
                try
                {
                    var body = message.BodyText; // often throws
                    email.Body = body;
                }
                catch (Exception e2)
                {
                    this.Logger.Warn(this, e2, "Error running mail.BodyText for uid=" + uid);
                    textException = e2;
                }
            }

            if (message.HasBodyHtml)
            {
                try
                {
                    var body = message.BodyHtml; // often throws
                    email.Html = body;
                }
                catch (Exception e2)
                {
                    this.Logger.Warn(this, e2, "Error running mail.BodyHtml for uid=" + uid);
                    htmlException = e2;
                }
            }

            // The row counts as an error only when both body forms fail, and both exceptions are
            // logged together.
            if (textException != null && htmlException != null)
            {
                this.Logger.Error(this, new AggregateException(textException, htmlException), "Error retrieving plain text or html content for uid=" + uid);
                hasError = true;
            }

            try
            {
                // An exception while reading the attachment count also marks the row as an error.
                email.NumberOfAttachments = message.Attachments.Count;
            }
            catch (Exception e2)
            {
                this.Logger.Warn(this, e2, "Error running mail.Attachments.Count for uid=" + uid);
                hasError = true;
            }

            return hasError;
        }

        /// <summary>
        /// Copies the Email into a new row of dt. Flags and seen are taken from the live envelope,
        /// so they stay current even when the email came from the cache.
        /// </summary>
        private DataRow CreateRow(Inputs inputs, ImapMessageInfo messageInfo, DataTable dt, Email email,
            string uidValidity, string uidIdParsed, bool hasError)
        {
            var row = dt.NewRow();
            row["UID"] = email.Uid;
            row["UID_validity"] = uidValidity;
            row["UID_id"] = uidIdParsed;
            row["id"] = email.Id;
            row["to"] = email.To;
            row["cc"] = email.Cc;
            row["bcc"] = email.Bcc;
            row["folder"] = inputs.folder;
            row["from"] = email.From;
            row["subject"] = email.Subject;
            // Times are written as invariant text in DateFormatString, which GetAdditionalFields
            // later slices by position.
            row["sentLocalTime"] = email.SentLocalTime.EXT_ToStringInvariant(DateFormatString);
            row["sentOriginalTime"] = email.SentOriginalTime.EXT_ToStringInvariant(DateFormatString);
            row["sentUniversalTime"] = email.SentUniversalTime.EXT_ToStringInvariant(DateFormatString);
            row["text"] = email.Body;
            row["flags"] = messageInfo.Flags;
            row["seen"] = messageInfo.IsSeen;
            row["html"] = email.Html;
            row["size"] = email.Size;
            row["inReplyTo"] = email.InReplyTo;
            row["attachments"] = email.NumberOfAttachments;
            // The Gmail columns are written only when IncludeGmailIds is true, matching
            // GetColumns.
            if (this.IncludeGmailIds)
            {
                row["gmailMessageId"] = email.GmailMessageId;
                row["gmailThreadId"] = email.GmailThreadId;
                row["gmailLabels"] = email.GmailLabels;
            }

            row["Status"] = hasError ? Error : "OK";
            return row;
        }

        /// <summary>
        /// Sends a raw FETCH for one message and one attribute over the given session and parses
        /// the reply. Any failure, including a non-OK code or a reply of more than one line, is
        /// logged and returned as the ERROR marker instead of being thrown.
        /// </summary>
        private string SafeGetGmailIds(
            Imap imap, int sequenceNumber,
            string tableName,
            int messageIndex, string uid,
            Func<string, string, string> parser,
            string tag)
        {
            try
            {
                // The message is addressed by sequence number, not UID, so the Gmail session must
                // have the same folder selected as the main one.
                TrackAPICall(() => imap.SendCommand("FETCH", sequenceNumber.ToString(), tag ?? ""),
                    TrackingInfo.Table(tableName, ExtraInfo.Create(TrackKey, "SendCommand")));

                var response = imap.ReadResponse();
                if (response.Code != ImapResponseCode.Ok)
                {
                    throw new APIConnectorException($"Error getting Gmail ID for message number {messageIndex} (id={uid}, response.Code={response.Code})", this);
                }

                // A FETCH for one message is expected to produce exactly one response line; any
                // other count is treated as a failure.
                var lines = response.GetLines();
                if (lines.Length != 1) // we should get just a single line, for single message
                {
                    throw new APIConnectorException($"Error getting Gmail ID for message number {messageIndex} (id={uid}, unexpected number of lines={lines.Length})", this);
                }

                var ids = lines[0].Parameters;
                // The parser receives the tag and the raw parameter text and extracts the value
                // for that tag.
                return parser(tag, ids);
            }
            catch (Exception e)
            {
                this.Logger.Warn(this, e, $"Error getting Gmail ID for message number {messageIndex} (id={uid}, tag={tag})");
                return Error;
            }
        }

        private void MarkMessagesAsRead(Inputs inputs, RequestPackage r)
        {
            MarkMessagesAs(inputs, r, "Read", ImapFlagAction.Add);
        }

        private void MarkMessagesAsUnread(Inputs inputs, RequestPackage r)
        {
            MarkMessagesAs(inputs, r, "Unread", ImapFlagAction.Remove);
        }

        /// <summary>
        /// Opens a writable session and adds or removes the Seen flag on all given UIDs in one
        /// command. It then writes one row with the ID count, the action name and OK.
        /// </summary>
        private void MarkMessagesAs(Inputs inputs, RequestPackage r, string readOrUnread, ImapFlagAction imapFlagAction)
        {
            using var dt = this.DataHelper.CreateEmptyDataTable(new[] { "MessageCount", "ReadOrUnread", "Status" });
            this.DataHelper.SetKnownColumnTypes(dt, ColToDataTypeInfo);

            using (Imap imap = Connect(inputs, r))
            {
                // readOnly is false here because changing flags needs a read-write folder
                // selection.
                SelectFolder(imap, inputs, r, readOnly: false);

                // For example, "12, 15,,20" gives three IDs: 12, 15 and 20.
                var ids = inputs.messageIds // comma separated values
                    .Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => id.Trim())
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToArray();

                var messageSet = new ImapMessageSet(ids);
                TrackAPICall(() => imap.SetMessageFlags(messageSet, imapFlagAction, ImapMessageFlags.Seen),
                    TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "SetMessageFlags")));

                // MessageCount is the number of IDs sent, not a count confirmed by the server.
                dt.Rows.Add(ids.Length, readOrUnread, "OK");
            }

            r.Write(dt);
        }

        /// <summary>
        /// Numbers the headers from 1, in the order the server returned them.
        /// </summary>
        private void WriteHeadersTable(IList<KeyValuePair<string, string>> keyValuePairs, RequestPackage r)
        {
            using var dt = this.DataHelper.CreateEmptyDataTable(new[] { "Index", "HeaderName", "HeaderValue" });

            var index = 1;
            foreach (var kvp in keyValuePairs)
            {
                dt.Rows.Add(index, kvp.Key, kvp.Value);
                index++;
            }

            r.WriteSingle(dt);
        }

        /// <summary>
        /// Fetches only the full header block for one UID and returns its name and raw value pairs.
        /// The connection closes when the method returns.
        /// </summary>
        private IList<KeyValuePair<string, string>> GetMessageHeaders(Inputs inputs, RequestPackage r)
        {
            using Imap imap = Connect(inputs, r);
            SelectFolder(imap, inputs, r, readOnly: true);

            // Important! DON'T use 'GetMailMessage' or 'GetMessage' here as that's too slow for just headers!
            var info = TrackAPICall(() => imap.GetMessageInfo(inputs.messageId, ImapListFields.FullHeaders),
                TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetMessageInfo")));
            
            var headers = new List<KeyValuePair<string, string>>();

            // Each header in the collection becomes its own pair, so repeated header names produce
            // several rows, in their original order.
            foreach (var header in info.Headers)
            {
                headers.Add(new KeyValuePair<string, string>(header.Name, header.Raw));
            }

            return headers;
        }

        /// <summary>
        /// Downloads the whole message for one UID and returns its attachments. GetMailMessage
        /// holds the message in memory, so the collection stays usable after the connection is
        /// disposed on return.
        /// </summary>
        private AttachmentCollection GetMessageAttachments(Inputs i, RequestPackage r)
        {
            using var imap = Connect(i, r);
            SelectFolder(imap, i, r, readOnly: true);

            var message = TrackAPICall(() => imap.GetMailMessage(i.messageId),
                TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetMailMessage")));

            // A null result means no message with that UID was found in the selected folder, which
            // is reported as an error rather than as an empty table.
            if (message == null)
            {
                throw new APIConnectorException($"Could not find message with ID='{i.messageId}'. " +
                                                "Please ensure that your combination of folder and message ID are correct.", this);
            }

            return message.Attachments;
        }

        /// <summary>
        /// An empty folder input falls back to Inbox, and the name passes through SafeFolderName
        /// before selection. The readOnly flag decides whether the session can change flags.
        /// </summary>
        private void SelectFolder(Imap imap, Inputs inputs, RequestPackage r, bool readOnly = true)
        {
            var folder = string.IsNullOrEmpty(inputs.folder) ? Inbox : inputs.folder;

            TrackAPICall(() => imap.SelectFolder(SafeFolderName(folder), readOnly), 
                TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "SelectFolder")));
        }

        /// <summary>
        /// Offers derived timestamp, date and time fields for the sent-time columns. Other columns
        /// get null, meaning no extra fields.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (ColToDataTypeInfo.ContainsKey(columnName) && ColToDataTypeInfo[columnName].DataType == eDataType.DateTime)
            {
                // The date columns hold text in DATE_TIME_FORMAT_STRING. The script expressions
                // take characters 1–10 as the date and 12–19 as the time, which assumes that
                // layout. For example, "2023-12-31 08:15:00" gives "2023-12-31" and "08:15:00".
                var column = "left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)";

                return new[]
                {
                    GetAdditionalFieldsHelper.Timestamp(column, "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }

            return null;
        }

        // FYR this is used for testing locally - i.e. outside debugging
        [Conditional("DEBUG")]
        private static void SetLogger(Imap imap, string logFileName = "")
        {
            if (string.IsNullOrEmpty(logFileName))
            {
                logFileName = "MailboxIMAPConnector";
            }

            // The log file is placed in the directory of the executing assembly, named
            // MailboxIMAPConnector.log unless another name is given.
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;
            var path = new Uri(codeBase).LocalPath;
            var assemblyDir = Path.GetDirectoryName(path);

            ((NetworkSession)imap).LogWriter = new FileLogWriter(Path.Combine(assemblyDir, logFileName + ".log"), LogLevel.Info);
        }

        /// <summary>
        /// Copies the host proxy settings, read through ProxyConfigHelper, onto the Rebex proxy as
        /// an HTTP CONNECT tunnel with host, port, domain and credentials.
        /// </summary>
        internal static void SetProxy(Rebex.Net.Proxy proxy, IProxyConfig proxyConfig)
        {
            var p = new ProxyConfigHelper(proxyConfig);
            proxy.ProxyType = ProxyType.HttpConnect;
            proxy.Host = p.Host;
            proxy.Port = p.Port;
            proxy.Domain = p.Domain;
            proxy.UserName = p.Username;
            proxy.Password = p.Password;
        }

        /// <summary>
        /// Writes one row per attachment with its file name and media type, in collection order.
        /// </summary>
        private void WriteAttachmentsTable(AttachmentCollection atts, RequestPackage r)
        {
            using var dt = this.DataHelper.CreateEmptyDataTable(new[] { "FileName", "MimeType" });
            foreach (var a1 in atts)
            {
                var a = a1;
                var name = a.FileName;
                var type = a.ContentType.MediaType;
                dt.Rows.Add(name, type);
            }

            r.WriteSingle(dt);
        }

        /// <summary>
        /// Saves the first attachment whose file name matches, after the host confirms access to
        /// the target path. Failures become the Status text instead of being thrown.
        /// </summary>
        private void MessageDownloadAttachment(Inputs i, RequestPackage r, AttachmentCollection atts)
        {
            using var dt = this.DataHelper.CreateEmptyDataTable(new[] { "Status" });

            try
            {
                // String equality here is ordinal and case-sensitive, so "Report.PDF" does not
                // match "report.pdf".
                var att = atts.FirstOrDefault(a => a.FileName == i.attachmentFileName);
                if (att != null)
                {
                    this.HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.targetPath);
                    att.Save(i.targetPath);
                    dt.Rows.Add("OK");
                }
                else
                {
                    dt.Rows.Add("Not Found");
                }
            }
            catch (Exception e)
            {
                dt.Rows.Add(e.Message);
            }

            r.WriteSingle(dt);
        }

        /// <summary>
        /// Saves the first attachment with the matching name into memory and returns its content as
        /// plain text.
        /// </summary>
        private static void MessageDownloadAttachmentAsText(Inputs i, RequestPackage r, AttachmentCollection atts)
        {
            var att = atts.FirstOrDefault(a => a.FileName == i.attachmentFileName);

            using (var ms = new MemoryStream())
            {
                att.Save(ms);
                // The stream is rewound after saving; otherwise the reader would start at the end
                // and read nothing.
                ms.Position = 0;
                // StreamReader decodes as UTF-8 unless a byte order mark indicates another
                // encoding.
                using (var streamReader = new StreamReader(ms))
                {
                    var text = streamReader.ReadToEnd();
                    r.WriteRaw(text, "text/plain");
                }
            }
        }

        /// <summary>
        /// Preview gets no stream at all. Otherwise the attachment is saved straight into the
        /// response stream.
        /// </summary>
        private void MessageDownloadAttachmentAsBinary(Inputs i, RequestPackage r, AttachmentCollection atts)
        {
            var att = atts.FirstOrDefault(a => a.FileName == i.attachmentFileName);

            if (r.Environment == eEnvironment.Preview)
            {
                r.WriteRawStreamNoPreview();
            }
            else
            {
                r.WriteRaw(str => att.Save(str));
            }
        }

        /// <summary>
        /// Joins the text form of each address with commas and no spaces. A null or empty
        /// collection gives an empty string.
        /// </summary>
        internal static string GetRecipients(MailAddressCollection addresses)
        {
            var recipients = new List<string>();

            if (addresses != null && addresses.Count > 0)
            {
                foreach (object a in addresses)
                {
                    recipients.Add(a.ToString());
                }
            }

            return string.Join(",", recipients.ToArray());
        }

        /// <summary>
        /// Accepts the server certificate when it is valid or when its only problem is an untrusted (self-signed) root.
        /// </summary>
        internal static void ValidateCertificateIgnoreSelfSigned(object sender, SslCertificateValidationEventArgs e)
        {
            // Status bits that are tolerated: an untrusted root, and an unknown or offline
            // revocation state.
            const ValidationStatus allowed = ValidationStatus.RootNotTrusted
                                             | ValidationStatus.RevocationStatusUnknown
                                             | ValidationStatus.OfflineRevocation;

            // Validates the chain against the server name, with revocation checking skipped.
            var result = e.CertificateChain.Validate(e.ServerName, ValidationOptions.SkipRevocationCheck);
            // Masking out the tolerated bits leaves only other problems. A status of just
            // RootNotTrusted masks to zero and is accepted, while RootNotTrusted together with any
            // other problem bit leaves that bit set and is rejected.
            if (result.Valid || (result.Status & ~allowed) == 0)
            {
                e.Accept();
            }
            else
            {
                e.Reject(result.Status);
            }
        }

        /// <summary>
        /// Builds the key from CACHE_VERSION, server, user, folder, UID validity and UID. An
        /// invalid key is logged and still returned, so the caller can skip the cache.
        /// </summary>
        private CacheKey GetCacheKey(string server, string user, string folder, string uidValidity, string uid)
        {
            // Because CACHE_VERSION is part of the key, entries stored under a different version
            // number are not found.
            var cacheKey = CacheKeyHelper.GetCacheKey(CACHE_VERSION, server, user, folder, uidValidity, uid);
            if (!cacheKey.IsValid)
            {
                var error = $"Could not get valid cache key for '{server}/{user}/{folder}/{uidValidity}/{uid}'.";
                this.Logger.Warn(this, error);
            }
            return cacheKey;
        }

        public override ePriceBand GetPriceBand() => ePriceBand.PremiumPlus;

        /// <summary>
        /// Per-request snapshot of the parameter values, filled in onRequestTable and passed to
        /// every handler. MessagesInFolder may lower maxEmails on it.
        /// </summary>
        private class Inputs
        {
            internal string user;
            internal string pwd;
            internal string server;
            internal string searchQuery;
            internal string folder;
            internal string targetPath;
            internal string attachmentFileName;
            internal string messageId;
            internal string messageIds;
            internal int port;
            internal int? maxEmails;
            internal bool ssl;
            internal bool ignoreClientCertificateErrors;
            internal bool unreadOnly;
            internal DateTime? since;
            internal DateTime? before;

            /// <summary>
            /// Case-insensitive exact host match: "IMAP.Gmail.com" counts, and any other string
            /// does not.
            /// </summary>
            internal bool IsGmailServer => !string.IsNullOrEmpty(this.server) && this.server.ToLower() == "imap.gmail.com";
        }
    }
}
