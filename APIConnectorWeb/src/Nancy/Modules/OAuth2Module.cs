/*
 * Runs a user's connector through an OAuth2 sign-in over three HTTP routes. The login-details
 * route creates a state nonce. It saves the nonce encrypted, with its creation time, in a
 * temporary store scoped to the connector and user, and returns the login URL. The code-to-token
 * route can check the returned state against that stored copy. It then turns the code into a
 * token, writes the token details into the connector settings and removes the temporary state. The
 * clear-token route deletes those settings and the temporary state, so login details must be
 * requested before code-to-token can pass state checks.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorWeb.ApiTypes;
using APIConnectorWeb.Nancy.Modules.Custom_Responses;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Hosting.Self.DalnebexCustomisations;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorWeb.Nancy.Modules
{
	public class OAuth2Module : WebAPIAuthBase
	{
		/// <summary>
		/// Only used in LoadState's log text; the stored entries themselves are keyed by
		/// WellKnownSettingsKeys.
		/// </summary>
		private static readonly string StateName = "OAuth2State";
		/// <summary>
		/// All three routes open the temporary store with this same key, so the state written by
		/// login details is the one read and removed later.
		/// </summary>
		private static readonly string TempSettingsKey = "TempOAuth2Info";

		/// <summary>
		/// Encrypts the state on save and decrypts it in LoadState, so both sides of the comparison
		/// go through this one instance.
		/// </summary>
		private readonly IEncryptor _encryptor = OAuthTempStateEncryptor.Get();
		private readonly UsersObjectManager _usersObjectManager;

		public OAuth2Module(Deploy deploy, APIConnectorWeb.Interfaces.IUserManager userManager, UsersObjectManager usersObjectManager, APIConnectorInterfaces.Interfaces.Connector_Services.ILogger logger) : base(deploy, userManager, usersObjectManager)
		{
			_usersObjectManager = usersObjectManager;

			Get["/web/oAuth2LoginScreenDetails/{connectorId}/{tableId}"] = (x) =>
			{
				try
				{
					string connectorId = x.connectorId;				
					
					var pair = GetOAuth2Implementation(connectorId);
					// The implementation is told the flow is starting before any state is made or
					// login info is requested.
					pair.Item1.OnOAuthFlowStarting();

					logger.Trace(this, $"oAuth2LoginScreenDetails, connectorId is { connectorId }", AdditionalInfoBuilder.FromContext(Context));

					// The creation time is saved next to the state because LoadState returns an
					// empty result unless both entries are found.
					string state = APIConnectorInterfaces.Helpers.Security.GenerateNonce(32);
					string createdAt = System.DateTime.Now.EXT_ToStringInvariant(APIConnectorInterfaces.CONSTS.FormatStrings.UNAMBIGUOUS_DATE_TIME_FORMAT_STRING);
					
					var settings = pair.Item2.ConnectorServices.GetConnectorAndUserScopedSerializationServiceCreator(TempSettingsKey);
					settings.SaveObject<string>(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_STATE, ((IEncrypt)_encryptor).Encrypt(state));
					settings.SaveObject<string>(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_STATE_CREATED, createdAt);

					// The implementation gets the plain state, while only the stored copy is
					// encrypted; LoadState decrypts it before the comparison.
					var oauthInfo = pair.Item1.GetOAuthInfo(true, state);
					var ret = new API_OAuth2LoginScreenInfo
					{
						UsePopup = oauthInfo.UsePopup,
						UrlLoginScreen = oauthInfo.UrlLoginScreen,						
					};
										
					return new UncachedAPIResponse(ret);
				}
				catch (Exception ex)
				{
					return this.HandleException(ex, "An error occurred while trying to authenticate.", Context, false);
				}
			};

			Get["/web/oAuth2CodeToToken/{connectorId}"] = (x) =>
			{                
				try
				{
					string connectorId = x.connectorId;
					logger.Trace(this, $"oAuth2CodeToToken, connectorId is { connectorId }", AdditionalInfoBuilder.FromContext(Context));

					var pair = GetOAuth2Implementation(connectorId);
					var settings = pair.Item2.ConnectorServices.GetConnectorAndUserScopedSerializationServiceCreator(TempSettingsKey);

					Action<string> onOAuth2CodeException = (string msg) => { logger.Warn(this, msg, null); };

					string oauth2Code = string.Empty;
					// With state verification this holds the whole redirect query, e.g.
					// "code=abc&state=xyz&version=2", which is split on '&' into three items;
					// "code=" is present, so the code branch runs.
					string codeFromWebBrowser = APIConnectorInterfaces.Helpers.Web.UrlDecode(Request.Query["code"]);

					// An empty or blank value is rejected as EMPTY_CODE before any parsing.
					if (string.IsNullOrWhiteSpace(codeFromWebBrowser))
					{
						OAuthFlowHelper.ThrowInvalidOAuth2CodeEx(eOAuth2Error.EMPTY_CODE, $"OAuth2 code is empty", onOAuth2CodeException);
					}

					if (pair.Item1.SupportsStateVerification)
					{
						try
						{
							string[] items = codeFromWebBrowser.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
							
							// Checked first, so when the token comes back in the redirect, any
							// "code=" item is ignored and the access token is taken instead.
							if (pair.Item1.HasTokenInRedirect)
							{
								string strToken = OAuthFlowHelper.ParseOAuth2AccessToken(items, onOAuth2CodeException);
								oauth2Code = strToken;
							}
							else if (items.Any(p => p.Contains("code=")))
							{
								string strToken = OAuthFlowHelper.ParseOAuth2Parameter(items, "code", onOAuth2CodeException);
								oauth2Code = strToken;
							}
							else
							{
								OAuthFlowHelper.ThrowInvalidOAuth2CodeEx(eOAuth2Error.MISSING_CODE, $"Could not find valid OAuth2 params", onOAuth2CodeException);
							}

							string state = OAuthFlowHelper.ParseOAuth2Parameter(items, "state", onOAuth2CodeException);
							// Falls back to "NONE" when absent and is only written to the log.
							string version = OAuthFlowHelper.ParseOAuth2Parameter(items, "version", "NONE", onOAuth2CodeException);						

							logger.Trace(this, $"code={ OAuthFlowHelper.Obfuscate(oauth2Code) }, state={ OAuthFlowHelper.Obfuscate(state) }, version={ version }", null);

							var storedState = LoadState(settings, logger);

							// Checks run in this order: missing state (LoadState gave Empty), then
							// expired, then mismatched, each with its own error code.
							if (storedState.State == null)
							{
								OAuthFlowHelper.ThrowInvalidOAuth2CodeEx(eOAuth2Error.MISSING_STATE, $"Could not load OAuth2 state", onOAuth2CodeException);
							}

							if (storedState.IsExpired)
							{
								OAuthFlowHelper.ThrowInvalidOAuth2CodeEx(eOAuth2Error.EXPIRED_STATE, $"Expired OAuth2 state", onOAuth2CodeException);
							}

							if (state != storedState.State)
							{
								OAuthFlowHelper.ThrowInvalidOAuth2CodeEx(eOAuth2Error.MISMATCH_STATE, $"Mismatched OAuth2 state", onOAuth2CodeException);
							}
						}
						catch (OAuth2Exception)
						{
							throw;
						}
						catch (Exception ex)
						{
							// Any other failure during splitting or parsing is reported as
							// UNKNOWN, with the exception text in the message.
							OAuthFlowHelper.ThrowInvalidOAuth2CodeEx(eOAuth2Error.UNKNOWN, $"Failed parsing OAuth2 code: { ex }", onOAuth2CodeException);
						}
					}
					else
					{
						// Without state verification, the whole decoded value is sent as the code.
						oauth2Code = codeFromWebBrowser;
					}
					
					OAuth2Token token = null;

					try
					{
						token = pair.Item1.ConvertCodeToToken(oauth2Code);
					}
					catch (Exception ex)
					{
						string msg = OAuthFlowHelper.GetLogMessageWithDetails("Exception converting code to token", ex);
						logger.Warn(this, msg, null);
						throw;
					}
					
					// The token is validated before any setting is changed.
					OAuthFlowHelper.ValidateOAuth2Token(token);

					var serialisationService = pair.Item2.ConnectorServices.Settings;					
					// Tokens are encrypted with the connector's ParamEncryptor, not the encryptor
					// used for the temporary state.
					var encryptor = pair.Item2.ConnectorServices.ParamEncryptor;

					// If a refresh token exists, only it is saved and the stored access token is
					// left as it was. If not, the refresh entry is deleted and the access token is
					// saved, or deleted when it is empty too.
					if (!string.IsNullOrEmpty(token.refresh_token))
					{
						serialisationService.SaveSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN, ((IEncrypt)encryptor).Encrypt(token.refresh_token));						
					}
					else
					{
						serialisationService.DeleteSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN);

						if (!string.IsNullOrEmpty(token.access_token))
						{
							serialisationService.SaveSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN, ((IEncrypt)encryptor).Encrypt(token.access_token));                            
						}
						else
						{
							serialisationService.DeleteSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN);
						}
					}

					List<string> friendlyMessages = new List<string>();

					// Expiry is stored only when there is no refresh token and expires_in is set
					// and non-zero; e.g. 3600 at 10:00 saves 11:00. Otherwise any old expiry is
					// deleted.
					if(string.IsNullOrEmpty(token.refresh_token) && token.expires_in_seconds.HasValue && token.expires_in_seconds.Value != 0)
					{
						var expires = DateTime.Now.AddSeconds(token.expires_in_seconds.Value);
						serialisationService.SaveSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.TOKEN_EXPIRES_SETTING_KEY, expires.EXT_ToStringInvariant(APIConnectorInterfaces.CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING));
						friendlyMessages.Add("Expires: " + expires.EXT_ToStringInvariant(APIConnectorInterfaces.CONSTS.FormatStrings.UNAMBIGUOUS_DATE_TIME_FORMAT_STRING));
					}
					else
					{
						serialisationService.DeleteSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.TOKEN_EXPIRES_SETTING_KEY);
					}

					if (!string.IsNullOrEmpty(token.ExtraInfoForUI))
					{
						friendlyMessages.Add(token.ExtraInfoForUI);
					}

					// Messages are joined with ", "; an empty list deletes the entry so no old
					// text remains.
					if (friendlyMessages.Count > 0)
					{
						string msg = string.Join(", ", friendlyMessages.ToArray());
						serialisationService.SaveSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH_TOKEN_EXTRA_INFO, msg);
					}
					else
					{
						serialisationService.DeleteSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH_TOKEN_EXTRA_INFO);
					}

					pair.Item1.OnOAuthFlowFinished();

					// Removed only after the settings are written, so a failure above leaves the
					// state in place. After success, a repeated redirect finds no state and fails
					// as MISSING_STATE.
					settings.RemoveObject<string>(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_STATE);
					settings.RemoveObject<string>(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_STATE_CREATED);

					logger.Info(this, $"User logged in via { pair.Item2.Connector.ConnectorId }. user_id={ token.user_id }, expires_in_seconds={ token.expires_in_seconds }.", null);

                    return new UncachedAPIResponse(new API_OAuth2CodeToToken { Message = "Stored access information for " + connectorId });
				}
				catch (Exception ex)
				{
					return this.HandleException(ex, "An error occurred while trying to authenticate.", Context, false);
				}
			};
												
			Post["/web/oAuth2/cleartoken/{connectorId}"] = position =>
			{
				try
				{					
					string connectorId = position.connectorId;
					logger.Trace(this, $"oAuth2 cleartoken, connectorId is { connectorId }", AdditionalInfoBuilder.FromContext(Context));

					// The four token settings are deleted before the implementation lookup, so if
					// that lookup throws, the tokens are already gone but the temporary state
					// remains.
					ISettingsStorer settingsStorer = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId).ConnectorServices.Settings;
					settingsStorer.DeleteSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN);
					settingsStorer.DeleteSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN);
					settingsStorer.DeleteSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.TOKEN_EXPIRES_SETTING_KEY);
					settingsStorer.DeleteSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH_TOKEN_EXTRA_INFO);

					var pair = GetOAuth2Implementation(connectorId);
					var settings = pair.Item2.ConnectorServices.GetConnectorAndUserScopedSerializationServiceCreator(TempSettingsKey);
					settings.RemoveObject<string>(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_STATE);
					settings.RemoveObject<string>(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_STATE_CREATED);

					logger.Info(this, "Cleared token for " + connectorId, AdditionalInfoBuilder.FromContext(Context));

					return new UncachedAPIResponse(new API_Result(true));
				}
				catch (Exception ex)
				{
					return HandleException(ex, "Could not clear auth token", Context, false);
				}				
			};         
		}

		/// <summary>
		/// Looks through every parameter in the connector's table set and needs exactly one
		/// ParameterOAuth2Token. Zero or several throw with the count found; otherwise it returns
		/// the parameter's implementation paired with the user's connector wrapper.
		/// </summary>
		private Tuple<IOAuth2Implementation, APIConnectorInterfaces.Interfaces.IAPIConnectorWrapper> GetOAuth2Implementation(string connectorId)
		{
			var userConnectorWrapper = _usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId);

			var oAuthTokenParams = userConnectorWrapper.Connector.GetTableSet().GetAllParameters().OfType<ParameterOAuth2Token>();
			if (oAuthTokenParams.Count() == 1)
			{
				var item = new Tuple<IOAuth2Implementation, APIConnectorInterfaces.Interfaces.IAPIConnectorWrapper>(oAuthTokenParams.First().OAuth2Implementation, userConnectorWrapper);
				return item;
			}

			throw new DalnebexException($"Found { oAuthTokenParams.Count().ToString() }" + "ParameterOAuth2Token parameters, only expecting 1");
		}

		/// <summary>
		/// Returns StoredState.Empty when either entry is missing, or when reading or decrypting
		/// throws; that failure is logged as a warning rather than thrown. Otherwise it hands the
		/// decrypted state and the raw creation-time text to StoredState.Create, along with a
		/// warning callback.
		/// </summary>
		private APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.StoredState LoadState(APIConnectorInterfaces.Interfaces.Connector_Services.ISerialisationService settings, ILogger logger)
		{
			try
			{				
				var serializationResult_encryptedState = settings.GetObject<string>(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_STATE);
				var serializationResult_createdDate = settings.GetObject<string>(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_STATE_CREATED);

				if (!serializationResult_encryptedState.WasFound || !serializationResult_createdDate.WasFound)
				{
					return StoredState.Empty;
				}

				string state = ((IDecrypt)_encryptor).Decrypt(serializationResult_encryptedState.Value); 
				string createdDate = serializationResult_createdDate.Value;

				logger.Trace(typeof(OAuth2Module), $"Loaded '{StateName}'", null);
				return StoredState.Create(state, createdDate, (ex, msg) => { logger.Warn(typeof(OAuth2Module), ex, msg, null); });
			}
			catch (Exception ex)
			{
				logger.Warn(typeof(OAuth2Module), ex, $"Could not load '{ StateName }''", null);
			}

			return StoredState.Empty;
		}
	}
}
