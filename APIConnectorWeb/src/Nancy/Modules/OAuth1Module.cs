/*
 * Runs a three-step OAuth1 sign-in for the current user's connector over Nancy routes. The first
 * GET asks the connector's OAuth1 implementation for a request token. It encrypts that token into
 * a temporary store scoped to the connector and user, and returns the login-screen URL. The pin
 * route reads that temporary token back and upgrades it with the user's pin. It then saves the
 * access token, encrypted, into the connector settings and deletes the temporary copy, so it only
 * works after the first route has run. The POST route deletes both the saved access settings and
 * any temporary request token.
 */
using System;
using System.Linq;
using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorWeb.ApiTypes;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Nancy.Modules.Custom_Responses;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using Nancy.Responses.Negotiation;

namespace APIConnectorWeb.Nancy.Modules
{
	public class OAuth1Module : WebAPIAuthBase
	{
		/// <summary>
		/// Used only for the temporary request token; the upgraded access token is encrypted with
		/// the connector's own ParamEncryptor instead.
		/// </summary>
		private readonly IEncryptor _encryptor = OAuthTempStateEncryptor.Get();
		/// <summary>
		/// Appears only in log messages.
		/// </summary>
		private static readonly string TokenInfoName = "OAuth1TokenInfo";
		/// <summary>
		/// All three routes pass this same key, so they share one temporary store per connector and
		/// user.
		/// </summary>
		private static readonly string TempSettingsKey = "TempOAuth1Info";

		private readonly UsersObjectManager _usersObjectManager;

