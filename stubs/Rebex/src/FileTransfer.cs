// Stand-in for Rebex (see Rebex.csproj): the file transfer client, handing on to FluentFTP for FTP and explicit FTPS
// and to SSH.NET for SFTP. Connect only chooses host, port and protocol: both libraries need the credentials to open
// the session, so the connection is made by Login.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Proxy.SyncProxy;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Rebex.IO;

namespace Rebex.IO
{
    public enum TraversalMode
    {
        Recursive,
        NonRecursive,
        MatchFilesShallow
    }

    public enum TransferMethod
    {
        Copy,
        Move
    }

    public enum ActionOnExistingFiles
    {
        ThrowException,
        OverwriteAll,
        SkipAll
    }

    public class FileSystemItem
    {
        public string Name { get; internal set; }
        /// <summary>The full remote path.</summary>
        public string Path { get; internal set; }
        public bool IsDirectory { get; internal set; }
        public bool IsFile => !IsDirectory;
        public DateTime? CreationTime { get; internal set; }
        public DateTime? LastAccessTime { get; internal set; }
        public DateTime? LastWriteTime { get; internal set; }
        public long Length { get; internal set; }
    }

    public class FileSystemItemCollection : IEnumerable<FileSystemItem>
    {
        private readonly List<FileSystemItem> _list;

        internal FileSystemItemCollection(List<FileSystemItem> list)
        {
            _list = list;
        }

        public int Count => _list.Count;
        public FileSystemItem this[int index] => _list[index];

