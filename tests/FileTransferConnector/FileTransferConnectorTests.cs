/*
 * Drives the file transfer connector end to end through load-URL queries against loopback servers.
 * Each round trip uploads a freshly named CSV from one new local folder, lists the remote
 * directory, then downloads by wildcard into a second new folder and compares the bytes that
 * arrive. UploadListAndDownload is shared by the FTP, FTPS and SFTP cases, which differ only in
 * table prefix, port, remote directory, credentials, extra parameters and configuration. The last
 * case checks the refusals for a wrong password and for SFTP with neither secret.
 */
using System;
using System.IO;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;
using static MailAndFileServers;

/// <summary>
/// The file transfer connector against the loopback FTP and explicit FTPS (pyftpdlib) and SFTP (sshd) servers of
/// .ci/mail-ftp-servers.sh: a file uploaded from a local folder, then listed and downloaded (by wildcard) into another;
/// FTPS with a self-signed certificate, SFTP with a password or the files user's private key file.
/// </summary>
[Collection(MailAndFileServers.Collection)]
public class FileTransferConnectorTests
{
    /// <summary>
    /// With a null password the password parameter is left out entirely, which the key-file SFTP
    /// pass relies on; extra is appended as given, so it must start with "&amp;".
    /// </summary>
    private static string Query(string table, int port, string password, string extra) =>
        "connectorID=FileTransferConnector&table=" + table + "&host=" + Host + "&port=" + port + "&userName=" + FilesUser +
        (password == null ? "" : "&password=" + Encrypted(password)) + extra + "&format=csv";

    private static void UploadListAndDownload(string prefix, int port, string remoteDir, string password, string login = "", ConnectorCfg cfg = null)
    {
        // Without an explicit configuration the shared Cfg is used.
        cfg ??= Cfg;
        var local = NewLocalFolder();
        // The name is a GUID's 32 hex digits plus ".csv", 36 characters in all, so it is unique to
        // this round trip even in a shared remote directory.
        var name = Guid.NewGuid().ToString("N") + ".csv";
        File.WriteAllText(Path.Combine(local, name), "id,name\n1,Ada\n");
        var target = NewLocalFolder();
        var remotePath = remoteDir.TrimEnd('/') + "/" + name;

        var upload = ConnectorFactoryTests.RunTable("FileTransferConnector", Query(prefix + "UploadFile", port, password, login +
            "&sourceFile=" + Web.UrlEncode(Path.Combine(local, name)) + "&remotePath=" + Web.UrlEncode(remotePath)), cfg: cfg);
        var list = ConnectorFactoryTests.RunTable("FileTransferConnector", Query(prefix + "ListFilesAndFolders", port, password, login +
            "&remoteDirectory=" + Web.UrlEncode(remoteDir)), cfg: cfg);
        // Dropping the last 16 characters removes ".csv" and 12 hex digits, so the pattern is the
        // first 20 hex digits of this run's name followed by "*", which matches only the file just
        // uploaded.
        var download = ConnectorFactoryTests.RunTable("FileTransferConnector", Query(prefix + "DownloadAndList", port, password, login +
            "&remotePath=" + Web.UrlEncode(remotePath.Substring(0, remotePath.Length - 16) + "*") + "&targetDirectory=" + Web.UrlEncode(target)), cfg: cfg);

        Assert.Equal("OK", upload.GetRowsThreadSafe(0).Single()["Status"]);
        // The listing may hold files from other runs, so the row is picked by name.
        var listed = list.GetRowsThreadSafe(0).Single(r => (string)r["Name"] == name);
        Assert.Equal("False", listed["IsDirectory"]);
        // "id,name\n1,Ada\n" is 7+1+5+1 = 14 bytes.
        Assert.Equal("14", listed["Size"].ToString());
        Assert.Equal(name, download.GetRowsThreadSafe(0).Single()["FileName"]);
        Assert.Equal("id,name\n1,Ada\n", File.ReadAllText(Path.Combine(target, name)));
    }

    [Fact]
    public void FtpUploadsListsAndDownloadsAFile()
    {
        UploadListAndDownload("FTP", FtpPort, "/", Password);
        // "Allow Self Signed" is a saved setting of the user, not a URL parameter.
        var selfSignedAllowed = Cfg;
        // Only the FTPS pass gets this setting; the plain FTP pass above runs with the base
        // configuration.
        selfSignedAllowed.GetUserSpecificSettingsStorer = SavedSettings.Cfg("ignoreClientCertificateErrors", "True").GetUserSpecificSettingsStorer;
        UploadListAndDownload("FTP", FtpsPort, "/", Password, "&ftpMode=PassiveTlsExplicit", selfSignedAllowed);
    }

    [Fact]
    public void SftpUploadsListsAndDownloadsAFile()
    {
        // Unlike FTP, the SFTP passes address the files directory by its full path under BaseDir.
        UploadListAndDownload("SFTP", SftpPort, Path.Combine(BaseDir, "files"), Password);
        // Second pass with no password: the key file is the only secret, passed through the extra
        // parameters.
        UploadListAndDownload("SFTP", SftpPort, Path.Combine(BaseDir, "files"), null, "&pathToKeyFile=" + Web.UrlEncode(FilesUserKeyFile));
    }

    [Fact]
    public void AWrongPasswordFailsAndSftpNeedsAPasswordOrAKey()
    {
        var ftp = Assert.ThrowsAny<Exception>(() =>
            ConnectorFactoryTests.RunTable("FileTransferConnector", Query("FTPListFilesAndFolders", FtpPort, "wrong", "&remoteDirectory=%2F"), cfg: Cfg));
        var sftp = Assert.ThrowsAny<Exception>(() =>
            ConnectorFactoryTests.RunTable("FileTransferConnector", Query("SFTPListFilesAndFolders", SftpPort, "wrong", "&remoteDirectory=."), cfg: Cfg));
        // Built by hand so that neither a password nor a key file is present.
        var noSecret = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("FileTransferConnector",
            "connectorID=FileTransferConnector&table=SFTPListFilesAndFolders&host=" + Host + "&port=" + SftpPort + "&userName=" + FilesUser + "&remoteDirectory=.", cfg: Cfg));

        // 530 is the FTP reply code for a failed login.
        Assert.Contains("530", ftp.Message);
        Assert.Contains("Permission denied", sftp.Message);
        Assert.Equal("You must specify at least a password or a path to your private key file.", noSecret.Message);
    }
}
