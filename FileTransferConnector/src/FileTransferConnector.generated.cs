/*
 * Exposes FTP and SFTP file operations as connector tables: listing a remote directory, returning
 * one remote file raw, downloading files to a local folder, and uploading a local file.
 * PopulateTableSet builds shared parameter objects and declares each table with them.
 * onRequestTable copies the validated values into an Inputs snapshot, and WriteTable picks a
 * handler by table name. Handlers get a client from GetFtp or GetSftp, which both call
 * GetFileTransferClient to set up logging, proxy, certificates and progress and to connect before
 * logging in. The log writer from the last connection is what the LatestLog table reads back.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using static APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType;
using static APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;

namespace FileTransferConnector
{
    public class FileTransferConnector : APIConnectorBase, IUseNonStandardHTTPCalls, IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        /// <summary>
        /// Display name reported to the host for this connector.
        /// </summary>
        public override String Name
        {
            get { return "Garvovex FTP/SFTP Connector"; }
        }

        /// <summary>
        /// Resolves the connector's help identifier to a URL through the base class helper.
        /// </summary>
        public override string HelpUrl
        {
            get
            {
                return ConvertHelpIdToURL("helpid:FTP_connector");
            }
        }

        #region PopulateTableSet

        /// <summary>
        /// Parameter objects are created once in PopulateTableSet and shared by every table
        /// definition that lists them. onRequestTable reads their current values only inside the
        /// validation callback.
        /// </summary>
        private ParameterSimple pHost;
        private ParameterSimple pRemotePath;
        private ParameterSimple pLocalPath;
        private ParameterSimple pSourceFile;
        private ParameterSimple pUserName;
        private ParameterSimple pPassword;
        private ParameterSimple pPathToKeyFile;
        private ParameterSimple pRemoteDir;
        private ParameterSimple pPort;
        private ParameterSimple pFTPMode;
        private ParameterSimple pPassphrase;
        private ParameterSimple pIgnoreProxy;
        private ParameterSimple pIgnoreClientCertificateErrors;

        /// <summary>
        /// Declares the parameters and the SFTP, FTP and log tables. SFTP tables never take
        /// pFTPMode, because GetSftp always connects with SftpAuto. FTP tables never take the
        /// key-file or passphrase parameters, so those stay empty for FTP requests.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            // The Rebex licence key is set before any Rebex type is created here or in later
            // requests.
            Rebex.Licensing.Key = CONSTS.REBEX_KEY;
            pHost = new ParameterSimple("host") { Label = "Host", ParameterMode = eInputParameterMode.QUERY, Type = Normal, IsConnectionParam = true };
            pPort = new ParameterSimple("port") { Label = "Port", ParameterMode = eInputParameterMode.QUERY, Type = Integer, IsConnectionParam = true };
            pUserName = new ParameterSimple("userName") { Label = "User Name", ParameterMode = eInputParameterMode.QUERY, Type = Normal, IsConnectionParam = true };
            // Encrypted and shown as a password field. For SFTP, onRequestTable requires either
            // this or pPathToKeyFile.
            pPassword = new ParameterSimple("password") { Label = "Password", Notes = "Password for login", ParameterMode = eInputParameterMode.QUERY, Type = Normal, UiType = PASSWORD, Encrypted = true, IsConnectionParam = true };
            // Only read by GetSftp, where it is passed with the key file to SshPrivateKey.
            pPassphrase = new ParameterSimple("passphrase") { Label = "Passphrase", Notes = "Enter if you have a passphrase protecting your private key file.", ParameterMode = eInputParameterMode.QUERY, Type = Normal, UiType = PASSWORD, Encrypted = true, IsConnectionParam = true };
            // Only acted on by GetFileTransferClient when the host is not running integrated. In
            // that case it attaches ValidateCertificateIgnoreSelfSigned.
            pIgnoreClientCertificateErrors = new ParameterSimple("ignoreClientCertificateErrors")
            {
                Label = "Allow Self Signed Client Certificate",
                DefaultValue = "False",
                InitialUIValue = "False",
                ParameterMode = eInputParameterMode.GLOBAL,
                Type = BooleanCheckbox,
                Notes = "You might wish to check this if you are receiving an 'Server certificate was rejected by the verifier' error or other certificate related error as long as you are sure you are connecting with the correct server.",
                IsConnectionParam = true
            };
            // When checked, GetFileTransferClient skips both the explicit proxy and the system
            // proxy, even if the environment has a proxy enabled.
            pIgnoreProxy =
                new ParameterSimple("ignoreProxy")
                {
                    Label = "Ignore Proxy",
                    Notes = "Check this if you have configured a global proxy but would like to ignore/bypass it for this request.",
                    ParameterMode = eInputParameterMode.QUERY,
                    Type = BooleanCheckbox,
                    DefaultValue = "False",
                    InitialUIValue = "False",
                    IsConnectionParam = true
                };
            pRemotePath = new ParameterSimple("remotePath") { Label = "Remote Path (e.g. /myFolder/My File.txt)", ParameterMode = eInputParameterMode.QUERY, Type = Normal };
            pRemoteDir = new ParameterSimple("remoteDirectory") { Label = "Remote Directory (e.g. / or /folder1/folder2)", ParameterMode = eInputParameterMode.QUERY, Type = Normal };
            // Destination folder for downloads. GetTableWithList and GetTableWithCount check it
            // with the path permission checker before downloading.
            pLocalPath = new ParameterSimple("targetDirectory") { Label = "Target Directory  (e.g. c:\\" + CONSTS.ProductName + "\\Temp)", Notes = CONSTS.ProductName + " must have write access to this folder.", ParameterMode = eInputParameterMode.QUERY, Type = Normal };
            // Optional. When set, GetSftp checks the path's permission and authenticates with the
            // key instead of a password alone.
            pPathToKeyFile = new ParameterSimple("pathToKeyFile") { Label = "Path To Private Key File", Notes = "This is optional and only necessary if you have configured your SFTP server with a public key.", ParameterMode = eInputParameterMode.QUERY, Type = Normal };
            pSourceFile = new ParameterSimple("sourceFile") { Label = "Source File (e.g. c:\\" + CONSTS.ProductName + "\\Temp\\MyData.txt)", Notes = CONSTS.ProductName + " must have read access to this file.", ParameterMode = eInputParameterMode.QUERY, Type = Normal };
            // The dropdown values are the enum names, so onRequestTable can parse the chosen text
            // back with CurrentValueAsEnum. Passive is both the default and the initial UI value.
            pFTPMode = new ParameterSimple("ftpMode")
            {
                Label = "FTP Mode",
                UiType = DROPDOWN,
                Type = Normal,
                DefaultValue = Rebex.Net.FileTransferMode.Passive.ToString(),
                InitialUIValue = Rebex.Net.FileTransferMode.Passive.ToString(),
                ParameterMode = eInputParameterMode.QUERY,
                IsConnectionParam = true
            }
            .SetPossibleValues(Rebex.Net.FileTransferMode.Passive.ToString(),
                Rebex.Net.FileTransferMode.PassiveTlsExplicit.ToString(),
                Rebex.Net.FileTransferMode.ActiveTlsExplicit.ToString());

            // SFTP Tables
            //
            ts.AddTableDefinition("SFTPListFilesAndFolders")
            .SetNotes("Lists files and folders in the specified directory.")
                .AsRequired(pHost)
                .AsOptional(pPort, pUserName, pPassword, pPathToKeyFile, pPassphrase, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pRemoteDir)
                .AddSpecialTableRequirements(eSpecialTableRequirement.REQUIRES_READ_AND_WRITE_TO_LOCAL_DISK)
            .SetTags("SFTP");

            // Declared as a raw table. GetRaw writes the file bytes directly instead of a
            // DataTable.
            ts.AddTableDefinition("SFTPGetRawFile")
            .SetNotes("Downloads a named file your SFTP and returns the results directly. You can use the URL generated as a 'Web File' source.")
                .AsRequired(pHost)
                .AsOptional(pPort, pUserName, pPassword, pPathToKeyFile, pPassphrase, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pRemotePath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.REQUIRES_READ_AND_WRITE_TO_LOCAL_DISK)
            .SetTags("SFTP")
            .SetIsRaw(TableDefinition.eRawDataType.JSON);

            // Returns one status row with a file count. A wildcard in the remote path can match
            // several files.
            ts.AddTableDefinition("SFTPDownload")
            .SetNotes("Downloads a named file (or files if you use a wildcard '*') from your SFTP server to a local folder. The table returned shows the number of files downloaded.")
                .AsRequired(pHost)
                .AsOptional(pPort, pUserName, pPassword, pPathToKeyFile, pPassphrase, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pRemotePath, pLocalPath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.HAS_LIMITED_SUPPORT_FOR_CLOUD_ENVIRONMENTS, eSpecialTableRequirement.REQUIRES_READ_AND_WRITE_TO_LOCAL_DISK)
            .SetTags("SFTP");

            // Same download as SFTPDownload, but the result has one row per distinct transferred
            // path, collected from progress events.
            ts.AddTableDefinition("SFTPDownloadAndList")
            .SetNotes("Downloads a named file (or files if you use a wildcard '*') from your SFTP server to a local folder. The table returned lists each file downloaded.")
                .AsRequired(pHost)
                .AsOptional(pPort, pUserName, pPassword, pPathToKeyFile, pPassphrase, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pRemotePath, pLocalPath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.HAS_LIMITED_SUPPORT_FOR_CLOUD_ENVIRONMENTS, eSpecialTableRequirement.REQUIRES_READ_AND_WRITE_TO_LOCAL_DISK)
            .SetTags("SFTP");

            ts.AddTableDefinition("SFTPUploadFile")
            .SetNotes("Uploads a named file to your SFTP server from a local folder.")
                .AsRequired(pHost)
                .AsOptional(pPort, pUserName, pPassword, pPathToKeyFile, pPassphrase, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pSourceFile, pRemotePath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.REQUIRES_WRITE_TO_LOCAL_DISK)
            .SetTags("SFTP");

            // FTP Tables
            //
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                // Only declared when the host runs integrated. Its check callback does nothing, so
                // the real test is WriteTable's case that connects, logs in and returns "OK".
                ts.AddTableDefinition("FTPCanAuthenticate")
                    .SetIsConnectionCheckTable(dt => { })
                    .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()))
                    .AsRequired(pHost)
                    .AsOptional(pFTPMode, pPort, pUserName, pPassword, pIgnoreProxy, pIgnoreClientCertificateErrors);
            }

            ts.AddTableDefinition("FTPListFilesAndFolders")
            .SetNotes("Lists files and folders in the specified directory.")
                .AsRequired(pHost)
                .AsOptional(pFTPMode, pPort, pUserName, pPassword, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pRemoteDir)
            .SetTags("FTP");

            ts.AddTableDefinition("FTPGetRawFile")
            .SetNotes("Downloads a named file from your FTP and returns the results directly. You can use the URL generated as a 'Web File' source.")
                .AsRequired(pHost)
                .AsOptional(pFTPMode, pPort, pUserName, pPassword, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pRemotePath)
            .SetTags("FTP")
            .SetIsRaw(TableDefinition.eRawDataType.JSON);

            ts.AddTableDefinition("FTPDownload")
            .SetNotes("Downloads a named file (or files if you use a wildcard '*') from your FTP server to a local folder. The table returned shows the number of files downloaded.")
                .AsRequired(pHost)
                .AsOptional(pFTPMode, pPort, pUserName, pPassword, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pRemotePath, pLocalPath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.HAS_LIMITED_SUPPORT_FOR_CLOUD_ENVIRONMENTS)
            .SetTags("FTP");

            ts.AddTableDefinition("FTPDownloadAndList")
            .SetNotes("Downloads a named file (or files if you use a wildcard '*') from your FTP server to a local folder. The table returned lists each file downloaded.")
                .AsRequired(pHost)
                .AsOptional(pFTPMode, pPort, pUserName, pPassword, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pRemotePath, pLocalPath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.HAS_LIMITED_SUPPORT_FOR_CLOUD_ENVIRONMENTS)
            .SetTags("FTP");

            ts.AddTableDefinition("FTPUploadFile")
            .SetNotes("Uploads a named file to your FTP server from a local folder.")
                .AsRequired(pHost)
                .AsOptional(pFTPMode, pPort, pUserName, pPassword, pIgnoreProxy, pIgnoreClientCertificateErrors)
                .AsRequired(pSourceFile, pRemotePath)
                .AddSpecialTableRequirements(eSpecialTableRequirement.REQUIRES_WRITE_TO_LOCAL_DISK)
            .SetTags("FTP");

            // Takes no parameters. It reads the log writer that GetFileTransferClient stored for
            // this connector and user.
            ts.AddTableDefinition("LatestLog")
            .SetNotes("Retrieves the latest connection logs which may be useful for debugging purposes.<br /><br />This table is for use from the " + CONSTS.ProductName + " UI only.")
            .SetTags("SFTP", "FTP", "Advanced");
        }

        #endregion

        #region Table Handlers

        /// <summary>
        /// Entry point for every table request. It maps old table names, snapshots parameter
        /// values, enforces the SFTP credential rule and then dispatches to WriteTable.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            // Filled inside the validation callback so later handlers read this per-request copy
            // rather than the shared ParameterSimple fields.
            var inputs = new Inputs();

            //backwards compatibility
            if (r.TableName == "SFTPDownloadFile") r.TableName = "SFTPDownload";
            // The renames happen before validation, so the new table's parameter definitions apply
            // to requests using the old names.
            if (r.TableName == "FTPDownloadFile") r.TableName = "FTPDownload";

            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.pRemoteDir = pRemoteDir.CurrentValue;
                inputs.pSourceFile = pSourceFile.CurrentValue;
                inputs.pLocalPath = pLocalPath.CurrentValue;
                inputs.pRemotePath = pRemotePath.CurrentValue;
                inputs.pUserName = pUserName.CurrentValue;
                inputs.pPassword = pPassword.CurrentValue;
                inputs.pHost = pHost.CurrentValue;
                inputs.pPathToKeyFile = pPathToKeyFile.CurrentValue;
                // Stays null when no port is given. GetFileTransferClient then uses the Connect
                // overload without a port.
                inputs.pPort = pPort.CurrentValueAsInt();
                inputs.passphrase = pPassphrase.CurrentValue;
                inputs.ignoreClientCertificateErrors = pIgnoreClientCertificateErrors.CurrentValueAsBool();
                // Takes .Value from the parsed enum. The dropdown's Passive default supplies the
                // text that is parsed when none is chosen.
                inputs.ftpMode = pFTPMode.CurrentValueAsEnum<Rebex.Net.FileTransferMode>().Value;
                inputs.ignoreProxy = pIgnoreProxy.CurrentValueAsBool();
            });

            // SFTP needs a password or a key file. For example, an SFTP request with only a user
            // name is rejected here. FTP requests skip this check, and GetFtp substitutes an empty
            // password.
            if (r.TableName.StartsWith("SFTP") && string.IsNullOrEmpty(inputs.pPassword) && string.IsNullOrEmpty(inputs.pPathToKeyFile))
            {
                throw new APIConnectorException("You must specify at least a password or a path to your private key file.", this);
            }

            WriteTable(r, r.TableName, inputs);
        }

        /// <summary>
        /// Serialises the progress handler in GetTableWithList, which adds to a shared list and
        /// DataTable.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Takes a factory rather than a client so each branch opens its own connection where it
        /// needs it. In the cloud branch, a connection is opened only to confirm the remote file
        /// stream is readable, then closed before WriteRawStreamNoPreview. Elsewhere, the
        /// connection is opened inside the WriteRaw callback and the remote stream is copied
        /// straight into the output stream.
        /// </summary>
        private void GetRaw(Func<Rebex.Net.IFtp> ftpGetter, Inputs i, RequestPackage r)
        {
            if (r.Environment == eEnvironment.CLOUD)
            {
                using (var ftp = ftpGetter())
                {
                    using (var str = ftp.GetDownloadStream(i.pRemotePath))
                    {
                        // A null or unreadable stream stops the request with an error before any
                        // raw output is started.
                        if (str == null || !str.CanRead) throw new APIConnectorException("Cannot read raw response", this);
                    }
                    ftp.Disconnect();
                }

                r.WriteRawStreamNoPreview();
            }
            else
            {
                r.WriteRaw((str) =>
                {
                    using (var ftp = ftpGetter())
                    {
                        using (var s = ftp.GetDownloadStream(i.pRemotePath))
                        {
                            // Copies the whole remote file into the stream supplied by WriteRaw.
                            // The client is disconnected after the copy finishes.
                            s.CopyTo(str);
                        }
                        ftp.Disconnect();
                    }
                });
            }
        }

        /// <summary>
        /// Writes one row per entry returned for pRemoteDir. IsDirectory is stored as the text
        /// "True" or "False". The connection is closed after the table is written, and the caller's
        /// using block then disposes the client.
        /// </summary>
        private void GetListFiles(Rebex.Net.IFtp ftp, Inputs i, RequestPackage r)
        {
            using (var dt = DataHelper.CreateEmptyDataTable("Name", "Path", "IsDirectory", "CreationTime", "LastAccessTime", "LastWriteTime", "Size"))
            {
                foreach (var f in ftp.GetList(i.pRemoteDir))
                {
                    dt.Rows.Add(f.Name, f.Path, f.IsDirectory.ToString(), f.CreationTime, f.LastAccessTime, f.LastWriteTime, f.Length);
                }
                r.WriteSingle(dt);
            }

            ftp.Disconnect();
        }

        /// <summary>
        /// Builds the file list from TransferProgressChanged events raised during the download, not
        /// from a directory listing.
        /// </summary>
        private void GetTableWithList(Rebex.Net.IFtp ftp, Inputs i, RequestPackage r) {
            using (var dt = DataHelper.CreateEmptyDataTable("FileName", "Path")) {
                var items = new List<string>();
                // Progress fires repeatedly for the same file, so each path is added once. For
                // example, three events for /in/a.txt produce one row. This handler runs alongside
                // the progress handler added in GetFileTransferClient.
                ftp.TransferProgressChanged += (_, e) => {
                    lock (_lock) {
                        if (!items.Contains(e.SourceItem.Path)) {
                            items.Add(e.SourceItem.Path);
                            dt.Rows.Add(e.SourceItem.Name, e.SourceItem.Path);
                        }
                    }
                };
                // The local folder is checked before any transfer starts. A refusal throws, and
                // this method has no catch, so the request fails.
                HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.pLocalPath);
                // Only the top level of the remote path is matched, because of NonRecursive. Local
                // files with the same name are overwritten.
                ftp.Download(i.pRemotePath, i.pLocalPath, Rebex.IO.TraversalMode.NonRecursive, Rebex.IO.TransferMethod.Copy,
                    Rebex.IO.ActionOnExistingFiles.OverwriteAll);
                r.WriteSingle(dt);
            }
            ftp.Disconnect();
        }

        /// <summary>
        /// Unlike GetTableWithList, any failure becomes a status row holding the exception message
        /// instead of failing the request.
        /// </summary>
        private void GetTableWithCount(Rebex.Net.IFtp ftp, Inputs i, RequestPackage r)
        {
            using (var status = new DataTable())
            {
                status.Columns.Add("Status");
                status.Columns.Add("FileCount");
                try
                {
                    int count = 0;
                    // Keeps the last reported FilesTotal. If no progress event fires, the count
                    // written is 0.
                    ftp.TransferProgressChanged += (_, e) =>
                    {
                        count = e.FilesTotal;
                    };
                    // This check sits inside the try, so a refused local path is reported as a
                    // status message row.
                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.pLocalPath);
                    ftp.Download(i.pRemotePath, i.pLocalPath, Rebex.IO.TraversalMode.NonRecursive, Rebex.IO.TransferMethod.Copy, Rebex.IO.ActionOnExistingFiles.OverwriteAll);
                    status.Rows.Add("OK", count);
                } catch (Exception e)
                {
                    // The message goes in Status and FileCount is left empty, so callers must
                    // check Status for "OK".
                    status.Rows.Add(e.Message, "");
                }
                r.WriteSingle(status);
            }

            ftp.Disconnect();
        }

        /// <summary>
        /// Checks read access to the local source file, then uploads it to pRemotePath. Both
        /// failures are caught and written as the Status text instead of being thrown.
        /// </summary>
        private void UploadFile(Rebex.Net.IFtp ftp, Inputs i, RequestPackage r)
        {
            using (var status = new DataTable())
            {
                status.Columns.Add("Status");
                try
                {
                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.pSourceFile);
                    ftp.PutFile(i.pSourceFile, i.pRemotePath);
                    status.Rows.Add("OK");
                }
                catch (Exception e)
                {
                    status.Rows.Add(e.Message);
                }
                r.WriteSingle(status);
            }
            ftp.Disconnect();
        }

        /// <summary>
        /// Dispatches on the table name after any legacy rename. Each handler writes its own output
        /// and disconnects. The using blocks here dispose the client afterwards. A name matching no
        /// case writes nothing.
        /// </summary>
        private void WriteTable(RequestPackage r, string tbl, Inputs i)
        {
            switch (tbl)
            {
                case "SFTPListFilesAndFolders":
                    {
                        using (var ftp = GetSftp(i, r)) GetListFiles(ftp, i, r);
                        break;
                    }
                case "SFTPGetRawFile":
                    {
                        // Passes a lambda so GetRaw decides when the connection is opened and
                        // disposed.
                        GetRaw(() => GetSftp(i, r), i, r);
                        break;
                    }
                case "SFTPDownload":
                    {
                        using (var ftp = GetSftp(i, r)) GetTableWithCount(ftp, i, r);
                        break;
                    }
                case "SFTPDownloadAndList":
                    {
                        using (var ftp = GetSftp(i, r)) GetTableWithList(ftp, i, r);
                        break;
                    }
                case "SFTPUploadFile":
                    {
                        using (var ftp = GetSftp(i, r)) UploadFile(ftp, i, r);
                        break;
                    }

                //FTP
                case "FTPCanAuthenticate":
                    {
                        // Reaching the row write means connection and login succeeded, since
                        // GetFtp throws on failure before this point.
                        using (var ftp = GetFtp(i, r))
                        {
                            using (var dt = DataHelper.CreateEmptyDataTable("Status"))
                            {
                                dt.Rows.Add("OK");
                                r.WriteSingle(dt);
                            }
                            ftp.Disconnect();
                        }
                        break;
                    }
                case "FTPListFilesAndFolders":
                    {
                        using (var ftp = GetFtp(i, r)) GetListFiles(ftp, i, r);
                        break;
                    }
                case "FTPGetRawFile":
                    {
                        GetRaw(() => GetFtp(i, r), i, r);
                        break;
                    }
                case "FTPDownload":
                    {
                        using (var ftp = GetFtp(i, r)) GetTableWithCount(ftp, i, r);
                        break;
                    }
                case "FTPDownloadAndList":
                    {
                        using (var ftp = GetFtp(i, r)) GetTableWithList(ftp, i, r);
                        break;
                    }
                case "FTPUploadFile":
                    {
                        using (var ftp = GetFtp(i, r)) UploadFile(ftp, i, r);
                        break;
                    }

                //Advanced
                case "LatestLog":
                    {
                        // Rejected in script runs, so only interactive use can read back the log.
                        if (r.Environment == eEnvironment.SCRIPT)
                        {
                            throw new APIConnectorException("This table can only be used from the user interface.", this);
                        }
                        // The store returns the log writer kept for this connector and user,
                        // or null when there is none, so the log shown is the one left by that
                        // user's most recent table rather than by another user's request.
                        var latestLog = ConnectorAndUserScopedInMemoryStore.Get<RebexLogWriter>(() => null);
                        // Null means no table has run for this connector and user since the store
                        // was empty.
                        if (latestLog != null)
                        {
                            using (var dt = DataHelper.CreateEmptyDataTable("Line", "Timestamp", "Info", "Message"))
                            {
                                // Each message is added as a row. This expects its parts to line
                                // up with the four columns.
                                foreach (var row in latestLog.Messages) dt.Rows.Add(row);
                                r.WriteSingle(dt);
                            }
                        }
                        else throw new APIConnectorException("Please run another table first.", this);

                    }
                    break;

            }
        }

        /// <summary>
        /// Creates and connects a client but does not log in; GetFtp and GetSftp do that. The order
        /// matters: certificate handling, logging, proxy and the progress handler are all attached
        /// before Connect, so they apply to the handshake.
        /// </summary>
        private Rebex.Net.FileTransferClient GetFileTransferClient(RequestPackage r, Inputs i, Rebex.Net.FileTransferMode mode)
        {
            var client = new Rebex.Net.FileTransferClient();

            //trust incoming client certificate
            if (!HostServices.Environment.IsRunningIntegratedInSense && i.ignoreClientCertificateErrors)
            {
                // Only outside integrated hosting, and only when the user asked for it, is the
                // custom certificate check used.
                client.ValidatingCertificate += ValidateCertificateIgnoreSelfSigned;
            }

            // The store keeps one writer per connector and user, creating it on first use.
            // Clearing it means LatestLog shows only the most recent connection.
            var latestLog = ConnectorAndUserScopedInMemoryStore.Get<RebexLogWriter>(() => new RebexLogWriter());
            latestLog.Clear();
            client.LogWriter = latestLog;

            var env = this.HostServices.Environment;
            var proxyEnabled = env.IsProxyEnabled;
            latestLog.Write("Custom", "proxyEnabled = " + proxyEnabled);    //we need to log this to determine whether this code needs to be changed for Server (e.g. to not use environment var for connectivity)
            // The proxy is used only when the environment enables one and the request has not
            // opted out.
            if (proxyEnabled && (!i.ignoreProxy))
            {
                var pc = env.ProxyConfig;
                // An explicit address gives an HTTP CONNECT proxy. With no address, the system
                // proxy settings are applied through SystemProxyHelper, and its messages go to the
                // same log.
                if (!string.IsNullOrEmpty(pc.proxyAddress))
                {
                    // "http://host:port" or "host:port", read as the other socket connectors read it.
                    var proxy = new ProxyConfigHelper(pc);
                    var address = proxy.Host;
                    int? port = proxy.Port;
                    latestLog.Write("Custom", "Setting up HTTP CONNECT proxy host " + address + ", port = " + port);
                    client.Proxy.ProxyType = Rebex.Net.ProxyType.HttpConnect;
                    client.Proxy.Host = address;
                    // When the helper yields no port, the Rebex default proxy port is left in
                    // place.
                    if (port.HasValue) client.Proxy.Port = port.Value;
                    if (!string.IsNullOrEmpty(pc.proxyDomain)) client.Proxy.Domain = pc.proxyDomain;
                    // The password is only set together with a user name; a password without a
                    // user name is ignored.
                    if (!string.IsNullOrEmpty(pc.proxyUsername))
                    {
                        client.Proxy.UserName = pc.proxyUsername;
                        client.Proxy.Password = pc.proxyPassword;
                    }
                }
                else SystemProxyHelper.UseSystemProxy(client, msg => latestLog.Write("Custom", msg));
            }

            // Runs for every progress event. It aborts the transfer when the framework reports
            // cancellation, and maps the percentage onto a 0–100 scale with byte and file counts
            // in the message.
            client.TransferProgressChanged += (sender, e) =>
            {
                if (r.Progress.Cancelled) client.Abort();   //from the connector framework (if the client decides to stop the request)
                r.Progress.Set(100, (int)e.ProgressPercentage, string.Format("Transferred {0} of {1} bytes ({2} of {3} files).", e.BytesTransferred, e.BytesTotal, e.FilesTransferred, e.FilesTotal));  //notify client of progress
            };

            // With no port, Rebex picks the default for the given mode.
            if (i.pPort.HasValue) client.Connect(i.pHost, i.pPort.Value, mode);
            else client.Connect(i.pHost, mode);

            return client;
        }

        /// <summary>
        /// Validates the chain against the server name while allowing an unknown root authority. A
        /// self-signed or privately issued certificate can pass, but other validation failures
        /// still reject.
        /// </summary>
        private static void ValidateCertificateIgnoreSelfSigned(object sender, Rebex.Net.SslCertificateValidationEventArgs e)
        {
            var result = e.CertificateChain.Validate(e.ServerName, Rebex.Security.Certificates.ValidationOptions.AllowUnknownCa);
            if (result.Valid) e.Accept();
            else e.Reject();
        }

        /// <summary>
        /// Per-request copy of parameter values. GetFtp can overwrite pPassword on it without
        /// touching the parameter objects.
        /// </summary>
        private class Inputs
        {
            public string pHost;
            public string pRemotePath;
            public string pLocalPath;
            public string pSourceFile;
            public string pUserName;
            public string pPassword;
            public string pPathToKeyFile;
            public string pRemoteDir;
            public string passphrase;
            public int? pPort;
            public Rebex.Net.FileTransferMode ftpMode;
            public bool ignoreClientCertificateErrors;
            public bool ignoreProxy;
        }

        /// <summary>
        /// Connects in the chosen FTP mode and always logs in. With a user name it uses the given
        /// password or an empty one. Without one it logs in anonymously, since commands fail with a
        /// sequence error if no login was made.
        /// </summary>
        private Rebex.Net.IFtp GetFtp(Inputs i, RequestPackage r)
        {
            Rebex.Net.IFtp ftp = GetFileTransferClient(r, i, i.ftpMode);

            if (!string.IsNullOrEmpty(i.pUserName))
            {
                if (string.IsNullOrEmpty(i.pPassword)) i.pPassword = "";
                ftp.Login(i.pUserName, i.pPassword);
            }
            else
            {
                ftp.Login("anonymous", "email@email.com"); //Rebex return a 503(command sequence error) if you don't login and try to perform a docs.directory
            }
            return ftp;
        }

        /// <summary>
        /// Connects over SFTP and picks the login from what was supplied. A key file plus password
        /// uses both. A key file alone uses just the key. With no key file, a user name means a
        /// password login. With neither a key file nor a user name, no Login call is made.
        /// </summary>
        private Rebex.Net.IFtp GetSftp(Inputs i, RequestPackage r)
        {
            Rebex.Net.IFtp ftp = GetFileTransferClient(r, i, Rebex.Net.FileTransferMode.SftpAuto);

            if (!string.IsNullOrEmpty(i.pPathToKeyFile))
            {
                // The key file's path is checked before SshPrivateKey reads it. pPassphrase may be
                // empty for an unprotected key.
                HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.pPathToKeyFile);
                var key = new Rebex.Net.SshPrivateKey(i.pPathToKeyFile, i.passphrase);
                if (!string.IsNullOrEmpty(i.pPassword))
                {
                    ftp.Login(i.pUserName, i.pPassword, key);
                }
                else
                {
                    ftp.Login(i.pUserName, key);
                }
            }
            else if (!string.IsNullOrEmpty(i.pUserName)) ftp.Login(i.pUserName, i.pPassword);

            return ftp;
        }

        #endregion Table Handlers

        #region Ordering

        /// <summary>
        /// Returns a fixed price band for the connector, independent of which tables are used.
        /// </summary>
        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.PLATINUM;
        }
        #endregion
    }

}
