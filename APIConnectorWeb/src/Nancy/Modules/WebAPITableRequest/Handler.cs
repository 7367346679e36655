/*
 * Authenticates a table request and hands it to a subclass. Handle runs its checks in a fixed
 * order: IP lockout, remote-access policy, token presence, user lookup and user expiry. Only then
 * does it call the abstract Process, and it turns each rejection or exception into a coded error
 * response. Subclasses supply token extraction, user lookup and processing.
 * ProcessRequestViaEnhancedRequestOrNancy lets a subclass bypass Nancy and write straight to the
 * HttpListener response, adding a download header when asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorEngine.Dalnebex.WebServer;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Dalnebex;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers;
using APIConnectorWeb.Nancy.Modules.Custom_Responses;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using Nancy;
using Nancy.Hosting.Self.QwcCustomisations;
namespace APIConnectorWeb.Nancy.Modules.WebAPITableRequest
{
	abstract class Handler
	{
		protected readonly IInstalledConnectors InstalledConnectors;

		protected readonly UsersObjectManager UsersObjectMgr;
		protected readonly IUserManager UserManager;
		protected readonly IUserSettingsManager UserSettingsManager;
		protected readonly Deploy Deploy;
		protected readonly IBruteForceProtector BruteForceProtector;

		/// <summary>
		/// Replaced at the start of each Handle call and extended as checks pass, so later log
		/// lines carry the IP, censored URL, masked token and user name.
		/// </summary>
		protected AdditionalInfo AdditionalLogInfo;

		protected abstract string GetLoadAccessToken(Request request, Deploy deploy, ILogger logger);
		protected abstract IUser GetUser(string requestIp, string loadAccessToken);
		protected abstract Response Process(Request request, IUser user, ILogger logger);


		protected Handler(
			IInstalledConnectors installedConnectors,
			UsersObjectManager usersObjectMgr,
			IUserManager userManager,
			IBruteForceProtector bruteForceProtector,
			IUserSettingsManager userSettingsManager,
			Deploy deploy
		)
		{
			InstalledConnectors = installedConnectors;

			UsersObjectMgr = usersObjectMgr;
			UserManager = userManager;
			UserSettingsManager = userSettingsManager;
			Deploy = deploy;
			BruteForceProtector = bruteForceProtector;
		}

		/// <summary>
		/// Keys are tested as substrings of the lowercased content type, and the first one found
		/// during enumeration wins; for example "text/csv" contains "csv" and gives ".csv".
		/// </summary>
		static readonly Dictionary<string, string> MimeToExtensions = new Dictionary<string, string>
		{
			{"text/xml+qvx", ".qvx"},
			{"xml", ".xml"},
			{"javascript", ".json"},
			{"json", ".json"},
			{"csv", ".csv"},
			{"plain", ".txt"},
			{"html", ".html"},
			{"application/vnd.ms-excel", ".xls"},
			{"tab-separated-values", ".tsv"},
			{"application/octet-stream", ".bin"},
		};

		protected Response ProcessRequestViaEnhancedRequestOrNancy(string connectorId, Request request, UsersConnectorBundle bundle, ILogger logger)
		{
			AdditionalProcessHttpRequestCfg cfg = null;

			// The download header is only configured when asDownload is exactly "true" and both
			// the connector id and table name are non-empty; otherwise cfg stays null.
			if (request.Query[CONSTS.ReservedParameterNames.asDownload] == "true"
				&& !string.IsNullOrEmpty( connectorId )
				&& !string.IsNullOrEmpty(request.Query[CONSTS.ReservedParameterNames.table])
			)
			{
				cfg = new AdditionalProcessHttpRequestCfg
				{
					OnBeforeFirstWrite = (x) =>
					{
						// A missing content type becomes "", which matches no key, so the file
						// gets ".bin".
						var fileExtension = GetDownloadFileExtension(!string.IsNullOrEmpty(x.ContentType) ? x.ContentType.ToLower() : "" );

						var fileName = BuildDownloadFileName( connectorId, request.Query[CONSTS.ReservedParameterNames.table], fileExtension );

						// https://stackoverflow.com/questions/13187421/c-sharp-adding-http-headers
						x.AddCustomResponseHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
					}
				};
			}

			// The raw HttpListenerContext is needed because the processor writes the response
			// itself.
			if (!( request is EnhancedRequest ))
			{
				throw new InvalidOperationException("Only EnhancedRequest is supported");
			}

			var req = (EnhancedRequest)request;

			var wr = new HttpListenerRequestAndResponse(
				req.HttpListenerContext.Request,
				req.HttpListenerContext.Response
			);


			if (Deploy.RequireHSTS)
				wr.AddCustomResponseHeader("Strict-Transport-Security", CONSTS.HSTS_HEADER_VALUE);


			bundle.Processor.ProcessHttpRequest(
				InstalledConnectors,
				wr,
				bundle.ConnectorWrapper,
				cfg
			);

			// The processor's output must be flushed and closed here, since the returned sentinel
			// tells Nancy not to produce a response of its own.
			wr.FlushAndCloseOutputStream();

			return WellKnownResponses.DoNotConvertNancyResponseToResponse; // not handled via Nancy at all
		}

		static string GetDownloadFileExtension( string mime )
		{
			var ret = "";
			foreach (var kVP in MimeToExtensions)
			{
				if (mime.Contains(kVP.Key))
				{
					ret = kVP.Value;
					break;
				}
			}
			if (ret == "")
			{
				ret = ".bin";
			}

			return ret;
		}
		static string BuildDownloadFileName( string connectorId, string tableName, string fileExtension )
		{
			// For connector "c1", table "T" and a CSV result, this gives "c1_T_" plus the
			// formatted local time plus ".csv".
			return connectorId + "_" + tableName + "_" + DateTime.Now.EXT_ToStringInvariant( CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING ) + fileExtension;
		}

		static string MaskTokenForLog( string token )
		{
			if (string.IsNullOrEmpty(token))
				return token;
			// Tokens longer than 8 characters keep their first 4, so "abcdef123456" logs as
			// "abcd...". Tokens of 1 to 8 characters log as "***", and null or empty ones are
			// returned unchanged.
			return token.Length > 8 ? token.Substring(0, 4) + "..." : "***";
		}

		public Response Handle(
			NancyContext context,
			ILogger logger
		)
		{

			string requestIp = context.Request.UserHostAddress;

			AdditionalLogInfo = new AdditionalInfo()
				.Add( AdditionalInfo.KEY_USERIP, requestIp )
				.Add( AdditionalInfo.KEY_REQUEST_URL, StringHelpers.CensorCommonSensitiveUrlParams( context.Request.Url.ToString() ) );

			try
			{
				// The lockout is checked before any token handling, so a locked-out IP never
				// reaches user lookup.
				if (BruteForceProtector.IsLockedOut(requestIp))
				{
					logger.Warn(this, "brute force attempt detected", AdditionalLogInfo );
					return ErrorMessage(
						eErrorCode.BRUTE_FORCE_LOCKOUT,
						requestIp,
						"Too many invalid requests, please wait a while."
					);
				}

				if (!Deploy.AllowRemoteAccess && IpHelper.IsRemote(requestIp))
				{
					logger.Warn(this, "remote access is disabled", AdditionalLogInfo);
					return ErrorMessage(
						eErrorCode.REMOTE_ACCESS_DISABLED,
						requestIp,
						"Remote access disabled."
					);
				}

				var loadAccessToken = GetLoadAccessToken(context.Request, Deploy, logger);
				// A missing token is rejected without recording a brute-force failure.
				if (string.IsNullOrEmpty(loadAccessToken))
				{
					logger.Warn(this, "No loadAccessToken in request", AdditionalLogInfo);
					return ErrorMessage(
						eErrorCode.LOAD_ACCESS_TOKEN_MISSING,
						requestIp,
						"Parameter " + CONSTS.ReservedParameterNames.loadAccessToken + " missing."
					);
				}

				AdditionalLogInfo.Add(
					CONSTS.ReservedParameterNames.loadAccessToken,
					MaskTokenForLog(loadAccessToken)
				);

				var user = GetUser(requestIp, loadAccessToken);

				if (user == null)
				{
					// Only a token that resolves to no user counts as a failure for this IP.
					BruteForceProtector.AddFailure(requestIp, loadAccessToken);
					logger.Warn(this, "failed to get user from token", AdditionalLogInfo);
					return ErrorMessage(
						eErrorCode.ERROR_BAD_ACCESS_TOKEN,
						requestIp
					);
				}

				// A successful lookup resets the IP's failure count, even if the user then turns
				// out to be expired.
				BruteForceProtector.ClearFailures(requestIp);

				AdditionalLogInfo.Add(
					"userName",
					user.Name
				);

				// Local time is used, and a user whose expiry equals the current instant is
				// already treated as expired.
				if (DateTime.Now >= user.Expires)
				{
					logger.Warn(this, "user has expired", AdditionalLogInfo);
					return ErrorMessage(
						eErrorCode.ERROR_USER_EXPIRED,
						requestIp
					);
				}

				return Process(context.Request, user, logger);
			}
			catch (Exception ex)
			{
				// Exceptions from any step, including subclass Process, are logged with the
				// gathered context and answered with ERROR_UNKNOWN.
				logger.Error(this, ex, "Exception processing request", AdditionalLogInfo);
				return ErrorMessage(eErrorCode.ERROR_UNKNOWN, requestIp);
			}
		}

		protected TableRequestErrorResponse ErrorMessage(
			eErrorCode code,
			string ip,
			string additionalInfo = null
		)
		{
			if (additionalInfo == null)
			{
				// The default text asks the caller to report their IP and request to the
				// administrator.
				additionalInfo =
					$"Please contact the {CONSTS.ProductName} deployment administrator "
					+ $"with this message, your IP Address ({ip}) "
					+ "and details of your request (including your request URL).";
			}
			// The numeric value of the code prefixes the message, e.g. "Error Code 5. ...".
			return new TableRequestErrorResponse(
				$"Error Code {(int)code}. {additionalInfo}"
			);
		}
	}
}
