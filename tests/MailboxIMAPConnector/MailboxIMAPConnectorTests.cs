/*
 * Runs the IMAP connector against the loopback mail servers that MailAndFileServers locates, each
 * test on a fresh mailbox that NewMailbox fills over SMTP. Cfg allows localhost and file access.
 * Query builds the load URL with SSL off, an encrypted password and csv output. The first test
 * lists the inbox, then reads and saves one attachment by the UID from that listing; the second
 * marks messages read, filters the list and checks a failed login.
 */
using System;
using System.IO;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;
using static MailAndFileServers;

/// <summary>
/// The IMAP connector against the loopback dovecot of .ci/mail-ftp-servers.sh, on a mailbox of its own that the test
/// fills through the loopback SMTP server.
/// </summary>
[Collection(MailAndFileServers.Collection)]
public class MailboxIMAPConnectorTests
{
    /// <summary>
    /// extra is appended unchanged, so it must start with &amp;; a null password falls back to the
    /// shared test password.
    /// </summary>
    private static string Query(string user, string table, string extra = "", string password = null) =>
        "connectorID=MailboxIMAPConnector&table=" + table + "&Server=" + Host + "&Port=" + ImapPort + "&SSL=false&Username=" + user +
        "&Password=" + Encrypted(password ?? Password) + extra + "&format=csv";

    [Fact]
    public void ListsTheMessagesOfTheInboxAndFetchesOneWithItsAttachment()
    {
        var user = NewMailbox("imap", "First report", "Second report");
        // A fresh folder, so the file can only exist if the download wrote it.
        var target = Path.Combine(NewLocalFolder(), "saved.txt");

        var rows = ConnectorFactoryTests.RunTable("MailboxIMAPConnector", Query(user, "MessagesInFolder"), cfg: Cfg).GetRowsThreadSafe(0);
        // The later runs reuse this UID, so the listing must come first.
        var uid = (string)rows[1]["UID"];
        var attachments = ConnectorFactoryTests.RunTable("MailboxIMAPConnector", Query(user, "MessageAttachments", "&MessageID=" + uid), cfg: Cfg)
            .GetRowsThreadSafe(0);
        var text = ConnectorFactoryTests.RunTable("MailboxIMAPConnector",
            Query(user, "MessageGetAttachmentAsText", "&MessageID=" + uid + "&AttachmentFileName=notes-2.txt"), cfg: Cfg).GetRowsThreadSafe(0).Single();
        var saved = ConnectorFactoryTests.RunTable("MailboxIMAPConnector",
            Query(user, "MessageDownloadAttachment", "&MessageID=" + uid + "&AttachmentFileName=notes-2.txt&TargetPath=" + Web.UrlEncode(target)), cfg: Cfg)
            .GetRowsThreadSafe(0).Single();

        Assert.Equal(new[] { "First report", "Second report" }, rows.Select(r => (string)r["subject"]));
        Assert.Equal("ada@example.com", rows[1]["from"]);
        Assert.Equal(user + "@localhost", rows[1]["to"]);
        // The message date has a one-hour offset: the original time keeps it, the universal time
        // is an hour earlier.
        Assert.Equal("2024-03-02 10:30:00", rows[1]["sentOriginalTime"]);
        Assert.Equal("2024-03-02 09:30:00", rows[1]["sentUniversalTime"]);
        Assert.Equal("Body of Second report", ((string)rows[1]["text"]).Trim());
        Assert.Equal("1", rows[1]["attachments"].ToString());
        Assert.Equal("OK", rows[1]["Status"]);
        Assert.Equal("notes-2.txt", attachments.Single()["FileName"]);
        Assert.Equal("text/plain", attachments.Single()["MimeType"]);
        // The attachment text comes back in the single column named by
        // CONSTS.RAW_Table_Column_Name.
        Assert.Equal("notes 2", text[CONSTS.RAW_Table_Column_Name]);
        Assert.Equal("OK", saved["Status"]);
        Assert.Equal("notes 2", File.ReadAllText(target));
    }

    [Fact]
    public void MarkingAsReadAndTheSearchFiltersNarrowTheListAndAWrongPasswordGivesTheConnectorsMessage()
    {
        var user = NewMailbox("imap", "Invoice March", "Invoice April", "Newsletter");
        var all = ConnectorFactoryTests.RunTable("MailboxIMAPConnector", Query(user, "MessagesInFolder"), cfg: Cfg).GetRowsThreadSafe(0);

        var marked = ConnectorFactoryTests.RunTable("MailboxIMAPConnector",
            Query(user, "MarkMessagesAsRead", "&MessageIDs=" + Web.UrlEncode(all[0]["UID"] + ", " + all[2]["UID"])), cfg: Cfg).GetRowsThreadSafe(0).Single();
        var unread = ConnectorFactoryTests.RunTable("MailboxIMAPConnector", Query(user, "MessagesInFolder", "&UnreadOnly=true"), cfg: Cfg).GetRowsThreadSafe(0);
        // Two subjects match Invoice, and MaxNoEmails=1 keeps only the first.
        var invoices = ConnectorFactoryTests.RunTable("MailboxIMAPConnector", Query(user, "MessagesInFolder", "&Search=Invoice&MaxNoEmails=1"), cfg: Cfg)
            .GetRowsThreadSafe(0);
        var wrong = Assert.Throws<APIConnectorException>(() =>
            ConnectorFactoryTests.RunTable("MailboxIMAPConnector", Query(user, "Folders", password: "wrong"), cfg: Cfg));

        Assert.Equal("2", marked["MessageCount"].ToString());
        Assert.Equal(new[] { "Invoice April" }, unread.Select(r => (string)r["subject"]));
        Assert.Equal(new[] { "Invoice March" }, invoices.Select(r => (string)r["subject"]));
        Assert.StartsWith("Error connecting to IMAP server (", wrong.Message);
    }
}
