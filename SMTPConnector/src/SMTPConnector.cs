/*
 * Defines an email-sending connector that exposes a SendEmail table and, when
 * IsRunningIntegratedInSense is true, a CanAuthenticate table. PopulateTableSet builds the
 * parameter objects and wires them into table definitions whose shape depends on the host mode.
 * onRequestTable later copies the validated values into an Inputs snapshot and dispatches on the
 * table name. Both tables go through ConnectSmtp, which configures a Rebex Smtp client, connects
 * and optionally logs in. SendEmail then builds the MailMessage, adds attachments from the file
 * system, sends it and reports the outcome as a one-row table through writeSendEmailTable. The
 * parameter fields are shared state set in PopulateTableSet and read in onRequestTable, so
 * PopulateTableSet must run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using Rebex.Mail;
using Rebex.Mime.Headers;
using Rebex.Net;

namespace SMTPConnector
{
    public class SMTPConnector : APIConnectorBase
    {
        /// <summary>
        /// Upper bound on message body characters, enforced by the LengthValidationRule on the
        /// message parameter and quoted in its notes.
        /// </summary>
        private const int MAX_MESSAGE_LENGTH = 70000;
        /// <summary>
        /// Key passed to ExtraInfo.Create for every tracked Rebex call, paired with the operation
        /// name Connect, Login or Send.
        /// </summary>
        private const string SMTP_TRACK_KEY = "SMTP";
        /// <summary>
        /// Per-file size limit in megabytes; MAX_NO_ATTACHMENTS below is the highest
        /// fileAttachmentN index that GetFilesToAttach looks up.
        /// </summary>
        private const long MAX_ATTACHMENT_SIZE_MB = 10;
        private const int MAX_NO_ATTACHMENTS = 10;

        /// <summary>
        /// Byte limit used by IsFileTooLarge: 10 * 1024 * 1024 = 10,485,760 bytes. A file of
        /// exactly that length passes, because the comparison is strictly greater-than.
        /// </summary>
        private static readonly long MAX_ATTACHMENT_SIZE_BYTES = MAX_ATTACHMENT_SIZE_MB*1024*1024;

        /// <summary>
        /// Result columns for the standalone SendEmail table; integrated mode drops filesattached.
        /// writeSendEmailTable adds row values in this same order.
        /// </summary>
        private static readonly string[] COLS_STANDALONE = {"status", "result", "filesattached"};
        private static readonly string[] COLS_SENSE = {"status", "result"};

        /// <summary>
        /// Parameter objects created in PopulateTableSet and read back inside the validation
        /// callback in onRequestTable.
        /// </summary>
        private ParameterSimple pFromName;
        private ParameterSimple pFromEmail;
        private ParameterSimple pTo;
        private ParameterSimple pCC;
        private ParameterSimple pBcc;
        private ParameterSimple pSmtpServer;
        private ParameterSimple pMessage;
        private ParameterSimple pSubject;
        private ParameterSimple pUsername;
        private ParameterSimple pPassword;
        private ParameterSimple pFileAttachment1;
        private ParameterSimple pHtml;
        private ParameterSimple pSSLMode;
        private ParameterSimple pDelay;
        private ParameterSimple pPort;
        private ParameterSimple pIgnoreProxy;

        public override string Name
        {
            get { return "Garvovex SMTP Connector"; }
        }

        public override string HelpUrl
        {
            get { return ConvertHelpIdToURL("helpid:SMTP_connector"); }
        }

        /// <summary>
        /// Registers the licence key, creates every parameter with its labels, types and validation
        /// rules, and adds the table definitions. The IsRunningIntegratedInSense flag narrows the
        /// port and SSL choices, makes credentials required, adds CanAuthenticate and leaves out
        /// attachments, delay and proxy bypass.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            // Sets the Rebex licence before any Smtp object is created in ConnectSmtp.
            Rebex.Licensing.Key = CONSTS.REBEX_KEY;

            pUsername = new ParameterSimple("UserName")
            {
                Label = "Username",
                ParameterMode = eInputParameterMode.Required,
                IsConnectionParam = true
            };

            pPassword = new ParameterSimple("Password")
            {
                Label = "Password",
                ParameterMode = eInputParameterMode.Required,
                UiType = eParameterExUIType.Password,
                Encrypted = true,
                IsConnectionParam = true
            };

            pSmtpServer = new ParameterSimple("SMTPServer")
            {
                Label = "SMTP Server",
                ParameterMode = eInputParameterMode.Required,
                IsConnectionParam = true
            };

            var isRunningInSense = HostServices.Environment.IsRunningIntegratedInSense;

            // Local host names are rejected when running integrated or when the environment
            // forbids localhost access; otherwise this rule is not added.
            if (isRunningInSense || !HostServices.Environment.AllowLocalHostAccess)
            {
                pSmtpServer.AddValidationRule(new BlockLocalhostNameValidationRule());
            }

            pPort = new ParameterSimple("Port")
            {
                Label = "Port",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.Number,
                IsConnectionParam = true,
                Maximum = 65535
            };

            // In integrated mode the port becomes a fixed list and any other value fails
            // validation; standalone hosts accept any number up to 65535.
            if (isRunningInSense)
            {
                pPort.UiType = eParameterExUIType.List;
                pPort.SetPossibleValues(new[] { "465", "587", "2525", "2526" }).SetValidateAgainstPossibleVals();
            }

            pSSLMode = new ParameterSimple("SSLmode")
            {
                Label = "SSL Mode",
                ParameterMode = eInputParameterMode.Required,
                UiType = eParameterExUIType.List,
                Notes = "Set SSL mode.",
                IsConnectionParam = true
            };

            // The possible values are SslMode enum names, so ConnectSmtp can turn the chosen
            // string straight back into the enum with Enum.Parse. SslMode.None is offered only
            // outside integrated mode.
            pSSLMode.SetPossibleValues(isRunningInSense
                    ? new[] {SslMode.Implicit.ToString(), SslMode.Explicit.ToString()}
                    : new[] {SslMode.None.ToString(), SslMode.Implicit.ToString(), SslMode.Explicit.ToString()})
                .SetValidateAgainstPossibleVals();

            // Optional display name; SendEmail wraps it around the sender address as name
            // <address> when it is set.
            pFromName = new ParameterSimple("fromName")
            {
                Label = "From Name",
                Notes = "Note - if you do not set this, the UserName used for authentication will be used."
            };

            pIgnoreProxy = new ParameterSimple("ignoreProxy")
            {
                Label = "Ignore Proxy",
                Notes = "Check this if you have configured a global proxy but would like to ignore/bypass it for this request.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Boolean,
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString(),
                IsConnectionParam = true
            };

            // Accepts a single address, unlike To, CC and Bcc, whose EmailValidationRule takes ';'
            // as separator to match the split in addDelimtedEmails.
            pFromEmail = new ParameterSimple("fromEmail")
            {
                Label = "From Email"
            }.AddValidationRule(new EmailValidationRule());

            pTo = new ParameterSimple("to")
            {
                Label = "To",
                Notes = "Enter one or more email addresses separated by semicolon (;)."
            }.AddValidationRule(new EmailValidationRule(";"));

            pCC = new ParameterSimple("cc")
            {
                Label = "CC",
                Notes = "Enter one or more email addresses separated by semicolon (;)."
            }.AddValidationRule(new EmailValidationRule(";"));

            pBcc = new ParameterSimple("bcc")
            {
                Label = "Bcc",
                Notes = "Enter one or more email addresses separated by semicolon (;)."
            }.AddValidationRule(new EmailValidationRule(";"));

            pMessage = new ParameterSimple("message")
            {
                Label = "Message",
                Notes = $"Should be less than {MAX_MESSAGE_LENGTH} characters.",
                UiType = eParameterExUIType.MultiLineText
            }.AddValidationRule(new LengthValidationRule(MAX_MESSAGE_LENGTH));

            pSubject = new ParameterSimple("subject")
            {
                Label = "Subject"
            };

            // Only the first attachment is a declared parameter; in a real request
            // GetFilesToAttach reads fileAttachment1 to fileAttachment10 straight from the query
            // string.
            pFileAttachment1 = new ParameterSimple("fileAttachment1")
            {
                Label = "File Attachment 1",
                Notes =
                    $"See docs for how to attach multiple files. Each attachment must be {MAX_ATTACHMENT_SIZE_MB}MB or smaller."
            };

            // Defaults to true, so the message goes into BodyHtml unless the caller turns this
            // off.
            pHtml = new ParameterSimple("html")
            {
                Label = "HTML",
                Type = eInputParameterType.Boolean,
                DefaultValue = true.ToString(),
                InitialUIValue = true.ToString()
            };


            // Bounded 0–120. A value above zero makes onRequestTable send on a background task and
            // answer the request immediately.
            pDelay = new ParameterSimple("delayInSeconds")
            {
                Label = "Delay (Seconds)",
                Notes =
                    "Queues the email to be sent after this many seconds. This may be useful to give the application a chance to finish reloading before sending a copy of it as an attachment.",
                Type = eInputParameterType.Number,
                Maximum = 120,
                Minimum = 0,
                DefaultValue = "0"
            };

            // Username and password form one parameter set, required in integrated mode and
            // optional otherwise; ConnectSmtp logs in only when both are non-empty.
            var creds = isRunningInSense
                ? new ParameterSet[] {ParameterSetCreator.Required(new ParameterBase[] {pUsername, pPassword})}
                : new ParameterSet[] {ParameterSetCreator.Optional(new ParameterBase[] {pUsername, pPassword})};

            if (isRunningInSense)
            {
                // Connection-check table whose authenticated and error_message columns are named
                // here and filled by WriteStandardAuthTable.
                ts.AddTableDefinition("CanAuthenticate")
                    .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AddParameterSets(creds)
                    .AsRequired(pSmtpServer, pPort, pSSLMode)
                    .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
                ts.AddTableDefinition("SendEmail")
                    .AddParameterSets(creds)
                    .AsRequired(pSmtpServer, pPort, pSSLMode)
                    .AsRequired(pTo, pSubject, pMessage)
                    .AsOptional(pHtml, pFromName, pFromEmail, pCC, pBcc)
                    .SetSchema(COLS_SENSE, eSchemaColumnMode.UserDefined)
                    .SetNotes("Allows you to send an email. <br/><br/> Note that the table will try to send an email when clicking <strong>Preview data</strong>.");
            }
            else
            {
                // CanOnlyBeRequestedOnce is added only to this standalone definition, alongside
                // the attachment, delay and proxy-bypass parameters.
                ts.AddTableDefinition("SendEmail")
                    .AddParameterSets(creds)
                    .AsRequired(pSmtpServer, pPort, pSSLMode)
                    .AsRequired(pTo, pSubject, pMessage)
                    .AsOptional(pHtml, pFromName, pFromEmail, pCC, pBcc)
                    .AsOptional(pFileAttachment1, pDelay, pIgnoreProxy)
                    .AddSpecialTableRequirements(eSpecialTableRequirement.CanOnlyBeRequestedOnce)
                    .SetSchema(COLS_STANDALONE, eSchemaColumnMode.UserDefined)
                    .SetNotes($"Allows you to send an email with up to {MAX_NO_ATTACHMENTS} attachments, each attachment must be {MAX_ATTACHMENT_SIZE_MB}MB or smaller.");
            }
        }



        #region getData
        /// <summary>
        /// Copies parameter values into a fresh Inputs instance inside the validation callback, so
        /// later work, including a delayed background send, reads its own copy rather than the
        /// shared parameter fields. It then dispatches on the table name, and unknown names throw.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var i = new Inputs();
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.fromName = pFromName.CurrentValue;
                i.fromEmail = pFromEmail.CurrentValue;
                i.to = pTo.CurrentValue;
                i.cc = pCC.CurrentValue;
                i.bcc = pBcc.CurrentValue;
                i.SMTPServer = pSmtpServer.CurrentValue;
                i.Port = pPort.CurrentValueAsInt();
                i.Message = pMessage.CurrentValue;
                i.Subject = pSubject.CurrentValue;
                i.Username = pUsername.CurrentValue;
                i.Password = pPassword.CurrentValue;
                i.FileAttachment1 = pFileAttachment1.CurrentValue;
                i.html = pHtml.CurrentValueAsBool();
                i.SSLmode = pSSLMode.CurrentValue;
                i.delayInSeconds = pDelay.CurrentValueAsInt();
                i.ignoreProxy = pIgnoreProxy.CurrentValueAsBool();
                
                // Proxy bypass is not a declared parameter in integrated mode, so it is forced off
                // there and the global proxy applies whenever it is enabled.
                if (HostServices.Environment.IsRunningIntegratedInSense )
                {
                    i.ignoreProxy = false;
                }
            });

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    // The connection is opened and disposed at once, so only connecting and the
                    // optional login are exercised. Exceptions from ConnectSmtp propagate into
                    // WriteStandardAuthTable.
                    WriteStandardAuthTable(r, () =>
                    {
                        using (ConnectSmtp(i, r))
                        {
                        }

                        return null;
                    });
                    break;

                case "SendEmail":
                    // A delay of 30, for example, sleeps 30,000 ms on a task thread and then sends
                    // with a NoOpTableWriter, because the caller has already been answered with
                    // status delayed/unknown. The delayed outcome is never written to the table;
                    // SendEmail only logs its failures.
                    if (i.delayInSeconds > 0)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            System.Threading.Thread.Sleep(i.delayInSeconds.Value * 1000);
                            SendEmail(i, r, new NoOpTableWriter());
                        });
                        writeSendEmailTable(r.TableWriter, "delayed/unknown", $"Delay of {i.delayInSeconds.Value} seconds was requested.", "Unknown.");
                    }
                    else
                    {
                        SendEmail(i, r, r.TableWriter);
                    }
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Collects the non-empty values of fileAttachment1 to fileAttachment10 from the query
        /// string in index order. Gaps are skipped, so attachments 1 and 3 give a two-item list,
        /// and indices above MAX_NO_ATTACHMENTS are never read.
        /// </summary>
        private List<string> GetFilesToAttach(NameValueCollection queryParams)
        {
            var ret = new List<string>();
            var count = 1;
            while (count <= MAX_NO_ATTACHMENTS)
            {
                var f = queryParams[$"fileAttachment{count}"];
                if (!string.IsNullOrEmpty(f))
                {
                    ret.Add(f);
                }

                count++;
            }

            return ret;
        }

        /// <summary>
        /// Builds a UTF-8 Smtp client and adds Rebex trace logging only at Trace level outside
        /// integrated mode. It applies the host proxy unless bypassed, connects, and logs in when
        /// both credentials are present. The caller owns and must dispose the returned client.
        /// Every failure is rewrapped as APIConnectorException, with the inner message in
        /// parentheses.
        /// </summary>
        private Smtp ConnectSmtp(Inputs i, RequestPackage r)
        {
            try
            {
                var ret = new Smtp();
                ret.Encoding = Encoding.UTF8;

                if (
                    Logger.Level == eLogLevel.Trace
                    &&
                    !HostServices.Environment.IsRunningIntegratedInSense
                )
                {
                    ret.LogWriter = new RebexLogger(Logger);
                }

                if (HostServices.Environment.IsProxyEnabled && !i.ignoreProxy)
                {
                    SetProxy(ret.Proxy, HostServices.Environment.ProxyConfig);
                }

                // SSLmode holds an SslMode name from the validated list; Enum.Parse throws on any
                // other text, and the catch below rewraps that error.
                var sslModeToUse = (SslMode) Enum.Parse(typeof(SslMode), i.SSLmode);

                TrackAPICall(() => ret.Connect(i.SMTPServer, i.Port.Value, sslModeToUse), TrackingInfo.Table(r.TableName,
                    ExtraInfo.Create(SMTP_TRACK_KEY, "Connect")));

                // A username alone or a password alone leaves the session unauthenticated.
                if (!string.IsNullOrEmpty(i.Password) && !string.IsNullOrEmpty(i.Username))
                {
                    var supported = ret.GetSupportedAuthenticationMethods();
                    // An empty list means credentials were given but cannot be used, so this fails
                    // rather than continuing without logging in.
                    if (supported.Length == 0)
                    {
                        throw new QwcException($"{pUsername.Label} and {pPassword.Label} specified but server does not support authentication.");
                    }

                    Logger.Trace(this, "GetSupportedAuthenticationMethods returned: " + String.Join(",",supported.Select(a => a.ToString()) ));

                    TrackAPICall(() => ret.Login(i.Username, i.Password), TrackingInfo.Table(r.TableName, ExtraInfo.Create(SMTP_TRACK_KEY, "Login")));
                }

                return ret;
            }
            catch (Exception ex)
            {
                throw new APIConnectorException("Error connecting to SMTP server (" + ex.Message + ")", ex);
            }
        }

        /// <summary>
        /// Copies host, port, domain and credentials from the host proxy configuration into the
        /// Rebex proxy, always as an HTTP CONNECT tunnel.
        /// </summary>
        private static void SetProxy(Proxy proxy, IProxyConfig proxyConfig)
        {
            var proxyConfigHelper = new ProxyConfigHelper(proxyConfig);

            proxy.ProxyType = ProxyType.HttpConnect;
            proxy.Host = proxyConfigHelper.Host;
            proxy.Port = proxyConfigHelper.Port;
            proxy.Domain = proxyConfigHelper.Domain;
            proxy.UserName = proxyConfigHelper.Username;
            proxy.Password = proxyConfigHelper.Password;
        }

        private void addDelimtedEmails(string csvList, MailAddressCollection coll)
        {
            if (!string.IsNullOrEmpty(csvList))
            {
                var parts = csvList.Split(new[] {';'});
                foreach (var p in parts)
                {
                    coll.Add(p.Trim());
                }
            }
        }

        /// <summary>
        /// Reads the length from the file system on each call; callers check File.Exists before
        /// calling.
        /// </summary>
        public static bool IsFileTooLarge(string path)
        {
            var fileInfo = new FileInfo(path);
            return fileInfo.Length > MAX_ATTACHMENT_SIZE_BYTES;
        }

        /// <summary>
        /// Preview path, handling only the single fileAttachment1 value. The path permission check
        /// runs before the file is touched, then existence, then size. An empty value attaches
        /// nothing, while a missing or oversize file throws and aborts the send.
        /// </summary>
        private void addAttachmentsInPreview(string fileAttachment, AttachmentCollection attachments)
        {
            if (!string.IsNullOrEmpty(fileAttachment))
            {
                HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(fileAttachment);
                if (File.Exists(fileAttachment))
                {
                    if (IsFileTooLarge(fileAttachment))
                    {
                        throw new APIConnectorException(
                            $"File {fileAttachment} is larger than the allowed per file maximum of {MAX_ATTACHMENT_SIZE_MB}MB. " +
                            $"You are permitted up to {MAX_NO_ATTACHMENTS} attachments and each must be {MAX_ATTACHMENT_SIZE_MB}MB in size or smaller." +
                            "If you feel you need more please contact us.", this);
                    }

                    attachments.Add(new Attachment(fileAttachment));
                }
                else
                {
                    throw new APIConnectorException("Could not find file " + fileAttachment, this);
                }
            }
        }

        /// <summary>
        /// Real-request path over the list from GetFilesToAttach, applying the same permission,
        /// existence and size checks to each file. The first failing file throws, so the message is
        /// never sent with only part of its attachments.
        /// </summary>
        private void addAttachmentsInRealRequest(List<string> fileAttachments, AttachmentCollection attachments)
        {
            foreach (var fileAttachment in fileAttachments)
            {
                HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(fileAttachment);
                if (File.Exists(fileAttachment))
                {
                    var fileInfo = new FileInfo(fileAttachment);
                    if (IsFileTooLarge(fileAttachment))
                    {
                        throw new APIConnectorException($"File {fileAttachment} not permitted because it is larger than the allowed {MAX_ATTACHMENT_SIZE_MB}MB.", this);
                    }

                    attachments.Add(new Attachment(fileAttachment));
                }
                else
                {
                    throw new APIConnectorException("Could not find file " + fileAttachment, this);
                }
            }
        }

        /// <summary>
        /// Connects, builds and sends one message, then writes a one-row result to tblWriterToUse.
        /// Any exception, from connecting, address parsing, attachments or sending, is logged with
        /// server, port and SSL mode and reported as status failure with its message instead of
        /// propagating. The using block disposes the Smtp client on both paths.
        /// </summary>
        private void SendEmail(Inputs i, RequestPackage r, ITableWriter tblWriterToUse)
        {
            try
            {
                using (Smtp smtp = this.ConnectSmtp(i, r))
                {

                    var addrFrom = !string.IsNullOrEmpty(i.fromEmail) ? i.fromEmail : i.Username;
                    if (string.IsNullOrEmpty(addrFrom))
                    {
                        throw new QwcException("You must specify either a " + pFromEmail.Label + " or " +
                                               pUsername.Label + ".");
                    }

                    MailMessage mail = new MailMessage();
                    mail.Subject = i.Subject;
                    mail.From = string.IsNullOrEmpty(i.fromName)
                        ? new MailAddress(addrFrom)
                        : new MailAddress(i.fromName + " <" + addrFrom + ">");

                    addDelimtedEmails(i.to, mail.To);
                    addDelimtedEmails(i.cc, mail.CC);
                    addDelimtedEmails(i.bcc, mail.Bcc);

                    if (i.html)
                    {
                        mail.BodyHtml = i.Message;
                    }
                    else
                    {
                        mail.BodyText = i.Message;
                    }

                    // Attachments are skipped entirely in integrated mode, where no attachment
                    // parameters are declared.
                    if (!HostServices.Environment.IsRunningIntegratedInSense)
                    {
                        // Data_prev uses the parsed fileAttachment1 parameter, while other
                        // environments re-read the raw query parameters to reach attachments 2 to
                        // 10.
                        if (r.Environment == eEnvironment.Data_prev)
                        {
                            //Single attachment only in preview.
                            addAttachmentsInPreview(i.FileAttachment1, mail.Attachments);
                        }
                        else
                        {
                            var fileAttachments = GetFilesToAttach(r.QueryParams);
                            addAttachmentsInRealRequest(fileAttachments, mail.Attachments);
                        }
                    }



                    TrackAPICall(() => smtp.Send(mail), TrackingInfo.Table(r.TableName, ExtraInfo.Create(SMTP_TRACK_KEY, "Send")));

                    // The third value reports how many attachments were actually added to the
                    // message, for example "2".
                    writeSendEmailTable(tblWriterToUse, "ok", "email sent", mail.Attachments.Count.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex, "Error sending email", new AdditionalInfo
                {
                    {"SMTPServer", i.SMTPServer},
                    {"Port", i.Port},
                    {"SSLmode", i.SSLmode}
                });

                // Failure rows leave the attachment count empty.
                writeSendEmailTable(tblWriterToUse, "failure", ex.Message, "");
            }
        }

        /// <summary>
        /// Writes a single-row DataTable whose columns follow COLS_SENSE or COLS_STANDALONE by host
        /// mode; integrated mode drops fileCount. The DataTable is disposed after WriteTable
        /// returns.
        /// </summary>
        private void writeSendEmailTable(ITableWriter tbl, string status, string result, string fileCount)
        {
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                using (var d = DataHelper.CreateEmptyDataTable(COLS_SENSE))
                {
                    d.Rows.Add(status, result);
                    tbl.WriteTable(d, AdditionalWriteTableInfo.SingleTable);
                }
            }
            else
            {
                using (var d = DataHelper.CreateEmptyDataTable(COLS_STANDALONE))
                {
                    d.Rows.Add(status, result, fileCount);
                    tbl.WriteTable(d, AdditionalWriteTableInfo.SingleTable);
                }
            }
        }
        #endregion // getData

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Community;
        }

        /// <summary>
        /// Per-request snapshot of the parameter values. Port and delayInSeconds are nullable ints;
        /// a null delay compares false against 0 in onRequestTable, so the email is sent
        /// immediately.
        /// </summary>
        private class Inputs
        {
            internal string fromName;
            internal string fromEmail;
            internal string to;
            internal string cc;
            internal string bcc;
            internal string SMTPServer;
            internal int? Port;
            internal string Message;
            internal string Subject;
            internal string Username;
            internal string Password;
            internal string SSLmode;
            internal string FileAttachment1;
            internal bool html;
            internal int? delayInSeconds = 0;
            internal bool ignoreProxy;
        }
    }
}
