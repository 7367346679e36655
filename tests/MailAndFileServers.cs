using System;
using System.IO;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;

/// <summary>
/// The loopback mail and file servers that .ci/mail-ftp-servers.sh starts (dovecot, aiosmtpd, pyftpdlib for FTP and FTPS, sshd),
/// found through the same environment variables and defaults as that script.
/// </summary>
internal static class MailAndFileServers
{
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    internal static string Host => Env("TORLENOR_TEST_HOST", "127.0.0.1");
    internal static string Password => Env("TORLENOR_TEST_PASSWORD", "TorleTest-2024");
    internal static string BaseDir => Env("TORLENOR_TEST_SERVERS_DIR", "/var/lib/torlenor-test");
    internal static int ImapPort => int.Parse(Env("TORLENOR_TEST_IMAP_PORT", "10043"));
    internal static int Pop3Port => int.Parse(Env("TORLENOR_TEST_POP3_PORT", "10044"));
    internal static int SmtpPort => int.Parse(Env("TORLENOR_TEST_SMTP_PORT", "10045"));
    internal static int FtpPort => int.Parse(Env("TORLENOR_TEST_FTP_PORT", "10046"));
    internal static int SftpPort => int.Parse(Env("TORLENOR_TEST_SFTP_PORT", "10047"));
    internal static int FtpsPort => int.Parse(Env("TORLENOR_TEST_FTPS_PORT", "10048"));
    internal const string FilesUser = "torlenor-files";
    /// <summary>The private key file of the files user's SSH key pair, which the SFTP server takes in place of the password.</summary>
    internal static string FilesUserKeyFile => Path.Combine(BaseDir, "ssh", FilesUser + "_key");

    /// <summary>
    /// The test classes that use these servers run one after the other: SSH.NET and MimeKit both start BouncyCastle, and
    /// under Mono two threads doing so at once can fail ("Method has zero rva").
    /// </summary>
    internal const string Collection = "Mail and file servers";

    /// <summary>A password as a load URL carries it: encrypted with the master encryptor, as the UI's load URL holds it.</summary>
    internal static string Encrypted(string password) => Web.UrlEncode(QwcHelpers.MasterEncrypt(password));

    /// <summary>
    /// A new mailbox (user) of its own, filled through the SMTP server, which delivers mail for NAME@localhost into
    /// NAME's mailbox: messages from Ada, each with its text and a text attachment "notes-N.txt".
    /// </summary>
    internal static string NewMailbox(string prefix, params string[] subjects)
    {
        var user = prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        using var smtp = new MailKit.Net.Smtp.SmtpClient();
        smtp.Connect(Host, SmtpPort, MailKit.Security.SecureSocketOptions.None);
        for (var i = 0; i < subjects.Length; i++)
        {
            var body = new MimeKit.BodyBuilder { TextBody = "Body of " + subjects[i] };
            body.Attachments.Add("notes-" + (i + 1) + ".txt", System.Text.Encoding.UTF8.GetBytes("notes " + (i + 1)));
            var m = new MimeKit.MimeMessage { Subject = subjects[i], Date = new DateTimeOffset(2024, 3, 1 + i, 10, 30, 0, TimeSpan.FromHours(1)), Body = body.ToMessageBody() };
            m.From.Add(new MimeKit.MailboxAddress("Ada", "ada@example.com"));
            m.To.Add(new MimeKit.MailboxAddress("", user + "@localhost"));
            smtp.Send(m);
        }
        smtp.Disconnect(true);
        return user;
    }

    /// <summary>A folder of its own under the temp folder, for the files a test writes and reads.</summary>
    internal static string NewLocalFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "torlenor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The standalone test services as deploy.config gives them to a connector whose ConnectorConfig allows localhost
    /// access, with file system access on: the servers are on loopback and the tables read and write local files.
    /// </summary>
    internal static ConnectorCfg Cfg
    {
        get
        {
            var s = ConnectorCfgBuilder.StandaloneTestServices;
            return new ConnectorCfg
            {
                IsRunningIntegratedInSense = s.IsRunningIntegratedInSense,
                UserID = s.UserID,
                GetUserSpecificCache = s.GetUserSpecificCache,
                GetUserSpecificSettingsStorer = s.GetUserSpecificSettingsStorer,
                GetUserSpecificAPICallLogger = s.GetUserSpecificAPICallLogger,
                GetLogger = s.GetLogger,
                GetConnectorAndUserScopedInMemoryStore = s.GetConnectorAndUserScopedInMemoryStore,
                GetConnectorScopedInMemoryStore = s.GetConnectorScopedInMemoryStore,
                FileSystemAccess = FileSystemAccess.ALL,
                GetConnectorAndUserScopedSerializationServiceCreator = s.GetConnectorAndUserScopedSerializationServiceCreator,
                GetConnectorScopedSerializationServiceCreator = s.GetConnectorScopedSerializationServiceCreator,
                OAuth2AccessTokenCachingService = s.OAuth2AccessTokenCachingService,
                AllowLocalHostAccess = true,
                ConnectorSettings = s.ConnectorSettings,
                ParamEncryptor = s.ParamEncryptor
            };
        }
    }
}