		public OAuth1Module(Deploy deploy, IUserManager userManager, UsersObjectManager usersObjectManager, ILogger logger) : base(deploy, userManager, usersObjectManager)
		{
			_usersObjectManager = usersObjectManager;

			Get["/web/oauth1/{connectorId}"] = x =>
			{
				try
				{
					var connectorId = (string) x.connectorId;
					logger.Trace(this, "oauth1, connectorId is " + connectorId, AdditionalInfoBuilder.FromContext(Context));
					var connector = GetOAuth1Implementation(connectorId);


					TokenAndTokenSecret reqToken = null;
					try
					{
						// The exception is logged here and rethrown, so the outer catch still
						// turns it into an error response.
						reqToken = connector.Item1.GetTokenAndTokenSecret();
					}
					catch (Exception e)
					{
						var msg = OAuthFlowHelper.GetLogMessageWithDetails("Exception getting token and token secret", e);
						logger.Warn(this, msg, null);
						throw;
					}

					var tempSettings = connector.Item2.ConnectorServices.GetConnectorAndUserScopedSerializationServiceCreator(TempSettingsKey);
					// Saved before the URL is returned so that the pin route can find it; calling
					// this route again replaces the stored pair.
					StoreTempTokenAndSecret(tempSettings, reqToken);

					var url = connector.Item1.GetAuthUri(reqToken);

					return new UncachedAPIResponse(new API_OAuth1LoginScreenInfo {UrlLoginScreen = url});
				}
				catch (Exception e)
				{
					return HandleException(e, "An error occurred while trying to authenticate.", Context, false);
				}
			};

			Get["/web/oAuth1PinToToken/{connectorId}"] = x =>
			{
				try
				{
					var connectorId = (string) x.connectorId;
					logger.Trace(this, "oAuth1PinToToken, connectorId is " + connectorId, AdditionalInfoBuilder.FromContext(Context));
					var connector = GetOAuth1Implementation(connectorId);

					var onException = new Action<string>(msg => { logger.Warn(this, msg, null); });
					string pinOrCode = Request.Query["pin"];
					// A missing or whitespace-only pin is reported through the helper, and
					// onException writes its message as a warning.
					if (string.IsNullOrWhiteSpace(pinOrCode))
					{
						OAuthFlowHelper.ThrowInvalidOAuth1PinEx(eOAuth1Error.pinOrCodeIsNullOrEmpty, "OAuth1 pinOrCode is empty", onException);
					}

					var tempSettings = connector.Item2.ConnectorServices.GetConnectorAndUserScopedSerializationServiceCreator(TempSettingsKey);
					var requestTokenAndTokenSecret = LoadTempTokenAndSecret(tempSettings, logger);
					// Null means that either temporary entry was missing or that reading or
					// decrypting them threw.
					if (requestTokenAndTokenSecret == null)
					{
						OAuthFlowHelper.ThrowInvalidOAuth1PinEx(eOAuth1Error.loadTempPropNotLoaded, "Could not load OAuth1 token info", onException);
					}

					UpgradedTokenAndTokenSecret upgradedTokenAndTokenSecret = null;
					try
					{
						upgradedTokenAndTokenSecret = connector.Item1.UpgradeTokenAndTokenSecret(requestTokenAndTokenSecret.Token, requestTokenAndTokenSecret.TokenSecret, pinOrCode);
					}
					catch (Exception e)
					{
						var msg = OAuthFlowHelper.GetLogMessageWithDetails("Exception upgrading token", e);
						logger.Warn(this, msg, null);
						throw;
					}

					//check output is ok
					OAuthFlowHelper.ValidateOAuth1TokenInfo(upgradedTokenAndTokenSecret, onException);

					var encryptor = connector.Item2.ConnectorServices.ParamEncryptor;
					var settings = connector.Item2.ConnectorServices.Settings;
					// The access token is stored before the temporary entries are deleted; if
					// storing throws, the temporary pair stays in place.
					StoreUpgradedTokenAndSecret(encryptor, settings, upgradedTokenAndTokenSecret);
					DeleteTempTokenAndSecret(tempSettings);

					logger.Info(this, String.Format("User logged in via {0}. user_id={1}, expires_in_seconds={2}.", connector.Item2.Connector.ConnectorId, upgradedTokenAndTokenSecret.user_id, upgradedTokenAndTokenSecret.ExpiresInSeconds), null);

					return new UncachedAPIResponse(new API_OAuth1PinToToken
					{
						Message = "Stored access information for " + connectorId
					});
				}
				catch (Exception e)
				{
					return HandleException(e, "An error occurred while trying to authenticate.", Context, false);
				}
			};

			Post["/web/oAuth1/cleartoken/{connectorId}"] = x =>
			{
				try
				{
					var connectorId = (string) x.connectorId;
					logger.Trace(this, "oAuth1 cleartoken, connectorId is " + connectorId, AdditionalInfoBuilder.FromContext(Context));

					// The saved settings are deleted before the OAuth1 parameter lookup below, so
					// they are already gone even if that lookup throws.
					var settings = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId).ConnectorServices.Settings;
					settings.DeleteSetting(WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED);
					settings.DeleteSetting(WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED);
					settings.DeleteSetting(WellKnownSettingsKeys.OAUTH_TOKEN_EXTRA_INFO);
					settings.DeleteSetting(WellKnownSettingsKeys.TOKEN_EXPIRES_SETTING_KEY);

					var connector = GetOAuth1Implementation(connectorId);
					var tempSettings = connector.Item2.ConnectorServices.GetConnectorAndUserScopedSerializationServiceCreator(TempSettingsKey);
					DeleteTempTokenAndSecret(tempSettings);

					logger.Info(this, "Cleared token for " + connectorId, AdditionalInfoBuilder.FromContext(Context));
					return new UncachedAPIResponse(new API_Result(true));
				}
				catch (Exception e)
				{
					return HandleException(e, "Could not clear auth token", Context, false);
				}
			};
		}

		/// <summary>
		/// Collects every ParameterOAuth1Token in the connector's table set and requires exactly
		/// one of them. For example, zero or two matches throw an exception that reports the count.
		/// The result pairs that parameter's implementation with the connector wrapper, which
		/// supplies the scoped storage.
		/// </summary>
		private Tuple<IOAuth1Implementation, IAPIConnectorWrapper> GetOAuth1Implementation(string connectorId)
		{
			var connector = _usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId);
			var auth = connector.Connector.GetTableSet().GetAllParameters().OfType<ParameterOAuth1Token>();
			// Materialises the sequence once so that counting and taking the first item do not
			// enumerate the parameters again.
			var auths = auth as ParameterOAuth1Token[] ?? auth.ToArray();
			if (auths.Count() == 1)
			{
				return new Tuple<IOAuth1Implementation, IAPIConnectorWrapper>(auths.First().OAuth1Implementation, connector);
			}

