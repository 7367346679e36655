// Stand-in for Rebex (see Rebex.csproj): the IMAP client, handing on to MailKit's ImapClient. A message's unique id
// is written "UIDVALIDITY-UID", so that it names the message in its folder for as long as the folder's UIDVALIDITY stays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Rebex.Mail;
using Rebex.Mime.Headers;

namespace Rebex.Net
{
    public class ImapException : Exception
    {
        public ImapException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public enum ImapFolderListMode
    {
        All,
        Subscribed
    }

    [Flags]
    public enum ImapListFields
    {
        SequenceNumber = 0,
        UniqueId = 1,
        Length = 2,
        Flags = 4,
        Envelope = 0x1F,
        FullHeaders = 0x3F,
        MessageStructure = 0x7F
    }

    [Flags]
    public enum ImapMessageFlags
    {
        None = 0,
        Seen = 1,
        Answered = 2,
        Flagged = 4,
        Deleted = 8,
        Draft = 16,
        Recent = 32
    }

    public enum ImapFlagAction
    {
        Replace,
        Add,
        Remove
    }

    public enum ImapResponseCode
    {
        Ok,
        No,
        Bad
    }

    public class ImapSettings
    {
        /// <summary>MailKit fetches whole messages with BODY.PEEK[] always, so they stay unseen either way.</summary>
        public bool UsePeekForGetMessage { get; set; }
    }

    public class ImapFolder
    {
        public string Name { get; internal set; }
        public bool IsSelectable { get; internal set; }
        public int TotalMessageCount { get; internal set; }
        public int NotSeenMessageCount { get; internal set; }
    }

    public class ImapFolderCollection : IEnumerable<ImapFolder>
    {
        private readonly List<ImapFolder> _list;

        internal ImapFolderCollection(List<ImapFolder> list)
        {
            _list = list;
        }

        public int Count => _list.Count;
        public ImapFolder this[int index] => _list[index];

        public IEnumerator<ImapFolder> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ImapSearchParameter
    {
        internal readonly SearchQuery Query;

        private ImapSearchParameter(SearchQuery query)
        {
            Query = query;
        }

        public static ImapSearchParameter Subject(string text) => new ImapSearchParameter(SearchQuery.SubjectContains(text));

        /// <summary>Sent on or after from and before to.</summary>
        public static ImapSearchParameter Sent(DateTime from, DateTime to) =>
            new ImapSearchParameter(SearchQuery.SentSince(from).And(SearchQuery.SentBefore(to)));

        public static ImapSearchParameter NotSeen => new ImapSearchParameter(SearchQuery.NotSeen);
    }

    public class ImapMessageSet
    {
        internal readonly bool IsAll;
        internal readonly string[] UniqueIds;

        private ImapMessageSet()
        {
            IsAll = true;
        }

        public ImapMessageSet(params string[] uniqueIds)
        {
            UniqueIds = uniqueIds;
        }

        public static ImapMessageSet All => new ImapMessageSet();

        /// <summary>Splits "UIDVALIDITY-UID" into its two numbers.</summary>
        public static bool ParseUniqueId(string uniqueId, out long uidValidity, out long uid)
        {
            uidValidity = 0;
            uid = 0;
            var parts = (uniqueId ?? "").Split('-');
            return parts.Length == 2
                   && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out uidValidity)
                   && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uid);
        }

        internal static string Format(uint uidValidity, UniqueId uid) => uidValidity + "-" + uid.Id;

