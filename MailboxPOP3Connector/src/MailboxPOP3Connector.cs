/*
 * Serves a POP3 mailbox as connector tables through the Rebex Pop3 client. PopulateTableSet
 * declares the parameters and tables; onRequestTable copies the current parameter values into a
 * per-request Inputs object and then picks a handler by table name. Each handler opens its own
 * session through Connect and disposes it when done. MessagesInFolder lists each message's UIDL
 * and size, then fills each row from the cache, keyed by version, server, user and UIDL, or from
 * the server, writing rows in batches. The single-message tables first look up the message by UIDL
 * in a fresh session, because POP3 sequence numbers only hold within one session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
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
using MailboxIMAPConnector;
using Rebex;
using Rebex.Mail;
using Rebex.Net;
using Rebex.Mime.Headers;
using Rebex.Security.Certificates;

namespace MailboxPOP3Connector
{
    /// <summary>
    /// The POP3 sibling of MailboxIMAPConnector: the tables of that connector that POP3 can serve. A POP3 mailbox is a
    /// single folder without flags or server-side search, so there are no Folders, MarkMessagesAs* tables and no
    /// Folder, Search, Since, Before or UnreadOnly parameters; a message is named by its UIDL unique id.
    /// </summary>
    public class MailboxPOP3Connector : APIConnectorBase, IUseNonStandardHTTPCalls,
        IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        /// <summary>
        /// Label given with every tracked API call, so each POP3 operation (Connect, Login,
        /// GetMessageList and so on) is recorded under the same key.
        /// </summary>
        private const string TrackKey = "POP3";
        /// <summary>
        /// Status value of a row whose message could not be read in full; CreateRow writes "OK"
        /// otherwise.
        /// </summary>
        private const string Error = "ERROR";
        /// <summary>
        /// Messages writes and clears the buffered rows once they reach this count, so no more than
        /// this many rows are held in memory at a time.
        /// </summary>
        private const int MessagesBatchSize = 50;
        /// <summary>
        /// Cap on rows when integrated; it is both the parameter Maximum and the hard limit in
        /// GetMessageCount, so a blank maximum still stops here.
        /// </summary>
        private const int MaxEmailsIntegrated = 100000;

        /// <summary>
        /// Schema of MessagesInFolder; CreateRow fills these columns by name, and the schema is set
        /// to throw on duplicates, so every name here must be unique.
        /// </summary>
        public static readonly string[] Cols =
        {
            "id",
            "UID",
            "inReplyTo",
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
            "attachments",
            "Status"
        };

        /// <summary>
        /// GetAdditionalFields reads characters 1 to 10 of these values as the date and 12 to 19 as
        /// the time, so this format must lay the text out that way.
        /// </summary>
        private static readonly string DateFormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING;

        private static readonly DataTypeInfo DateDataTypeInfo = new DataTypeInfo
        {
            DataType = eDataType.DateTime,
            DateFormat = DateFormatString
        };

        /// <summary>
        /// The date columns are written as formatted strings; this map declares them DateTime and
        /// lets GetAdditionalFields recognise them.
        /// </summary>
        private static readonly Dictionary<string, DataTypeInfo> ColToDataTypeInfo =
            new Dictionary<string, DataTypeInfo>
            {
                {"sentLocalTime", DateDataTypeInfo},
                {"sentOriginalTime", DateDataTypeInfo},
                {"sentUniversalTime", DateDataTypeInfo}
            };

        // cache version
        private const int CACHE_VERSION = 1;

        // fields
        private ParameterSimple pUser;
        private ParameterSimple pPwd;
        private ParameterSimple pPort;
        private ParameterSimple pServer;
        private ParameterSimple pSSL;
        /// <summary>
        /// DefaultPort picks one of these two ports depending on the environment.
        /// </summary>
        private static readonly int defaultPort = 110;
        private static readonly int defaultPortIntegrated = 995;
        private ParameterSimple pMaxEmails;
        private ParameterSimple pMessageId;
        private ParameterSimple pTargetPath;
        private ParameterSimple pAttachmentFileName;
        private ParameterSimple pIgnoreClientCertificateErrors;

        /// <summary>
        /// 995 is the implicit-TLS POP3 port and 110 the plain one, following the SSL default of each environment.
        /// </summary>
        private int DefaultPort => HostServices.Environment.IsRunningIntegratedInSense ? defaultPortIntegrated : defaultPort;

        public override string Name => "Garvovex Mailbox POP3 Connector";

        /// <summary>
        /// GetEmail reads and writes this.Cache so that messages seen before are not downloaded
        /// again.
        /// </summary>
        public override bool NeedCache => true;

        public override string HelpUrl => ConvertHelpIdToURL("helpid:MailboxPOP3_connector");

        protected override void PopulateTableSet(TableSet ts)
        {
            // Sets the Rebex license key, which the Pop3 client used by the request methods needs.
            Licensing.Key = CONSTS.REBEX_KEY;

            #region parameters

            // When integrated, the Port parameter is not offered (see the parameter sets below),
            // so the label shows which port will be used.
            pServer = new ParameterSimple("Server")
            {
                Label = HostServices.Environment.IsRunningIntegratedInSense ? $"Server (port={DefaultPort})" : "Server",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                IsConnectionParam = true
            };

            // Host names pointing at the local machine are rejected when integrated, or when the
            // environment does not allow local host access.
            if (HostServices.Environment.IsRunningIntegratedInSense || !HostServices.Environment.AllowLocalHostAccess)
            {
                pServer.AddValidationRule(new BlockLocalhostNameValidationRule());
            }

            pSSL = new ParameterSimple("SSL")
            {
                Label = "Use SSL",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.Boolean,
                DefaultValue = HostServices.Environment.IsRunningIntegratedInSense ? true.ToString() : false.ToString(),
                InitialUIValue = HostServices.Environment.IsRunningIntegratedInSense ? true.ToString() : false.ToString(),
                IsConnectionParam = true
            };

            // When no port is given, onRequestTable falls back to DefaultPort through
            // CurrentValueAsInt(DefaultPort).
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

            pPwd = new ParameterSimple("Password")
            {
                Label = "Password",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Password,
                Encrypted = true,
                IsConnectionParam = true
            };

            // Connect attaches the certificate handler for this option only when not integrated,
            // so the option has no effect there.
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

            // A blank value reaches Inputs.maxEmails as null, which GetMessageCount treats as no
            // user limit; the minimum of 1 keeps zero and negative counts out.
            pMaxEmails = new ParameterSimple("MaxNoEmails")
            {
                Label = "Max Number Of Emails",
                Notes = "Leave blank to return all emails.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Integer,
                Minimum = 1,
                AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.OnlyIfParameterSetIsConfigured
            };

            // When integrated, the notes and the maximum both name the same cap that
            // GetMessageCount applies.
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                pMaxEmails.Notes = $"Leave blank to return up to {MaxEmailsIntegrated} emails.";
                pMaxEmails.Maximum = MaxEmailsIntegrated;
            }

            // Compared with == against each listed UIDL in FindSequenceNumber, so it must match
            // the UID value exactly, including case.
            pMessageId = new ParameterSimple("MessageID")
            {
                Label = "Message UID",
                Notes = "This should be the value from the UID column.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            // MessageDownloadAttachment checks this path with the host's permission checker before
            // saving.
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

            // Outside the integrated environment SSL, port and the certificate option can be set;
            // integrated, only server and credentials are offered.
            var parameterSets = !HostServices.Environment.IsRunningIntegratedInSense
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
                };

            #endregion parameter sets

            #region tables

            // Connection check table: it succeeds when Connect finishes both the connect and login
            // steps.
            ts.AddTableDefinition("CanAuthenticate")
                .AddParameterSets(parameterSets)
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            // The only table that uses the message cache and the MaxNoEmails limit.
            ts.AddTableDefinition("MessagesInFolder")
                .AddParameterSets(parameterSets)
                .AsOptional(pMaxEmails)
                .SetSchema(Cols, eSchemaErrorMode.ThrowOnDuplicates, eSchemaColumnMode.AllColumnsCanOccurInAnyUsage)
                .SetNotes("Lists the messages of the POP3 mailbox." + (HostServices.Environment.IsRunningIntegratedInSense
                          ? $" This will return a maximum of {MaxEmailsIntegrated} results."
                          : ""));

            // Each single-message table needs MessageID and downloads that message again in its
            // own session.
            ts.AddTableDefinition("MessageAttachments")
                .AddParameterSets(parameterSets)
                .AsRequired(pMessageId);

            ts.AddTableDefinition("MessageHeaders")
                .AddParameterSets(parameterSets)
                .AsRequired(pMessageId);

            // Writes to the local file system, so it is marked as needing file-system access.
            ts.AddTableDefinition("MessageDownloadAttachment")
                .AddParameterSets(parameterSets)
                .AsRequired(pMessageId, pAttachmentFileName, pTargetPath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.CanReadWriteFileSystem);

            // Returns the attachment decoded as text, see MessageDownloadAttachmentAsText.
            ts.AddTableDefinition("MessageGetAttachmentAsText")
                .AddParameterSets(parameterSets)
                .AsRequired(pMessageId, pAttachmentFileName)
                .SetIsRaw(TableDefinition.eRawDataType.CSV);

            // Returns the attachment bytes as a raw stream, see MessageDownloadAttachmentAsBinary.
            ts.AddTableDefinition("MessageGetAttachmentAsBinary")
                .AddParameterSets(parameterSets)
                .AsRequired(pMessageId, pAttachmentFileName)
                .SetIsRaw(TableDefinition.eRawDataType.OctetStream);

            #endregion tables
        }

        protected override void onRequestTable(RequestPackage r)
        {
            // Per-request snapshot of the inputs; after the callback below, every step uses only i
            // and not the shared parameter fields.
            var i = new Inputs();

            // reads parameter variables from request and saves them to local Inputs object
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                // All values are copied inside the callback that validates and updates the
                // parameters, so each read sees the values of this request.
                i.server = pServer.CurrentValue;
                i.ssl = pSSL.CurrentValueAsBool();
                // Falls back to DefaultPort when no port was given, e.g. integrated, where Port is
                // not in the parameter set, giving 995.
                i.port = pPort.CurrentValueAsInt(DefaultPort);
                i.user = pUser.CurrentValue;
                i.pwd = pPwd.CurrentValue;
                i.ignoreClientCertificateErrors = pIgnoreClientCertificateErrors.CurrentValueAsBool();

                // Null when MaxNoEmails is blank.
                i.maxEmails = pMaxEmails.CurrentValueAsInt();
                i.messageId = pMessageId.CurrentValue;
                i.attachmentFileName = pAttachmentFileName.CurrentValue;
                i.targetPath = pTargetPath.CurrentValue;
            });

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    // Only connect and login are tested: the session is disposed at once and
                    // nothing is returned.
                    this.WriteStandardAuthTable(r, () => { using (Connect(i, r)) { } return null; });
                    break;
                case "MessagesInFolder":
                    Messages(i, r);
                    break;
                case "MessageAttachments":
                    // GetMessage downloads the whole message, so the attachment list is available
                    // after its session is closed.
                    WriteAttachmentsTable(GetMessage(i, r).Attachments, r);
                    break;
                case "MessageHeaders":
                    WriteHeadersTable(GetMessageHeaders(i, r), r);
                    break;
                case "MessageDownloadAttachment":
                    // The three attachment tables each download the whole message and then pick
                    // one attachment by file name.
                    MessageDownloadAttachment(i, r, GetMessage(i, r).Attachments);
                    break;
                case "MessageGetAttachmentAsText":
                    MessageDownloadAttachmentAsText(i, r, GetMessage(i, r).Attachments);
                    break;
                case "MessageGetAttachmentAsBinary":
                    MessageDownloadAttachmentAsBinary(i, r, GetMessage(i, r).Attachments);
                    break;
                default:
                    // Any table name not declared in PopulateTableSet ends here.
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Opens and logs in one POP3 session; the caller owns the returned object and must dispose
        /// it.
        /// </summary>
        private Pop3 Connect(Inputs i, RequestPackage r)
        {
            try
            {
                var pop3 = new Pop3();

                // Protocol logging is attached only at Trace level and only outside the integrated
                // environment.
                if (Logger.Level == eLogLevel.Trace && !this.HostServices.Environment.IsRunningIntegratedInSense)
                {
                    pop3.LogWriter = new RebexLogger(Logger);
                }

                if (HostServices.Environment.IsProxyEnabled)
                {
                    // Proxy settings are applied through the static helper of the IMAP connector,
                    // so both connectors configure proxies the same way.
                    MailboxIMAPConnector.MailboxIMAPConnector.SetProxy(pop3.Proxy, HostServices.Environment.ProxyConfig);
                }

                if (!this.HostServices.Environment.IsRunningIntegratedInSense && i.ignoreClientCertificateErrors)
                {
                    // The certificate handler shared with the IMAP connector is attached only when
                    // the option is set and not integrated.
                    pop3.ValidatingCertificate += MailboxIMAPConnector.MailboxIMAPConnector.ValidateCertificateIgnoreSelfSigned;
                }

                pop3.Encoding = Encoding.UTF8;
                // Implicit mode starts TLS as soon as the connection opens, as used on port 995;
                // with SSL off the session is plain.
                var ssl = i.ssl ? SslMode.Implicit : SslMode.None;

                // Connect and Login are tracked separately, so a failure can be told apart in the
                // call records.
                TrackAPICall(() => pop3.Connect(i.server, i.port, ssl), TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "Connect")));
                TrackAPICall(() => pop3.Login(i.user, i.pwd), TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "Login")));
                // Set after login, so the 600,000 ms timeout applies to the commands that follow,
                // such as listing and downloading messages.
                pop3.Timeout = 10 * 60 * 1000; // 10 minutes

                return pop3;
            }
            catch (Exception e)
            {
                // Any failure, from connect, login or setup, is wrapped; only the inner
                // exception's message is kept in the text.
                throw new APIConnectorException($"Error connecting to POP3 server ({e.Message})", this);
            }
        }

        private void Messages(Inputs inputs, RequestPackage r)
        {
            // The same table is reused for every batch and disposed after the final write.
            using var dt = this.DataHelper.CreateEmptyDataTable(Cols);
            this.DataHelper.SetKnownColumnTypes(dt, ColToDataTypeInfo);

            using (var pop3 = Connect(inputs, r))
            {
                try
                {
                    r.Progress.Set(0, 0, "Checking mailbox...");
                    // One LIST call returns the UIDL and size of every message; GetEmail uses the
                    // sequence number and UIDL of each entry.
                    var list = TrackAPICall(() => pop3.GetMessageList(Pop3ListFields.UniqueId | Pop3ListFields.Length),
                        TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetMessageList")));
                    // Only the first numMessages entries of the list are read, in the order the
                    // server returned them.
                    var numMessages = GetMessageCount(inputs.maxEmails, list.Count);
                    r.Progress.Set(numMessages, 0, $"Downloading {numMessages} emails...");

                    var fromCache = 0;
                    for (var index = 0; index < numMessages; index++)
                    {
                        var info = list[index];
                        // GetEmail catches its own errors, so one bad message only marks its row
                        // with the error status and the loop goes on.
                        var email = GetEmail(inputs, r, pop3, info, index + 1, ref fromCache, out var hasError);

                        // Cancellation is checked after the fetch, so the message fetched in this
                        // pass is not written; rows already buffered still go out in the final
                        // write.
                        if (r.Progress.Cancelled)
                        {
                            break;
                        }

                        dt.Rows.Add(CreateRow(dt, email, hasError));
                        // With a batch size of 50, rows are written after messages 50, 100 and so
                        // on, and the remainder at the end.
                        if (dt.Rows.Count >= MessagesBatchSize)
                        {
                            r.Write(dt);
                            dt.Rows.Clear();
                        }

                        // Progress is reported every 100 messages; e.g. index 99 reports
                        // "Downloaded 100 of N emails".
                        if ((index + 1) % 100 == 0)
                        {
                            r.Progress.Set(numMessages, index + 1, $"Downloaded {index + 1} of {numMessages} emails ({fromCache} retrieved from cache)");
                        }
                    }

                    this.Logger.Trace(this, $"Got {numMessages} messages ({fromCache} from cache).");
                }
                catch (Exception e)
                {
                    // Errors from the listing, the writes or progress reporting end the whole
                    // table; per-message errors are handled in GetEmail.
                    throw new APIConnectorException($"Error getting messages ({e.Message})", this);
                }
            }

            // Writes the last 0 to 49 rows; an empty mailbox or a cancel before the first row
            // still writes an empty table.
            r.Write(dt);
        }

        /// <summary>
        /// The smaller of the mailbox count and the user maximum, and, when integrated, MaxEmailsIntegrated.
        /// </summary>
        private int GetMessageCount(int? maxEmails, int messageCount)
        {
            // E.g. maxEmails 20 and 500 messages gives 20; maxEmails null gives 500.
            if (maxEmails != null && maxEmails < messageCount)
            {
                messageCount = maxEmails.Value;
            }

            // E.g. integrated with 150,000 messages and no user limit gives 100,000.
            if (HostServices.Environment.IsRunningIntegratedInSense && MaxEmailsIntegrated < messageCount)
            {
                messageCount = MaxEmailsIntegrated;
            }

            return messageCount;
        }

        /// <summary>
        /// The message from the cache when its UIDL was seen before, else read from the server (headers, then the
        /// whole message) and cached when complete.
        /// </summary>
        private Email GetEmail(Inputs inputs, RequestPackage r, Pop3 pop3, Pop3MessageInfo listed, int messageIndex, ref int fromCache, out bool hasError)
        {
            // A message read from the cache is reported without error, since only complete
            // messages are saved there.
            hasError = false;
            var uid = listed.UniqueId;
            Email email = null;
            try
            {
                // E.g. server "mail.example.com", user "u" and UIDL "abc" give the key
                // "v1/mail.example.com/u/abc"; an empty part makes the key invalid.
                var cacheKey = GetCacheKey(inputs.server, inputs.user, uid);
                // With an invalid key the cache is neither read nor written, so the message is
                // downloaded every time.
                var cached = cacheKey.IsValid ? this.Cache.GetFromCache(cacheKey.Key) : null;
                if (!string.IsNullOrEmpty(cached))
                {
                    email = Email.Get(cached);
                    fromCache++;
                }
                else
                {
                    email = new Email { Uid = uid };
                    // Uses the sequence number from this session's list, which is valid only while
                    // the session stays open.
                    hasError = PopulateEmail(email, r, pop3, listed.SequenceNumber, uid);
                    // Messages with errors are not cached, so they are downloaded again on the
                    // next run.
                    if (cacheKey.IsValid && !hasError)
                    {
                        this.Cache.SaveToCache(cacheKey.Key, email.Serialise());
                    }
                }
            }
            catch (Exception e)
            {
                // Keeps whatever PopulateEmail filled in before the exception; the row always has
                // at least its UID.
                this.Logger.Error(this, e, $"Error processing message number {messageIndex} (id = {uid})");
                email = email ?? new Email { Uid = uid };
                hasError = true;
            }

            return email;
        }

        /// <summary>
        /// Downloads the message twice: first its full headers for the envelope fields, then the
        /// whole message for bodies and attachment count; returns true when the row should carry
        /// the error status.
        /// </summary>
        private bool PopulateEmail(Email email, RequestPackage r, Pop3 pop3, int sequenceNumber, string uid)
        {
            var hasError = false;
            var info = TrackAPICall(() => pop3.GetMessageInfo(sequenceNumber, Pop3ListFields.FullHeaders),
                TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetMessageInfo")));

            email.InReplyTo = info.InReplyTo.ToString();
            // A message without a Message-ID header gives a null id.
            email.Id = info.MessageId?.ToString();
            email.Subject = info.Subject;

            // Without a Date header the three time fields are left unset.
            if (info.Date != null)
            {
                email.SentLocalTime = info.Date.LocalTime;
                email.SentOriginalTime = info.Date.OriginalTime;
                email.SentUniversalTime = info.Date.UniversalTime;
            }

            email.To = MailboxIMAPConnector.MailboxIMAPConnector.GetRecipients(info.To);
            email.Cc = MailboxIMAPConnector.MailboxIMAPConnector.GetRecipients(info.CC);
            email.Bcc = MailboxIMAPConnector.MailboxIMAPConnector.GetRecipients(info.Bcc);

            // Size is set only when the server reported a positive length.
            if (info.Length > 0)
            {
                email.Size = info.Length;
            }

            // Only the first From address is kept.
            if (info.From.Count > 0)
            {
                email.From = info.From[0].Address;
            }

            var message = TrackAPICall(() => pop3.GetMailMessage(sequenceNumber),
                TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetMailMessage")));

            Exception textException = null;
            Exception htmlException = null;
            // The text and HTML bodies are read separately so that one failing body does not lose
            // the other.
            if (message.HasBodyText)
            {
                try
                {
                    email.Body = message.BodyText;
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
                    email.Html = message.BodyHtml;
                }
                catch (Exception e2)
                {
                    this.Logger.Warn(this, e2, "Error running mail.BodyHtml for uid=" + uid);
                    htmlException = e2;
                }
            }

            // The row is marked as an error only when both bodies fail; e.g. a failing text body
            // with a readable HTML body is only logged as a warning.
            if (textException != null && htmlException != null)
            {
                this.Logger.Error(this, new AggregateException(textException, htmlException), "Error retrieving plain text or html content for uid=" + uid);
                hasError = true;
            }

            try
            {
                // A failure to count attachments marks the row as an error.
                email.NumberOfAttachments = message.Attachments.Count;
            }
            catch (Exception e2)
            {
                this.Logger.Warn(this, e2, "Error running mail.Attachments.Count for uid=" + uid);
                hasError = true;
            }

            return hasError;
        }

        private DataRow CreateRow(DataTable dt, Email email, bool hasError)
        {
            var row = dt.NewRow();
            row["UID"] = email.Uid;
            row["id"] = email.Id;
            row["to"] = email.To;
            row["cc"] = email.Cc;
            row["bcc"] = email.Bcc;
            row["from"] = email.From;
            row["subject"] = email.Subject;
            // Dates are formatted with the invariant culture in DateFormatString, matching the
            // DateTime type declared in ColToDataTypeInfo.
            row["sentLocalTime"] = email.SentLocalTime.EXT_ToStringInvariant(DateFormatString);
            row["sentOriginalTime"] = email.SentOriginalTime.EXT_ToStringInvariant(DateFormatString);
            row["sentUniversalTime"] = email.SentUniversalTime.EXT_ToStringInvariant(DateFormatString);
            row["text"] = email.Body;
            row["html"] = email.Html;
            row["size"] = email.Size;
            row["inReplyTo"] = email.InReplyTo;
            row["attachments"] = email.NumberOfAttachments;
            // Cached messages always show OK, since only error-free messages are cached.
            row["Status"] = hasError ? Error : "OK";
            return row;
        }

        /// <summary>
        /// The sequence number of the message with that UIDL in this session, or null.
        /// </summary>
        private static int? FindSequenceNumber(Pop3 pop3, string uid)
        {
            // Lists every UIDL in this session and returns the first match; null when no message
            // has that UIDL, e.g. after it was deleted.
            return pop3.GetMessageList(Pop3ListFields.UniqueId).FirstOrDefault(m => m.UniqueId == uid)?.SequenceNumber;
        }

        private MailMessage GetMessage(Inputs i, RequestPackage r)
        {
            // The session is disposed on return; the attachments of the message are already downloaded.
            using var pop3 = Connect(i, r);
            // The sequence number is looked up in this same session, because it may differ in
            // another one.
            var sequenceNumber = FindSequenceNumber(pop3, i.messageId);
            if (sequenceNumber == null)
            {
                throw new APIConnectorException($"Could not find message with ID='{i.messageId}'. " +
                                                "Please ensure that the message ID is a value from the UID column.", this);
            }

            return TrackAPICall(() => pop3.GetMailMessage(sequenceNumber.Value),
                TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetMailMessage")));
        }

        private IList<KeyValuePair<string, string>> GetMessageHeaders(Inputs inputs, RequestPackage r)
        {
            using var pop3 = Connect(inputs, r);
            var sequenceNumber = FindSequenceNumber(pop3, inputs.messageId);
            if (sequenceNumber == null)
            {
                throw new APIConnectorException($"Could not find message with ID='{inputs.messageId}'. " +
                                                "Please ensure that the message ID is a value from the UID column.", this);
            }

            // Only the headers are downloaded (TOP n 0), not the whole message.
            var info = TrackAPICall(() => pop3.GetMessageInfo(sequenceNumber.Value, Pop3ListFields.FullHeaders),
                TrackingInfo.Table(r.TableName, ExtraInfo.Create(TrackKey, "GetMessageInfo")));

            // Keeps the raw header values in message order, including repeated headers such as
            // Received.
            return info.Headers.Select(h => new KeyValuePair<string, string>(h.Name, h.Raw)).ToList();
        }

        private void WriteHeadersTable(IList<KeyValuePair<string, string>> keyValuePairs, RequestPackage r)
        {
            using var dt = this.DataHelper.CreateEmptyDataTable(new[] { "Index", "HeaderName", "HeaderValue" });

            // Rows are numbered from 1 so repeated header names stay distinct and ordered.
            var index = 1;
            foreach (var kvp in keyValuePairs)
            {
                dt.Rows.Add(index, kvp.Key, kvp.Value);
                index++;
            }

            r.WriteSingle(dt);
        }

        private void WriteAttachmentsTable(AttachmentCollection atts, RequestPackage r)
        {
            using var dt = this.DataHelper.CreateEmptyDataTable(new[] { "FileName", "MimeType" });
            foreach (var a in atts)
            {
                // MediaType gives the MIME type without parameters such as charset.
                dt.Rows.Add(a.FileName, a.ContentType.MediaType);
            }

            r.WriteSingle(dt);
        }

        /// <summary>
        /// Reports the outcome as a Status row instead of throwing: OK, Not Found, or the message
        /// of the exception.
        /// </summary>
        private void MessageDownloadAttachment(Inputs i, RequestPackage r, AttachmentCollection atts)
        {
            using var dt = this.DataHelper.CreateEmptyDataTable(new[] { "Status" });

            try
            {
                // Matches the file name exactly; when several attachments share a name, the first
                // one is used.
                var att = atts.FirstOrDefault(a => a.FileName == i.attachmentFileName);
                if (att != null)
                {
                    // The path is checked before writing; a refusal is caught below and reported
                    // as the status.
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
        /// Unlike MessageDownloadAttachment, a missing attachment throws here through
        /// GetAttachment.
        /// </summary>
        private void MessageDownloadAttachmentAsText(Inputs i, RequestPackage r, AttachmentCollection atts)
        {
            var att = GetAttachment(i, atts);

            using (var ms = new MemoryStream())
            {
                // The stream is rewound after saving so that the reader starts at the first byte.
                att.Save(ms);
                ms.Position = 0;
                // StreamReader decodes as UTF-8 unless the content starts with a byte-order mark
                // for another encoding.
                using (var streamReader = new StreamReader(ms))
                {
                    r.WriteRaw(streamReader.ReadToEnd(), "text/plain");
                }
            }
        }

        private void MessageDownloadAttachmentAsBinary(Inputs i, RequestPackage r, AttachmentCollection atts)
        {
            var att = GetAttachment(i, atts);

            // In preview the bytes are not streamed.
            if (r.Environment == eEnvironment.Preview)
            {
                r.WriteRawStreamNoPreview();
            }
            else
            {
                // The attachment is saved straight into the output stream without an in-memory
                // copy.
                r.WriteRaw(str => att.Save(str));
            }
        }

        private Attachment GetAttachment(Inputs i, AttachmentCollection atts)
        {
            // Same exact, first-match lookup as MessageDownloadAttachment, but a missing
            // attachment throws.
            return atts.FirstOrDefault(a => a.FileName == i.attachmentFileName)
                   ?? throw new APIConnectorException($"Could not find attachment '{i.attachmentFileName}' in message with ID='{i.messageId}'.", this);
        }

        private CacheKey GetCacheKey(string server, string user, string uid)
        {
            // Server, user and UIDL name one message; CACHE_VERSION starts the key, so changing it
            // makes earlier entries unreachable.
            var cacheKey = CacheKeyHelper.GetCacheKey(CACHE_VERSION, server, user, uid);
            if (!cacheKey.IsValid)
            {
                // The warning is the only sign that caching was skipped for this message.
                this.Logger.Warn(this, $"Could not get valid cache key for '{server}/{user}/{uid}'.");
            }
            return cacheKey;
        }

        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            // Only the three sent-time columns get derived fields; every other column returns
            // null.
            if (ColToDataTypeInfo.ContainsKey(columnName) && ColToDataTypeInfo[columnName].DataType == eDataType.DateTime)
            {
                // Builds expression text that joins characters 1 to 10 (date) and 12 to 19 (time)
                // with a space, skipping the separator at position 11.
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

        public override ePriceBand GetPriceBand() => ePriceBand.PremiumPlus;

        /// <summary>
        /// Per-request copy of the parameter values, made in onRequestTable so handlers do not read
        /// the shared parameter objects.
        /// </summary>
        private class Inputs
        {
            internal string user;
            internal string pwd;
            internal string server;
            internal string targetPath;
            internal string attachmentFileName;
            internal string messageId;
            internal int port;
            /// <summary>
            /// Null means no user limit, see GetMessageCount.
            /// </summary>
            internal int? maxEmails;
            internal bool ssl;
            internal bool ignoreClientCertificateErrors;
        }
    }
}
