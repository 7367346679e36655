using System;
using System.IO;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;
using static MailAndFileServers;

/// <summary>
/// The file transfer connector against the loopback FTP (pyftpdlib) and SFTP (sshd) servers of .ci/mail-ftp-servers.sh:
/// a file uploaded from a local folder, then listed and downloaded (by wildcard) into another.
/// </summary>
[Collection(MailAndFileServers.Collection)]
public class FileTransferConnectorTests
{
    private static string Query(string table, int port, string password, string extra) =>
        "connectorID=FileTransferConnector&table=" + table + "&host=" + Host + "&port=" + port + "&userName=" + FilesUser +
        "&password=" + Encrypted(password) + extra + "&format=csv";

    private static void UploadListAndDownload(string prefix, int port, string remoteDir)
    {
        var local = NewLocalFolder();
        var name = Guid.NewGuid().ToString("N") + ".csv";
        File.WriteAllText(Path.Combine(local, name), "id,name\n1,Ada\n");
        var target = NewLocalFolder();
        var remotePath = remoteDir.TrimEnd('/') + "/" + name;

        var upload = ConnectorFactoryTests.RunTable("FileTransferConnector", Query(prefix + "UploadFile", port, Password,
            "&sourceFile=" + Web.UrlEncode(Path.Combine(local, name)) + "&remotePath=" + Web.UrlEncode(remotePath)), cfg: Cfg);
        var list = ConnectorFactoryTests.RunTable("FileTransferConnector", Query(prefix + "ListFilesAndFolders", port, Password,
            "&remoteDirectory=" + Web.UrlEncode(remoteDir)), cfg: Cfg);
        var download = ConnectorFactoryTests.RunTable("FileTransferConnector", Query(prefix + "DownloadAndList", port, Password,
            "&remotePath=" + Web.UrlEncode(remotePath.Substring(0, remotePath.Length - 16) + "*") + "&targetDirectory=" + Web.UrlEncode(target)), cfg: Cfg);

        Assert.Equal("OK", upload.GetRowsThreadSafe(0).Single()["Status"]);
        var listed = list.GetRowsThreadSafe(0).Single(r => (string)r["Name"] == name);
        Assert.Equal("False", listed["IsDirectory"]);
        Assert.Equal("14", listed["Size"].ToString());
        Assert.Equal(name, download.GetRowsThreadSafe(0).Single()["FileName"]);
        Assert.Equal("id,name\n1,Ada\n", File.ReadAllText(Path.Combine(target, name)));
    }

    [Fact]
    public void FtpUploadsListsAndDownloadsAFile()
    {
        UploadListAndDownload("FTP", FtpPort, "/");
    }

    [Fact]
    public void SftpUploadsListsAndDownloadsAFile()
    {
        UploadListAndDownload("SFTP", SftpPort, Path.Combine(BaseDir, "files"));
    }

    [Fact]
    public void AWrongPasswordFailsAndSftpNeedsAPasswordOrAKey()
    {
        var ftp = Assert.ThrowsAny<Exception>(() =>
            ConnectorFactoryTests.RunTable("FileTransferConnector", Query("FTPListFilesAndFolders", FtpPort, "wrong", "&remoteDirectory=%2F"), cfg: Cfg));
        var sftp = Assert.ThrowsAny<Exception>(() =>
            ConnectorFactoryTests.RunTable("FileTransferConnector", Query("SFTPListFilesAndFolders", SftpPort, "wrong", "&remoteDirectory=."), cfg: Cfg));
        var noSecret = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("FileTransferConnector",
            "connectorID=FileTransferConnector&table=SFTPListFilesAndFolders&host=" + Host + "&port=" + SftpPort + "&userName=" + FilesUser + "&remoteDirectory=.", cfg: Cfg));

        Assert.Contains("530", ftp.Message);
        Assert.Contains("Permission denied", sftp.Message);
        Assert.Equal("You must specify at least a password or a path to your private key file.", noSecret.Message);
    }
}