        /// <summary>The ids that belong to the folder's UIDVALIDITY; others name no message there.</summary>
        internal IList<UniqueId> ToUids(uint uidValidity)
        {
            var ret = new List<UniqueId>();
            foreach (var s in UniqueIds)
            {
                if (ParseUniqueId(s, out var v, out var u) && v == uidValidity && u > 0 && u <= uint.MaxValue)
                {
                    ret.Add(new UniqueId((uint)u));
                }
                else if (!s.Contains("-") && uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var plain) && plain > 0)
                {
                    ret.Add(new UniqueId(plain));
                }
            }
            return ret;
        }
    }

    public class ImapMessageInfo
    {
        internal ImapMessageInfo(IMessageSummary s, uint uidValidity)
        {
            UniqueId = ImapMessageSet.Format(uidValidity, s.UniqueId);
            SequenceNumber = s.Index + 1;
            var env = s.Envelope;
            if (env != null)
            {
                MessageId = string.IsNullOrEmpty(env.MessageId) ? null : new MessageId(env.MessageId);
                Subject = env.Subject;
                Date = env.Date.HasValue ? new MailDateTime(env.Date.Value) : null;
                From = new MailAddressCollection(env.From);
                To = new MailAddressCollection(env.To);
                CC = new MailAddressCollection(env.Cc);
                Bcc = new MailAddressCollection(env.Bcc);
                InReplyTo = new MessageIdCollection(string.IsNullOrEmpty(env.InReplyTo) ? null : new[] { env.InReplyTo });
            }
            Length = s.Size ?? 0;
            Flags = ToFlags(s.Flags ?? MessageFlags.None);
            Headers = new MimeHeaderCollection(s.Headers);
        }

        internal ImapMessageInfo(UniqueId uid, uint uidValidity)
        {
            UniqueId = ImapMessageSet.Format(uidValidity, uid);
        }

        public string UniqueId { get; }
        public int SequenceNumber { get; }
        public MessageId MessageId { get; }
        public string Subject { get; }
        public MailDateTime Date { get; }
        public MailAddressCollection From { get; } = new MailAddressCollection();
        public MailAddressCollection To { get; } = new MailAddressCollection();
        public MailAddressCollection CC { get; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; } = new MailAddressCollection();
        public MessageIdCollection InReplyTo { get; } = new MessageIdCollection(null);
        public long Length { get; }
        public ImapMessageFlags Flags { get; }
        public bool IsSeen => (Flags & ImapMessageFlags.Seen) != 0;
        public MimeHeaderCollection Headers { get; } = new MimeHeaderCollection(null);

        internal static ImapMessageFlags ToFlags(MessageFlags f)
        {
            var ret = ImapMessageFlags.None;
            if ((f & MessageFlags.Seen) != 0) ret |= ImapMessageFlags.Seen;
            if ((f & MessageFlags.Answered) != 0) ret |= ImapMessageFlags.Answered;
            if ((f & MessageFlags.Flagged) != 0) ret |= ImapMessageFlags.Flagged;
            if ((f & MessageFlags.Deleted) != 0) ret |= ImapMessageFlags.Deleted;
            if ((f & MessageFlags.Draft) != 0) ret |= ImapMessageFlags.Draft;
            if ((f & MessageFlags.Recent) != 0) ret |= ImapMessageFlags.Recent;
            return ret;
        }

        internal static MessageFlags ToMessageFlags(ImapMessageFlags f)
        {
            var ret = MessageFlags.None;
            if ((f & ImapMessageFlags.Seen) != 0) ret |= MessageFlags.Seen;
            if ((f & ImapMessageFlags.Answered) != 0) ret |= MessageFlags.Answered;
            if ((f & ImapMessageFlags.Flagged) != 0) ret |= MessageFlags.Flagged;
            if ((f & ImapMessageFlags.Deleted) != 0) ret |= MessageFlags.Deleted;
            if ((f & ImapMessageFlags.Draft) != 0) ret |= MessageFlags.Draft;
            return ret;
        }
    }

    public class ImapMessageCollection : IEnumerable<ImapMessageInfo>
    {
        private readonly List<ImapMessageInfo> _list;

        internal ImapMessageCollection(List<ImapMessageInfo> list)
        {
            _list = list;
        }

        public int Count => _list.Count;
        public ImapMessageInfo this[int index] => _list[index];

        public IEnumerator<ImapMessageInfo> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A message as GetMessages hands it over: its envelope, and the whole message when asked for.</summary>
    public class ImapMessage
    {
        private readonly Imap _imap;
        private readonly UniqueId _uid;

        internal ImapMessage(Imap imap, IMessageSummary summary, uint uidValidity)
        {
            _imap = imap;
            _uid = summary.UniqueId;
            Info = new ImapMessageInfo(summary, uidValidity);
        }

        public ImapMessageInfo Info { get; }

        public MailMessage ToMailMessage() => new MailMessage(_imap.Folder.GetMessage(_uid));
    }

    public class ImapResponseLine
    {
        internal ImapResponseLine(string parameters)
        {
            Parameters = parameters;
        }

        /// <summary>The untagged line after its sequence number, e.g. "FETCH (X-GM-MSGID 1278455344230334865)".</summary>
        public string Parameters { get; }
    }

    public class ImapResponse
    {
        private readonly ImapResponseLine[] _lines;

        internal ImapResponse(ImapResponseCode code, ImapResponseLine[] lines)
        {
            Code = code;
            _lines = lines;
        }

        public ImapResponseCode Code { get; }

        public ImapResponseLine[] GetLines() => _lines;
    }

    public class Imap : NetworkSession
    {
        private readonly ImapClient _client;
        private IMailFolder _folder;
        private string[] _command;

        public Imap()
        {
            _client = new ImapClient(CreateProtocolLogger());
        }

        internal override MailKit.MailService Service => _client;

        internal IMailFolder Folder => _folder ?? throw new ImapException("No folder is selected.");

        public ImapSettings Settings { get; } = new ImapSettings();

        public bool IsBusy { get; private set; }

        public ImapFolder CurrentFolder => new ImapFolder { Name = Folder.FullName, IsSelectable = true, TotalMessageCount = Folder.Count, NotSeenMessageCount = Folder.Unread };

        private IMailFolder GetFolder(string name)
        {
            return string.Equals(name, "INBOX", StringComparison.OrdinalIgnoreCase) ? _client.Inbox : _client.GetFolder(name);
        }

        public ImapFolderCollection GetFolderList(string parent, ImapFolderListMode mode, bool recursive)
        {
            var root = string.IsNullOrEmpty(parent) ? _client.GetFolder(_client.PersonalNamespaces[0]) : GetFolder(parent);
            var folders = recursive
                ? _client.GetFolders(_client.PersonalNamespaces[0], mode == ImapFolderListMode.Subscribed).Where(f => string.IsNullOrEmpty(parent) || f.FullName.StartsWith(root.FullName))
                : root.GetSubfolders(mode == ImapFolderListMode.Subscribed);
            return new ImapFolderCollection(folders.Select(f => new ImapFolder
            {
                Name = f.FullName,
                IsSelectable = (f.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0
            }).ToList());
        }

        public ImapFolder GetFolderInfo(string name)
        {
            var f = GetFolder(name);
            f.Status(StatusItems.Count | StatusItems.Unread);
            return new ImapFolder { Name = f.FullName, IsSelectable = true, TotalMessageCount = f.Count, NotSeenMessageCount = f.Unread };
        }

        public void SelectFolder(string name, bool readOnly)
        {
            var f = GetFolder(name);
            f.Open(readOnly ? FolderAccess.ReadOnly : FolderAccess.ReadWrite);
            _folder = f;
        }

        public ImapMessageCollection Search(params ImapSearchParameter[] parameters)
        {
            var query = parameters.Select(p => p.Query).Aggregate((a, b) => a.And(b));
            var validity = Folder.UidValidity;
            return new ImapMessageCollection(Folder.Search(query).Select(u => new ImapMessageInfo(u, validity)).ToList());
        }

        private static MessageSummaryItems ToItems(ImapListFields fields)
        {
            var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Size | MessageSummaryItems.Flags;
            if ((fields & ImapListFields.Envelope) == ImapListFields.Envelope) items |= MessageSummaryItems.Envelope;
            if ((fields & ImapListFields.FullHeaders) == ImapListFields.FullHeaders) items |= MessageSummaryItems.Headers;
            return items;
        }

        private IList<IMessageSummary> Fetch(ImapMessageSet set, ImapListFields fields)
        {
            var items = ToItems(fields);
            return set.IsAll ? Folder.Fetch(0, -1, items) : Folder.Fetch(set.ToUids(Folder.UidValidity), items);
        }

        /// <summary>Hands each message of the set to the callback in turn; a disconnect from the callback stops it with an ImapException.</summary>
        public void GetMessages(ImapMessageSet set, ImapListFields fields, Action<ImapMessage> callback)
        {
            var validity = Folder.UidValidity;
            var summaries = Fetch(set, fields);
            IsBusy = true;
            try
            {
                foreach (var s in summaries)
                {
                    if (!_client.IsConnected) throw new ImapException("The connection was closed.");
                    callback(new ImapMessage(this, s, validity));
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        public ImapMessageInfo GetMessageInfo(string uniqueId, ImapListFields fields)
        {
            var s = Fetch(new ImapMessageSet(uniqueId), fields).FirstOrDefault();
            return s == null ? null : new ImapMessageInfo(s, Folder.UidValidity);
        }

        /// <summary>The whole message, or null when the folder holds no message with that id.</summary>
        public MailMessage GetMailMessage(string uniqueId)
        {
            var s = Fetch(new ImapMessageSet(uniqueId), ImapListFields.UniqueId).FirstOrDefault();
            return s == null ? null : new MailMessage(Folder.GetMessage(s.UniqueId));
        }

        public void SetMessageFlags(ImapMessageSet set, ImapFlagAction action, ImapMessageFlags flags)
        {
            var uids = set.IsAll ? Folder.Search(SearchQuery.All) : set.ToUids(Folder.UidValidity);
            var f = ImapMessageInfo.ToMessageFlags(flags);
            if (action == ImapFlagAction.Add) Folder.AddFlags(uids, f, true);
            else if (action == ImapFlagAction.Remove) Folder.RemoveFlags(uids, f, true);
            else Folder.SetFlags(uids, f, true);
        }

        /// <summary>Only "FETCH seq X-GM-MSGID|X-GM-THRID|X-GM-LABELS" is served, through MailKit's GMail fetch items.</summary>
        public void SendCommand(string command, params string[] args)
        {
            // Nothing is sent to the server here, unlike Rebex, whose SendCommand sends the
            // command to the server; this stub only keeps the command and its arguments until the
            // next ReadResponse builds an answer from them.
            _command = new[] { command }.Concat(args).ToArray();
        }

        public ImapResponse ReadResponse()
        {
            // Unlike Rebex, which reads the server's reply here, this stub makes the answer
            // itself. It clears the kept command first, so a second call after one SendCommand
            // gets Bad with no lines. Any command other than a three-part FETCH of one of the
            // three Gmail items also gets Bad without reaching the server.
            var c = _command;
            _command = null;
            if (c == null || c.Length != 3 || !c[0].Equals("FETCH", StringComparison.OrdinalIgnoreCase) || !int.TryParse(c[1], out var seq))
            {
                return new ImapResponse(ImapResponseCode.Bad, new ImapResponseLine[0]);
            }
            MessageSummaryItems item;
            switch (c[2].ToUpperInvariant())
            {
                case "X-GM-MSGID": item = MessageSummaryItems.GMailMessageId; break;
                case "X-GM-THRID": item = MessageSummaryItems.GMailThreadId; break;
                case "X-GM-LABELS": item = MessageSummaryItems.GMailLabels; break;
                default: return new ImapResponse(ImapResponseCode.Bad, new ImapResponseLine[0]);
            }
            var lines = Folder.Fetch(seq - 1, seq - 1, item).Select(s =>
            {
                string value;
                if (item == MessageSummaryItems.GMailMessageId) value = s.GMailMessageId?.ToString();
                else if (item == MessageSummaryItems.GMailThreadId) value = s.GMailThreadId?.ToString();
                else value = "(" + string.Join(" ", (s.GMailLabels ?? new List<string>()).Select(l => "\"" + l.Replace("\\", "\\\\") + "\"")) + ")";
                return new ImapResponseLine($"FETCH ({c[2].ToUpperInvariant()} {value})");
            }).ToArray();
            return new ImapResponse(ImapResponseCode.Ok, lines);
        }
    }
}
