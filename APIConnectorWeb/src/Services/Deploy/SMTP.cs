/*
 * Holds SMTP settings read from XML, keeping Port and EnableSSL as raw strings and converting them
 * on each read. Alerts go on or off through DisableAll, which also clears the nested
 * EmailAlertsFor flags.
 */
using System.Xml.Serialization;

namespace APIConnectorWeb.Services.Deploy
{
	public class SMTP
	{
		/// <summary>
		/// The result has Enabled and every alert flag false; Host, PortAsString and the other
		/// strings stay null, so reading Port on it throws.
		/// </summary>
		public static SMTP CreateEmptyDummy()
		{
			var emailAlertsFor = new EmailAlertsFor();

			var dummySmtp = new SMTP()
			{
				EmailAlertsFor = emailAlertsFor
			};

			dummySmtp.DisableAll();

			return dummySmtp;
		}


		public bool Enabled { get; set; }

		public string Host { get; set; }

		[XmlElement("Port")]
		public string PortAsString { get; set; }
		/// <summary>
		/// Parsed on every read with int.Parse, so a null or non-numeric element throws here and
		/// not when the XML is loaded.
		/// </summary>
		public int Port { get { return int.Parse(PortAsString); } }

		[XmlElement("EnableSSL")]
		public string EnableSSLAsString { get; set; }
		/// <summary>
		/// The match is exact and case-sensitive: "true" gives true, while "True", "1" or a missing
		/// element give false.
		/// </summary>
		public bool EnableSSL { get { return EnableSSLAsString == "true"; } }

		public string User { get; set; }

		public string Password { get; set; }

		public string From { get; set; }

		public string To { get; set; }

		public EmailAlertsFor EmailAlertsFor { get; set; }
		

		public void DisableAll()
		{
			this.Enabled = false;

			if (this.EmailAlertsFor != null)
			{
				this.EmailAlertsFor.DisableAll();
			}
		}
	}


	public class EmailAlertsFor
	{
		public bool DataLoadErrors { get; set; }

		public bool UserLogins { get; set; }

		public void DisableAll()
		{
			this.DataLoadErrors = false;
			this.UserLogins = false;
		}
	}
}
