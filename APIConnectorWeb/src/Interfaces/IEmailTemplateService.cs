/*
 * Declares the builders of email bodies, one per kind of notice, each returning finished body
 * text. Callers pass this text to IEmailService.Send or SendBlocking, together with a subject and
 * the isHtml flag.
 */
using System;

namespace APIConnectorWeb.Interfaces
{
	public interface IEmailTemplateService
	{
		string GetApplicationStartupBody();
		string GetApplicationStoppingBody();
		string GetUnhandledExceptionBody(Exception exception);
		string GetExceptionBody(Exception exception);
		string GetUserLockoutBody(string userName);
		string GetIpLockoutBody(string ip, string data);
		string GetIpWarningBody(int count);
		string GetGeneralEmailBody(string username, string requestIp, string acceptLanguage, string userAgent, string loadAccessToken, string message);
		string GetMaxNumberUsersExceededBody(int numberOfUsers, int maxNumberOfUsers);
	}
}
