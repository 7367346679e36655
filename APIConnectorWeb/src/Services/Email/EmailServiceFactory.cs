using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Services.Deploy;

namespace APIConnectorWeb.Services.Email
{
	public static class EmailServiceFactory
	{
		/// <summary>
		/// Always returns the dummy service; the SMTP settings are ignored.
		/// </summary>
		public static IEmailService Create(SMTP smtp, ILogger logger)
		{
			return new DummyEmailService(logger);
		}
	}
}
