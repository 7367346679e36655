/*
 * Declares a factory that builds an IBruteForceProtector from an email service, an email template
 * service and a logger.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Interfaces
{
	public interface IBruteForceProtectorfactory
	{
		IBruteForceProtector Create(
			IEmailService emailService,
			IEmailTemplateService emailTemplateService,
			ILogger logger);
	}
}
