/*
 * Runs the POP3 connector against the same loopback servers and Cfg as the IMAP tests, each test
 * on a fresh mailbox filled over SMTP, with a csv load URL, SSL off and an encrypted password. The
 * first test lists the messages, then fetches one message's attachments, attachment text and
 * headers by UID. The second checks MaxNoEmails and the messages for a wrong password and an
 * unknown message ID.
 */
using System;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;
using static MailAndFileServers;

/// <summary>
/// The POP3 connector against the loopback dovecot of .ci/mail-ftp-servers.sh, on a mailbox of its own that the test
/// fills through the loopback SMTP server.
/// </summary>
[Collection(MailAndFileServers.Collection)]
public class MailboxPOP3ConnectorTests
{
    /// <summary>
    /// extra must start with &amp;; a null password falls back to MailAndFileServers.Password.
    /// </summary>
    private static string Query(string user, string table, string extra = "", string password = null) =>
        "connectorID=MailboxPOP3Connector&table=" + table + "&Server=" + Host + "&Port=" + Pop3Port + "&SSL=false&Username=" + user +
        "&Password=" + Encrypted(password ?? Password) + extra + "&format=csv";

    [Fact]
    public void ListsTheMessagesOfTheMailboxAndFetchesOneWithItsAttachment()
    {
        var user = NewMailbox("pop3", "First report", "Second report");

        var rows = ConnectorFactoryTests.RunTable("MailboxPOP3Connector", Query(user, "MessagesInFolder"), cfg: Cfg).GetRowsThreadSafe(0);
        // This UID of the second message keys the three runs that follow.
        var uid = (string)rows[1]["UID"];
        var attachments = ConnectorFactoryTests.RunTable("MailboxPOP3Connector", Query(user, "MessageAttachments", "&MessageID=" + uid), cfg: Cfg)
            .GetRowsThreadSafe(0);
        var text = ConnectorFactoryTests.RunTable("MailboxPOP3Connector",
            Query(user, "MessageGetAttachmentAsText", "&MessageID=" + uid + "&AttachmentFileName=notes-2.txt"), cfg: Cfg).GetRowsThreadSafe(0).Single();
        var headers = ConnectorFactoryTests.RunTable("MailboxPOP3Connector", Query(user, "MessageHeaders", "&MessageID=" + uid), cfg: Cfg)
            .GetRowsThreadSafe(0);

        Assert.Equal(new[] { "First report", "Second report" }, rows.Select(r => (string)r["subject"]));
        Assert.Equal("ada@example.com", rows[1]["from"]);
        Assert.Equal(user + "@localhost", rows[1]["to"]);
        // The universal time is an hour before the message's local time, because of the one-hour
        // offset NewMailbox sets.
        Assert.Equal("2024-03-02 09:30:00", rows[1]["sentUniversalTime"]);
        Assert.Equal("Body of Second report", ((string)rows[1]["text"]).Trim());
        Assert.Equal("1", rows[1]["attachments"].ToString());
        Assert.Equal("OK", rows[1]["Status"]);
        Assert.Equal("notes-2.txt", attachments.Single()["FileName"]);
        Assert.Equal("notes 2", text[CONSTS.RAW_Table_Column_Name]);
        // Headers come back one per row as name and value, so the check looks for the Subject row.
        Assert.Contains(headers, h => (string)h["HeaderName"] == "Subject" && (string)h["HeaderValue"] == "Second report");
    }

    [Fact]
    public void TheMaximumCutsTheListAndAWrongPasswordOrAnUnknownMessageGivesTheConnectorsMessage()
    {
        var user = NewMailbox("pop3", "Invoice March", "Invoice April");

        // Of the two messages, MaxNoEmails=1 lists only the first.
        var first = ConnectorFactoryTests.RunTable("MailboxPOP3Connector", Query(user, "MessagesInFolder", "&MaxNoEmails=1"), cfg: Cfg).GetRowsThreadSafe(0);
        var wrong = Assert.Throws<APIConnectorException>(() =>
            ConnectorFactoryTests.RunTable("MailboxPOP3Connector", Query(user, "MessagesInFolder", password: "wrong"), cfg: Cfg));
        var unknown = Assert.Throws<APIConnectorException>(() =>
            ConnectorFactoryTests.RunTable("MailboxPOP3Connector", Query(user, "MessageAttachments", "&MessageID=nosuchid"), cfg: Cfg));

        Assert.Equal(new[] { "Invoice March" }, first.Select(r => (string)r["subject"]));
        Assert.StartsWith("Error connecting to POP3 server (", wrong.Message);
        // An ID no message has gets the connector's own error, quoting the ID.
        Assert.StartsWith("Could not find message with ID='nosuchid'.", unknown.Message);
    }
}
