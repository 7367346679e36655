// Stand-in for Rebex (see Rebex.csproj): the mail message, its addresses, headers and attachments, over MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace Rebex.Mime.Headers
{
    public class MailAddress
    {
        /// <summary>Takes "address" or "Display Name &lt;address&gt;".</summary>
        public MailAddress(string address)
        {
            var m = MailboxAddress.Parse(address);
            DisplayName = m.Name;
            Address = m.Address;
        }

        internal MailAddress(MailboxAddress m)
        {
            DisplayName = m.Name;
            Address = m.Address;
        }

        public string DisplayName { get; }
        public string Address { get; }

        internal MailboxAddress ToMailbox() => new MailboxAddress(DisplayName ?? "", Address);

        public override string ToString() => ToMailbox().ToString();
    }

    public class MailAddressCollection : IEnumerable<MailAddress>
    {
        private readonly List<MailAddress> _list = new List<MailAddress>();

        public MailAddressCollection()
        {
        }

        internal MailAddressCollection(InternetAddressList list)
        {
            if (list != null) _list.AddRange(list.Mailboxes.Select(m => new MailAddress(m)));
        }

        public int Count => _list.Count;
        public MailAddress this[int index] => _list[index];

        public void Add(string address)
        {
            _list.Add(new MailAddress(address));
        }

        public void Add(MailAddress address)
        {
            _list.Add(address);
        }

        public static implicit operator MailAddressCollection(MailAddress address)
        {
            var c = new MailAddressCollection();
            c.Add(address);
            return c;
        }

        internal void CopyTo(InternetAddressList list)
        {
            foreach (var a in _list) list.Add(a.ToMailbox());
        }

        public IEnumerator<MailAddress> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => string.Join(", ", _list);
    }

    public class MailDateTime
    {
        private readonly DateTimeOffset _value;

        internal MailDateTime(DateTimeOffset value)
        {
            _value = value;
        }

        public DateTime LocalTime => _value.LocalDateTime;
        /// <summary>The time as written by the sender, in the sender's zone.</summary>
        public DateTime OriginalTime => _value.DateTime;
        public DateTime UniversalTime => _value.UtcDateTime;

        public override string ToString() => _value.ToString("R");
    }

    public class MessageId
    {
        private readonly string _id;

        internal MessageId(string id)
        {
            _id = id;
        }

        public string Id => _id;

        public override string ToString() => "<" + _id + ">";
    }

    public class MessageIdCollection : IEnumerable<MessageId>
    {
        private readonly List<MessageId> _list = new List<MessageId>();

        internal MessageIdCollection(IEnumerable<string> ids)
        {
            if (ids != null) _list.AddRange(ids.Select(i => new MessageId(i)));
        }

        public int Count => _list.Count;

        public IEnumerator<MessageId> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => string.Join(" ", _list);
    }

    public class ContentType
    {
        internal ContentType(MimeKit.ContentType type)
        {
            MediaType = type?.MimeType;
        }

        public string MediaType { get; }

        public override string ToString() => MediaType;
    }

    public class MimeHeader
    {
        internal MimeHeader(Header header)
        {
            Name = header.Field;
            Raw = Encoding.UTF8.GetString(header.RawValue).Trim();
        }

        public string Name { get; }
        /// <summary>The value as it stands in the message, undecoded.</summary>
        public string Raw { get; }

        public override string ToString() => Name + ": " + Raw;
    }

    public class MimeHeaderCollection : IEnumerable<MimeHeader>
    {
        private readonly List<MimeHeader> _list;

        internal MimeHeaderCollection(HeaderList headers)
        {
            _list = headers == null ? new List<MimeHeader>() : headers.Select(h => new MimeHeader(h)).ToList();
        }

        public int Count => _list.Count;
        public MimeHeader this[int index] => _list[index];

        public IEnumerator<MimeHeader> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rebex.Mail
{
    using Rebex.Mime.Headers;

    public class Attachment
    {
        private readonly MimePart _part;

        /// <summary>Attaches the file at path, its type guessed from the file name.</summary>
        public Attachment(string path)
        {
            var bytes = File.ReadAllBytes(path);
            _part = new MimePart(MimeTypes.GetMimeType(path))
            {
                Content = new MimeContent(new MemoryStream(bytes)),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = Path.GetFileName(path)
            };
        }

        internal Attachment(MimePart part)
        {
            _part = part;
        }

        internal MimePart Part => _part;

        public string FileName => _part.FileName;
        public ContentType ContentType => new ContentType(_part.ContentType);

        /// <summary>Writes the decoded content.</summary>
        public void Save(Stream output)
        {
            _part.Content.DecodeTo(output);
        }

        public void Save(string path)
        {
            using (var f = File.Create(path)) Save(f);
        }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> _list = new List<Attachment>();

        public int Count => _list.Count;
        public Attachment this[int index] => _list[index];

        public void Add(Attachment attachment)
        {
            _list.Add(attachment);
        }

        public IEnumerator<Attachment> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MailMessage
    {
        public MailMessage()
        {
        }

        /// <summary>Reads subject, addresses, bodies and attachments out of a parsed message.</summary>
        internal MailMessage(MimeMessage m)
        {
            Subject = m.Subject;
            From = new MailAddressCollection(m.From);
            To = new MailAddressCollection(m.To);
            CC = new MailAddressCollection(m.Cc);
            Bcc = new MailAddressCollection(m.Bcc);
            BodyText = m.TextBody;
            BodyHtml = m.HtmlBody;
            Headers = new MimeHeaderCollection(m.Headers);
            foreach (var a in m.Attachments.OfType<MimePart>()) Attachments.Add(new Attachment(a));
        }

        public string Subject { get; set; }
        public MailAddressCollection From { get; set; } = new MailAddressCollection();
        public MailAddressCollection To { get; private set; } = new MailAddressCollection();
        public MailAddressCollection CC { get; private set; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; private set; } = new MailAddressCollection();
        public string BodyText { get; set; }
        public string BodyHtml { get; set; }
        public bool HasBodyText => BodyText != null;
        public bool HasBodyHtml => BodyHtml != null;
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        /// <summary>
        /// A message built in code keeps this collection empty whatever Subject, addresses or
        /// bodies are set, and ToMimeMessage ignores it, unlike Rebex, where the header collection
        /// holds the message's own headers.
        /// </summary>
        public MimeHeaderCollection Headers { get; private set; } = new MimeHeaderCollection(null);

        internal MimeMessage ToMimeMessage()
        {
            var m = new MimeMessage();
            m.Subject = Subject ?? "";
            From.CopyTo(m.From);
            To.CopyTo(m.To);
            CC.CopyTo(m.Cc);
            Bcc.CopyTo(m.Bcc);
            var b = new BodyBuilder { TextBody = BodyText, HtmlBody = BodyHtml };
            foreach (var a in Attachments) b.Attachments.Add(a.Part);
            m.Body = b.ToMessageBody();
            return m;
        }
    }
}