			throw new DalnebexException("Found " + auths.Count().ToString() + "ParameterOAuth1Token parameters, only expecting 1");
		}

		private void StoreTempTokenAndSecret(ISerialisationService settings, TokenAndTokenSecret tokenAndTokenSecret)
		{
			settings.SaveObject(WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED_TMP, _encryptor.Encrypt(tokenAndTokenSecret.Token));
			settings.SaveObject(WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED_TMP, _encryptor.Encrypt(tokenAndTokenSecret.TokenSecret));
		}

		/// <summary>
		/// Returns the decrypted pair only when both keys are present. It returns null when either
		/// key is missing, or when any step throws, in which case a warning is logged.
		/// </summary>
		private TokenAndTokenSecret LoadTempTokenAndSecret(ISerialisationService settings, ILogger logger)
		{
			try
			{
				var lookForToken = settings.GetObject<string>(WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED_TMP);
				var lookForSecret = settings.GetObject<string>(WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED_TMP);
				if (lookForToken.WasFound && lookForSecret.WasFound)
				{
					var token = _encryptor.Decrypt(lookForToken.Value);
					var tokenSecret = _encryptor.Decrypt(lookForSecret.Value);
					logger.Trace(typeof(OAuth1Module), "Loaded '" + TokenInfoName + "'", null);

					return new TokenAndTokenSecret {Token = token, TokenSecret = tokenSecret};
				}
				else
				{
					return null;
				}
			}
			catch (Exception e)
			{
				logger.Warn(typeof(OAuth1Module), e, "Could not load '" + TokenInfoName + "''", null);
			}

			return null;
		}

		/// <summary>
		/// Removes both temporary keys; the clear-token route also calls this when there may be
		/// nothing stored.
		/// </summary>
		private static void DeleteTempTokenAndSecret(ISerialisationService settings)
		{
			settings.RemoveObject<string>(WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED_TMP);
			settings.RemoveObject<string>(WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED_TMP);
		}

		/// <summary>
		/// Saves the encrypted token and secret, then rebuilds the expiry and extra-info settings
		/// so that values from an earlier login do not linger. For example, ExpiresInSeconds of
		/// 3600 with ExtraInfoForUI "scope=read" stores an expiry one hour from now and the extra
		/// info "Expires: &lt;time&gt;, scope=read".
		/// </summary>
		private void StoreUpgradedTokenAndSecret(IEncryptor paramEncryptor, ISettingsStorer settings, UpgradedTokenAndTokenSecret tokenAndSecret)
		{
			settings.SaveSetting(WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED, paramEncryptor.Encrypt(tokenAndSecret.Token));
			settings.SaveSetting(WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED, paramEncryptor.Encrypt(tokenAndSecret.TokenSecret));

			var extras = new System.Collections.Generic.List<string>();
			// A null, zero or negative lifetime is treated as no expiry, and any previously saved
			// expiry is deleted.
			if (tokenAndSecret.ExpiresInSeconds != null && tokenAndSecret.ExpiresInSeconds > 0)
			{
				// Based on local time from DateTime.Now, not UTC.
				var expiresTime = DateTime.Now.AddSeconds((double) tokenAndSecret.ExpiresInSeconds);
				settings.SaveSetting(WellKnownSettingsKeys.TOKEN_EXPIRES_SETTING_KEY, expiresTime.EXT_ToStringInvariant(FormatStrings.DATE_TIME_FORMAT_STRING));
				extras.Add("Expires: " + expiresTime.EXT_ToStringInvariant(FormatStrings.UNAMBIGUOUS_DATE_TIME_FORMAT_STRING));
			}
			else
			{
				settings.DeleteSetting(WellKnownSettingsKeys.TOKEN_EXPIRES_SETTING_KEY);
			}

			if (!string.IsNullOrEmpty(tokenAndSecret.ExtraInfoForUI))
			{
				extras.Add(tokenAndSecret.ExtraInfoForUI);
			}

			// The extra-info setting is deleted when there is neither an expiry nor UI info.
			if (extras.Count > 0)
			{
				var extraInfo = string.Join(", ", extras.ToArray());
				settings.SaveSetting(WellKnownSettingsKeys.OAUTH_TOKEN_EXTRA_INFO, extraInfo);
			}
			else
			{
				settings.DeleteSetting(WellKnownSettingsKeys.OAUTH_TOKEN_EXTRA_INFO);
			}
		}
	}
}
