/*
 * Builds HTML email bodies from template files in an EmailTemplates folder under the application
 * base directory. Each public method fills a dictionary with the shared host, deployment name and
 * timestamp tokens and its own extras, then GetBody loads the named template and replaces each
 * token key with its value. The exception methods share GetExceptionTokens and differ only in
 * template. A missing template does not throw: the body becomes a warning message, and the same
 * message is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;


namespace APIConnectorWeb.Services.Email
{
	/// <summary>
	/// Reads email templates from file and inserts relevant tokens into the template
	/// so that we have something readable and sensible to send back to the user.
	/// </summary>
	public class EmailTemplateService : IEmailTemplateService
	{
		readonly string _hostName;


		/// <summary>
		/// Full deploy path, or an empty string if the instance is running as root.
		/// </summary>
		readonly string _deploymentName;


		readonly ILogger _logger;


		public EmailTemplateService(string hostName, string deploymentName, ILogger logger)
		{
			_hostName = hostName;
			_logger = logger;

			// A null or empty name becomes "&lt;no subpath&gt;", written with HTML escapes so that
			// it shows as <no subpath> in an HTML email.
			_deploymentName = String.IsNullOrEmpty(deploymentName)
				? "&lt;no subpath&gt;"
				: deploymentName;
		}


		public string GetApplicationStartupBody()
		{
			var tokens = new Dictionary<string, string>();
			tokens.Add("{host}", _hostName);
			tokens.Add("{deploymentname}", _deploymentName);
			tokens.Add("{timestamp}", GetTimeStamp());

			return GetBody("appStartup_email.html", tokens);
		}


		public string GetApplicationStoppingBody()
		{
			var tokens = new Dictionary<string, string>();
			tokens.Add("{host}", _hostName);
			tokens.Add("{deploymentname}", _deploymentName);
			tokens.Add("{timestamp}", GetTimeStamp());

			return GetBody("appStopping_email.html", tokens);
		}


		public string GetUnhandledExceptionBody(Exception exception)
		{
			return GetBody("unhandledException_email.html", GetExceptionTokens(exception));
		}


		public string GetExceptionBody(Exception exception)
		{
			return GetBody("handledException_email.html", GetExceptionTokens(exception));
		}


		/// <summary>
		/// For an exception with Data entries A=1 and B=2, {exception} becomes "Data_A: 1&lt;br
		/// /&gt;Data_B: 2&lt;br /&gt;&lt;br /&gt;" followed by exception.ToString() with its
		/// newlines turned into &lt;br /&gt;. A null StackTrace gives "None" for {stacktrace}.
		/// </summary>
		private IDictionary<string, string> GetExceptionTokens(Exception exception)
		{
			var tokens = new Dictionary<string, string>();
			tokens.Add("{host}", _hostName);
			tokens.Add("{deploymentname}", _deploymentName);
			tokens.Add("{timestamp}", GetTimeStamp());

			var sb = new StringBuilder();
			var newLine = "<br />";

			if (exception.Data != null)
			{
				foreach (var key in exception.Data.Keys)
				{
					sb.Append("Data_" + key + ": " + exception.Data[key] + newLine);
				}

				sb.Append(newLine);
			}

			sb.Append(exception.ToString().Replace(Environment.NewLine, newLine));

			tokens.Add("{exception}", sb.ToString());
			tokens.Add("{stacktrace}", exception.StackTrace == null ? "None" : exception.StackTrace.Replace(Environment.NewLine, newLine));

			return tokens;
		}


		public string GetUserLockoutBody(string userName)
		{
			var tokens = new Dictionary<string, string>();
			tokens.Add("{host}", _hostName);
			tokens.Add("{deploymentname}", _deploymentName);
			tokens.Add("{timestamp}", GetTimeStamp());
			tokens.Add("{user_name}", userName);

			return GetBody("userLockout_email.html", tokens);
		}


		public string GetIpLockoutBody(string ip, string data)
		{
			var tokens = new Dictionary<string, string>();
			tokens.Add("{host}", _hostName);
			tokens.Add("{deploymentname}", _deploymentName);
			tokens.Add("{timestamp}", GetTimeStamp());
			tokens.Add("{ip}", ip);
			// Newlines in data become <br /> so that its lines stay apart in the HTML body; ip is
			// inserted unchanged.
			tokens.Add("{data}", ToHtml(data));

			return GetBody("ipLockout_email.html", tokens);
		}


		private string ToHtml(string s)
		{
			// Replace newlines with an html line-break.
			return s.Replace(Environment.NewLine, "<br />");
		}


		public string GetIpWarningBody(int count)
		{
			var tokens = new Dictionary<string, string>();
			tokens.Add("{host}", _hostName);
			tokens.Add("{deploymentname}", _deploymentName);
			tokens.Add("{timestamp}", GetTimeStamp());
			tokens.Add("{count}", count.ToString());

			return GetBody("ipWarning_email.html", tokens);
		}


		public string GetGeneralEmailBody(
			string username,
			string requestIp,
			string acceptLanguage,
			string userAgent,
			string loadAccessToken,
			string message)
		{
			var tokens = new Dictionary<string, string>();
			tokens.Add("{host}", _hostName);
			tokens.Add("{deploymentname}", _deploymentName);
			tokens.Add("{timestamp}", GetTimeStamp());

			// Keys here are camel case, such as {userName}, unlike {user_name} in the lockout
			// template, so each template must use its own spelling.
			tokens.Add("{userName}", username);
			tokens.Add("{requestIp}", requestIp);
			tokens.Add("{acceptLanguage}", acceptLanguage);
			tokens.Add("{userAgent}", userAgent);
			tokens.Add("{loadAccessToken}", loadAccessToken);

			tokens.Add("{message}", message);

			return GetBody("general_email.html", tokens);
		}


		public string GetMaxNumberUsersExceededBody(int numberOfUsers, int maxNumberOfUsers)
		{
			var tokens = new Dictionary<string, string>();
			tokens.Add("{host}", _hostName);
			tokens.Add("{deploymentname}", _deploymentName);
			tokens.Add("{timestamp}", GetTimeStamp());

			tokens.Add("{numberOfUsers}", numberOfUsers.ToString());
			tokens.Add("{maxNumberOfUsers}", maxNumberOfUsers.ToString());

			return GetBody("maxUsers_email.html", tokens);
		}


		private string GetTimeStamp()
		{
			// Local time, not UTC, formatted with the shared DATE_TIME_FORMAT_STRING constant.
			return DateTime.Now.EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING);
		}


		private string GetBody(string templateFilePath, IDictionary<string, string> tokens)
		{
			// Assumed the file is present in a directory called EmailTemplates, relative to the directory that contains the assemblies

			templateFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmailTemplates", templateFilePath);
			// Returning the message as the body means the email is still sent, carrying the
			// missing path, and the caller sees no exception.
			if (File.Exists(templateFilePath) == false)
			{
				var msg = String.Format("Email template '{0}' does not exist", templateFilePath);
				_logger.Warn(this, msg);

				return msg;
			}

			// Load the file into memory.
			// This will load up one of the templates in the EmailTemplates folder.

			var body = File.ReadAllText(templateFilePath);

			// Replace each token in the string.

			foreach (var item in tokens)
			{
				// Replace changes every occurrence of the key, and keys are applied one after
				// another, so a value that itself contains another key may be replaced as well.
				body = body.Replace(item.Key, item.Value);
			}

			return body;
		}
	}
}
