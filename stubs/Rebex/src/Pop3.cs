// Stand-in for Rebex (see Rebex.csproj): the POP3 client, handing on to MailKit's Pop3Client. Messages are named by
// their sequence number in the session, and by the server's UIDL unique id across sessions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MailKit.Net.Pop3;
using MimeKit;
using Rebex.Mail;
using Rebex.Mime.Headers;

namespace Rebex.Net
{
    [Flags]
    public enum Pop3ListFields
    {
        SequenceNumber = 0,
        UniqueId = 1,
        Length = 2,
        FullHeaders = 7
    }

    public class Pop3MessageInfo
    {
        internal Pop3MessageInfo(int sequenceNumber, string uniqueId, long length, MimeMessage headers)
        {
            SequenceNumber = sequenceNumber;
            UniqueId = uniqueId;
            Length = length;
            if (headers != null)
            {
                MessageId = string.IsNullOrEmpty(headers.MessageId) ? null : new MessageId(headers.MessageId);
                Subject = headers.Subject;
                Date = headers.Headers.Contains(HeaderId.Date) ? new MailDateTime(headers.Date) : null;
                From = new MailAddressCollection(headers.From);
                To = new MailAddressCollection(headers.To);
                CC = new MailAddressCollection(headers.Cc);
                Bcc = new MailAddressCollection(headers.Bcc);
                // This stub holds at most the single id that MimeKit's InReplyTo gives, whereas
                // Rebex lists every id of the In-Reply-To header.
                InReplyTo = new MessageIdCollection(string.IsNullOrEmpty(headers.InReplyTo) ? null : new[] { headers.InReplyTo });
                Headers = new MimeHeaderCollection(headers.Headers);
            }
        }

        public int SequenceNumber { get; }
        public string UniqueId { get; }
        public long Length { get; }
        public MessageId MessageId { get; }
        public string Subject { get; }
        public MailDateTime Date { get; }
        public MailAddressCollection From { get; } = new MailAddressCollection();
        public MailAddressCollection To { get; } = new MailAddressCollection();
        public MailAddressCollection CC { get; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; } = new MailAddressCollection();
        public MessageIdCollection InReplyTo { get; } = new MessageIdCollection(null);
        public MimeHeaderCollection Headers { get; } = new MimeHeaderCollection(null);
    }

    public class Pop3MessageCollection : IEnumerable<Pop3MessageInfo>
    {
        private readonly List<Pop3MessageInfo> _list;

        internal Pop3MessageCollection(List<Pop3MessageInfo> list)
        {
            _list = list;
        }

        public int Count => _list.Count;
        public Pop3MessageInfo this[int index] => _list[index];

        public IEnumerator<Pop3MessageInfo> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Pop3 : NetworkSession
    {
        private readonly Pop3Client _client;

        public Pop3()
        {
            _client = new Pop3Client(CreateProtocolLogger());
        }

        internal override MailKit.MailService Service => _client;

        public int GetMessageCount() => _client.Count;

        private Pop3MessageInfo Info(int index, Pop3ListFields fields, string uid, long length)
        {
            MimeMessage headers = null;
            if ((fields & Pop3ListFields.FullHeaders) == Pop3ListFields.FullHeaders)
            {
                using (var s = _client.GetStream(index, true)) headers = MimeMessage.Load(s);
            }
            return new Pop3MessageInfo(index + 1, uid, length, headers);
        }

        /// <summary>Every message of the mailbox, in sequence order.</summary>
        public Pop3MessageCollection GetMessageList(Pop3ListFields fields)
        {
            var count = _client.Count;
            var uids = count > 0 && (fields & Pop3ListFields.UniqueId) != 0 ? _client.GetMessageUids() : null;
            var sizes = count > 0 && (fields & Pop3ListFields.Length) != 0 ? _client.GetMessageSizes() : null;
            var list = new List<Pop3MessageInfo>();
            for (var i = 0; i < count; i++)
            {
                list.Add(Info(i, fields, uids?[i], sizes?[i] ?? 0));
            }
            return new Pop3MessageCollection(list);
        }

        public Pop3MessageInfo GetMessageInfo(int sequenceNumber, Pop3ListFields fields)
        {
            var i = sequenceNumber - 1;
            return Info(i, fields, (fields & Pop3ListFields.UniqueId) != 0 ? _client.GetMessageUid(i) : null,
                (fields & Pop3ListFields.Length) != 0 ? _client.GetMessageSize(i) : 0);
        }

        public MailMessage GetMailMessage(int sequenceNumber) => new MailMessage(_client.GetMessage(sequenceNumber - 1));
    }
}
