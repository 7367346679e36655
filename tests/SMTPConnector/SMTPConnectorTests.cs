/*
 * Sends mail with the SMTP connector through the loopback SMTP server, using Host, SmtpPort,
 * Password, Cfg and BaseDir from MailAndFileServers. The first test sends a message with a file
 * attachment and reads it back with MimeKit from smtp-received, checking recipients, HTML body and
 * attachment bytes. The second shows that a wrong password or a missing file gives a failure row
 * rather than an exception, and that running without Cfg throws.
 */
using System;
using System.IO;
using System.Linq;
using APIConnectorInterfaces;
using MimeKit;
using Xunit;
using static MailAndFileServers;

/// <summary>
/// The SMTP connector sending through the loopback SMTP server (.ci/mail-ftp-servers.sh), which keeps each message
/// it receives in smtp-received/.
/// </summary>
[Collection(MailAndFileServers.Collection)]
public class SMTPConnectorTests
{
    /// <summary>
    /// Two recipients are given in one field separated by "; ", the password is passed through
    /// Encrypted, and extra lands just before format=csv.
    /// </summary>
    private static string SendEmail(string password, string subject, string extra) =>
        "connectorID=SMTPConnector&table=SendEmail&SMTPServer=" + Host + "&Port=" + SmtpPort + "&SSLmode=None" +
        "&UserName=sender&Password=" + Encrypted(password) + "&fromEmail=sender@localhost&to=" + Web.UrlEncode("a@localhost; b@localhost") +
        "&subject=" + Web.UrlEncode(subject) + "&message=" + Web.UrlEncode("<p>Hello</p>") + extra + "&format=csv";

    [Fact]
    public void SendsAMessageWithItsAttachmentThatTheServerReceives()
    {
        var dir = NewLocalFolder();
        var file = Path.Combine(dir, "report.csv");
        File.WriteAllText(file, "a,b\n1,2\n");
        // A unique subject lets the test find its own message among any others already in
        // smtp-received.
        var subject = "SMTP test " + Guid.NewGuid();

        // cfg: Cfg is what lets the connector reach the local server; the last assertion of the
        // next test runs without it and throws.
        var row = ConnectorFactoryTests.RunTable("SMTPConnector", SendEmail(Password, subject, "&fileAttachment1=" + Web.UrlEncode(file)), cfg: Cfg)
            .GetRowsThreadSafe(0).Single();

        Assert.Equal("ok", row["status"]);
        Assert.Equal("1", row["filesattached"]);
        var received = Directory.GetFiles(Path.Combine(BaseDir, "smtp-received"))
            .Select(f => MimeMessage.Load(f)).Single(m => m.Subject == subject);
        // The "; " separated list becomes two separate To mailboxes.
        Assert.Equal(new[] { "a@localhost", "b@localhost" }, received.To.Mailboxes.Select(m => m.Address));
        Assert.Equal("<p>Hello</p>", received.HtmlBody);
        var attachment = (MimePart)received.Attachments.Single();
        Assert.Equal("report.csv", attachment.FileName);
        using var content = new MemoryStream();
        // DecodeTo undoes the transfer encoding, so the attachment is compared with the exact
        // bytes of the file.
        attachment.Content.DecodeTo(content);
        Assert.Equal("a,b\n1,2\n", System.Text.Encoding.UTF8.GetString(content.ToArray()));
    }

    [Fact]
    public void AWrongPasswordOrAMissingAttachmentGivesAFailureRowAndALocalServerIsRefusedUnlessAllowed()
    {
        var wrong = ConnectorFactoryTests.RunTable("SMTPConnector", SendEmail("wrong", "never sent", ""), cfg: Cfg).GetRowsThreadSafe(0).Single();
        var missing = ConnectorFactoryTests.RunTable("SMTPConnector", SendEmail(Password, "never sent", "&fileAttachment1=%2Fno%2Fsuch.csv"), cfg: Cfg)
            .GetRowsThreadSafe(0).Single();

        Assert.Equal("failure", wrong["status"]);
        // A rejected login is reported in the row's result, not thrown.
        Assert.StartsWith("Error connecting to SMTP server (", (string)wrong["result"]);
        Assert.Equal("failure", missing["status"]);
        // A missing attachment file also fails the send as a row, with the file path in the
        // message.
        Assert.Equal("Could not find file /no/such.csv", missing["result"]);
        Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("SMTPConnector", SendEmail(Password, "never sent", "")));
    }
}
