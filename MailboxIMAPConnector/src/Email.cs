/*
 * Holds one message's addresses, times, subject, bodies, size, attachment count and Gmail
 * identifiers, and converts it to and from XML text. Serialise writes the object into a memory
 * stream and decodes the bytes as UTF-8. Get parses that text back, and if parsing throws
 * InvalidOperationException it sanitises the XML and tries once more.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using APIConnectorInterfaces;

namespace MailboxIMAPConnector
{
	public class Email
	{
		public string Uid { get; set; }
		public string Id { get; set; }
		public string To { get; set; }
		public string Cc { get; set; }
		public string Bcc { get; set; }
		public string From { get; set; }
		public string InReplyTo { get; set; }
		public DateTime SentLocalTime { get; set; }
		public DateTime SentOriginalTime { get; set; }
		public DateTime SentUniversalTime { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public string Html { get; set; }
		public long? Size { get; set; }

    public int NumberOfAttachments { get; set; }

    public string GmailMessageId { get; set; }
    public string GmailThreadId { get; set; }
    public string GmailLabels { get; set; }

    public string Serialise()
    {
      using (var ms = new MemoryStream())
      {
        EMAIL_SERIALISER.Serialize(ms, this);

        ms.Position = 0;

        return Encoding.UTF8.GetString(ms.ToArray());
      }
    }

    /// <summary>
    /// Built once when the type loads and shared by Serialise and both parse attempts in Get.
    /// </summary>
    private static readonly XmlSerializer EMAIL_SERIALISER = new XmlSerializer(typeof(Email));

    public static Email Get(string xml)
    {
      try
      {
        // UTF-8 matches the encoding Serialise decodes with, so its output parses back here.
        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
        {
          return (Email)EMAIL_SERIALISER.Deserialize(ms);
        }
      }
      catch (InvalidOperationException)
      {
        // sanitise message
        xml = XmlSanitiser.SanitiseForQlik(xml);

        // The sanitised text gets one retry only, and an exception from this attempt is not
        // caught, so it reaches the caller.
        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
        {
          return (Email)EMAIL_SERIALISER.Deserialize(ms);
        }
      }      
    }
  }
}
