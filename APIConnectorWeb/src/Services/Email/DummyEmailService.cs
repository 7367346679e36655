/*
 * Stands in for an email service but sends nothing. Each method only passes a message to log,
 * whose body is empty, so calls have no effect and never throw.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Services.Email
{
	public class DummyEmailService : IEmailService
	{
		void log(string s)
		{
		}

		public DummyEmailService(ILogger logger)
		{
			log("NullEmailService created - no emails will be sent. Please check .config file.");
		}


		public void Start()
		{
			log("Start");
		}


		public void Send(string subject, string body, bool isHtml = false)
		{
			log("Send - " + subject);
		}


		public void SendBlocking(string subject, string body, bool isHtml = false)
		{
			log("SendBlocking - " + subject);
		}


		public void Stop()
		{
			log("Stop");
		}
	}
}