        public IEnumerator<FileSystemItem> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rebex.Net
{
    public enum FileTransferMode
    {
        Active,
        Passive,
        ActiveTlsExplicit,
        PassiveTlsExplicit,
        Sftp,
        SftpAuto
    }

    public class SshPrivateKey
    {
        internal readonly string Path;
        internal readonly string Passphrase;

        /// <summary>The key file is read when the session logs in with it.</summary>
        public SshPrivateKey(string path, string passphrase)
        {
            Path = path;
            Passphrase = passphrase;
        }

        internal IPrivateKeySource Load() => string.IsNullOrEmpty(Passphrase) ? new PrivateKeyFile(Path) : new PrivateKeyFile(Path, Passphrase);
    }

    public class TransferProgressChangedEventArgs : EventArgs
    {
        public double ProgressPercentage { get; internal set; }
        public long BytesTransferred { get; internal set; }
        public long BytesTotal { get; internal set; }
        public int FilesTransferred { get; internal set; }
        public int FilesTotal { get; internal set; }
        public FileSystemItem SourceItem { get; internal set; }
    }

    public interface IFtp : IDisposable
    {
        event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;
        void Login(string userName, string password);
        void Login(string userName, SshPrivateKey privateKey);
        void Login(string userName, string password, SshPrivateKey privateKey);
        FileSystemItemCollection GetList(string remotePath);
        Stream GetDownloadStream(string remotePath);
        void Download(string remotePath, string localDirectoryPath, TraversalMode traversalMode, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles);
        long PutFile(string localPath, string remotePath);
        void Disconnect();
    }

    public class FileTransferClient : IFtp
    {
        private static int _lastId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _lastId);
        private string _host;
        private int _port;
        private FileTransferMode _mode;
        private FtpClient _ftp;
        private SftpClient _sftp;
        private volatile bool _aborted;

        public ILogWriter LogWriter { get; set; }
        public Proxy Proxy { get; } = new Proxy();

        public event EventHandler<SslCertificateValidationEventArgs> ValidatingCertificate;
        public event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;

        private bool IsSftp => _mode == FileTransferMode.Sftp || _mode == FileTransferMode.SftpAuto;

        private void Log(string area, string message)
        {
            LogWriter?.Write(LogLevel.Info, GetType(), _id, area, message);
        }

        public void Connect(string serverName, FileTransferMode mode)
        {
            Connect(serverName, mode == FileTransferMode.Sftp || mode == FileTransferMode.SftpAuto ? 22 : 21, mode);
        }

        public void Connect(string serverName, int serverPort, FileTransferMode mode)
        {
            _host = serverName;
            _port = serverPort;
            _mode = mode;
            Log("Info", $"Connecting to {serverName}:{serverPort} using {mode}.");
        }

        public void Login(string userName, string password)
        {
            Login(userName, password, null);
        }

        public void Login(string userName, SshPrivateKey privateKey)
        {
            Login(userName, null, privateKey);
        }

        public void Login(string userName, string password, SshPrivateKey privateKey)
        {
            if (IsSftp) LoginSftp(userName, password, privateKey);
            else LoginFtp(userName, password);
            Log("Info", $"Logged in as {userName}.");
        }

        private void LoginFtp(string userName, string password)
        {
            var credentials = new NetworkCredential(userName, password ?? "");
            if (Proxy.ProxyType == ProxyType.HttpConnect && !string.IsNullOrEmpty(Proxy.Host))
            {
                _ftp = new FtpClientHttp11Proxy(new FtpProxyProfile
                {
                    ProxyHost = Proxy.Host,
                    ProxyPort = Proxy.Port,
                    ProxyCredentials = Proxy.Credentials,
                    FtpHost = _host,
                    FtpPort = _port,
                    FtpCredentials = credentials
                });
            }
            else
            {
                _ftp = new FtpClient(_host, credentials, _port);
            }
            _ftp.Config.DataConnectionType = _mode == FileTransferMode.Active || _mode == FileTransferMode.ActiveTlsExplicit
                ? FtpDataConnectionType.AutoActive
                : FtpDataConnectionType.AutoPassive;
            if (_mode == FileTransferMode.ActiveTlsExplicit || _mode == FileTransferMode.PassiveTlsExplicit)
            {
                _ftp.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                _ftp.ValidateCertificate += (control, e) =>
                    e.Accept = SslCertificateValidationEventArgs.Check(this, ValidatingCertificate, _host, e.Certificate, e.Chain, e.PolicyErrors);
            }
            _ftp.LegacyLogger = (level, message) => Log("FTP", message);
            _ftp.Connect();
        }

        private void LoginSftp(string userName, string password, SshPrivateKey privateKey)
        {
            var methods = new List<AuthenticationMethod>();
            if (privateKey != null) methods.Add(new PrivateKeyAuthenticationMethod(userName, privateKey.Load()));
            if (password != null) methods.Add(new PasswordAuthenticationMethod(userName, password));
            var info = Proxy.ProxyType == ProxyType.HttpConnect && !string.IsNullOrEmpty(Proxy.Host)
                ? new ConnectionInfo(_host, _port, userName, ProxyTypes.Http, Proxy.Host, Proxy.Port, Proxy.UserName, Proxy.Password, methods.ToArray())
                : new ConnectionInfo(_host, _port, userName, methods.ToArray());
            _sftp = new SftpClient(info);
            _sftp.HostKeyReceived += (s, e) => Log("SSH", $"Server host key: {e.HostKeyName} {e.FingerPrintSHA256}.");
            _sftp.Connect();
        }

        private void EnsureLoggedIn()
        {
            if (_ftp == null && _sftp == null) throw new InvalidOperationException("Not logged in.");
        }

        public FileSystemItemCollection GetList(string remotePath)
        {
            EnsureLoggedIn();
            Log("Info", "Listing " + remotePath);
            var list = new List<FileSystemItem>();
            if (_sftp != null)
            {
                foreach (var f in _sftp.ListDirectory(remotePath).Where(f => f.Name != "." && f.Name != ".."))
                {
                    list.Add(new FileSystemItem
                    {
                        Name = f.Name, Path = f.FullName, IsDirectory = f.IsDirectory,
                        LastAccessTime = f.LastAccessTime, LastWriteTime = f.LastWriteTime, Length = f.Length
                    });
                }
            }
            else
            {
                foreach (var f in _ftp.GetListing(remotePath))
                {
                    list.Add(new FileSystemItem
                    {
                        Name = f.Name, Path = f.FullName, IsDirectory = f.Type == FtpObjectType.Directory,
                        CreationTime = f.Created == DateTime.MinValue ? (DateTime?)null : f.Created,
                        LastWriteTime = f.Modified == DateTime.MinValue ? (DateTime?)null : f.Modified,
                        Length = f.Size
                    });
                }
            }
            return new FileSystemItemCollection(list);
        }

        public Stream GetDownloadStream(string remotePath)
        {
            EnsureLoggedIn();
            Log("Info", "Downloading " + remotePath);
            return _sftp != null ? (Stream)_sftp.OpenRead(remotePath) : _ftp.OpenRead(remotePath, FtpDataType.Binary);
        }

        /// <summary>
        /// Downloads the file, or with a wildcard ('*', '?') in its name the matching files of that folder, into the
        /// local folder. A wildcard that matches nothing downloads nothing.
        /// </summary>
        public void Download(string remotePath, string localDirectoryPath, TraversalMode traversalMode, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles)
        {
            EnsureLoggedIn();
            var slash = remotePath.LastIndexOf('/');
            var dir = slash < 0 ? "." : slash == 0 ? "/" : remotePath.Substring(0, slash);
            var name = remotePath.Substring(slash + 1);
            List<FileSystemItem> files;
            if (name.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                var re = new Regex("^" + Regex.Escape(name).Replace("\\*", ".*").Replace("\\?", ".") + "$");
                files = GetList(dir).Where(f => !f.IsDirectory && re.IsMatch(f.Name)).ToList();
            }
            else
            {
                var item = GetList(dir).FirstOrDefault(f => f.Name == name);
                if (item == null) throw new FileNotFoundException("Remote file not found: " + remotePath, remotePath);
                // traversalMode is never read in this stub: a remote folder gives only the files
                // directly inside it, whereas Rebex with TraversalMode.Recursive also downloads
                // the files of its subfolders.
                files = item.IsDirectory ? GetList(remotePath).Where(f => !f.IsDirectory).ToList() : new List<FileSystemItem> { item };
            }

            var total = files.Sum(f => f.Length);
            var done = 0L;
            for (var i = 0; i < files.Count; i++)
            {
                var f = files[i];
                var target = Path.Combine(localDirectoryPath, f.Name);
                if (File.Exists(target))
                {
                    if (actionOnExistingFiles == ActionOnExistingFiles.SkipAll) continue;
                    if (actionOnExistingFiles == ActionOnExistingFiles.ThrowException) throw new IOException("Local file already exists: " + target);
                }
                using (var from = GetDownloadStream(f.Path))
                using (var to = File.Create(target))
                {
                    done = Copy(from, to, f, i, files.Count, done, total);
                }
                if (transferMethod == TransferMethod.Move) Delete(f.Path);
            }
        }

        private void Delete(string remotePath)
        {
            if (_sftp != null) _sftp.DeleteFile(remotePath);
            else _ftp.DeleteFile(remotePath);
        }

        public long PutFile(string localPath, string remotePath)
        {
            EnsureLoggedIn();
            Log("Info", "Uploading " + localPath + " to " + remotePath);
            var item = new FileSystemItem { Name = Path.GetFileName(localPath), Path = localPath, Length = new FileInfo(localPath).Length };
            using (var from = File.OpenRead(localPath))
            using (var to = _sftp != null ? (Stream)_sftp.Create(remotePath) : _ftp.OpenWrite(remotePath, FtpDataType.Binary))
            {
                return Copy(from, to, item, 0, 1, 0, item.Length);
            }
        }

        /// <summary>Copies one file, reporting progress after each block and once at its end.</summary>
        private long Copy(Stream from, Stream to, FileSystemItem item, int index, int filesTotal, long doneBefore, long bytesTotal)
        {
            var buffer = new byte[64 * 1024];
            var done = doneBefore;
            int n;
            while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (_aborted) throw new OperationCanceledException("The transfer was aborted.");
                to.Write(buffer, 0, n);
                done += n;
                Progress(item, index, filesTotal, done, bytesTotal);
            }
            Progress(item, index + 1, filesTotal, done, bytesTotal);
            return done;
        }

        private void Progress(FileSystemItem item, int filesTransferred, int filesTotal, long bytes, long bytesTotal)
        {
            TransferProgressChanged?.Invoke(this, new TransferProgressChangedEventArgs
            {
                SourceItem = item,
                FilesTransferred = filesTransferred,
                FilesTotal = filesTotal,
                BytesTransferred = bytes,
                BytesTotal = bytesTotal,
                ProgressPercentage = bytesTotal > 0 ? 100.0 * bytes / bytesTotal : 100.0 * filesTransferred / Math.Max(1, filesTotal)
            });
        }

        /// <summary>Stops the transfer in progress at its next block.</summary>
        public void Abort()
        {
            _aborted = true;
        }

        public void Disconnect()
        {
            if (_sftp != null && _sftp.IsConnected) _sftp.Disconnect();
            if (_ftp != null && _ftp.IsConnected) _ftp.Disconnect();
            Log("Info", "Disconnected.");
        }

        public void Dispose()
        {
            _sftp?.Dispose();
            _ftp?.Dispose();
        }
    }
}
