/*
 * Exposes Box folders, files, events, users, groups, trash and free-form GET requests as named
 * tables, authorised with an OAuth2 refresh token. PopulateTableSet builds the OAuth2 helper and
 * the parameter objects, then registers each table with its required and optional parameters. It
 * must run first, because onRequestTable and GetRequiredPermissions use the helper it assigns.
 * onRequestTable copies parameter values into a per-request Inputs object, rejects unauthenticated
 * requests, then builds a URL from the table name and passes it to one writer. WriteTable writes a
 * single response, WriteLoopedTable pages by offset, WriteLoopedEventTable follows stream
 * positions and drops repeated events, and the raw and download writers pass text or bytes
 * straight through.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace BoxConnector {
	/// <summary>
	/// Connector for Box API version 2.0; the table names registered in PopulateTableSet must match
	/// the case labels in onRequestTable exactly, or a request falls through to the
	/// unsupported-table exception.
	/// </summary>
	public class BoxConnector : APIConnectorBase
	{
		/// <summary>
		/// Page size requested for folder listings, users and trash. WriteLoopedTable advances the
		/// offset by the limit the response reports, not by this constant.
		/// </summary>
		private static readonly int MaxGeneralLimit = 1000;

		/// <summary>
		/// Page sizes for the user event stream, the enterprise event stream and search; each is
		/// placed in its request URL as the limit query parameter.
		/// </summary>
		private static readonly int MaxUserEventsLimit = 800;
		private static readonly int MaxEnterpriseEventsLimit = 500;
		private static readonly int MaxSearchLimit = 200;

		/// <summary>
		/// Parameter objects created in PopulateTableSet and shared by every table that lists them;
		/// onRequestTable reads their values only through the Inputs snapshot it builds per
		/// request.
		/// </summary>
		private ParameterSimple pFolderId;
		private ParameterSimple pFileId;
		private ParameterSimple pLocalPath;
		private ParameterSimple pQuery;
		private ParameterSimple pFileExtensions;
		private ParameterSimple pRecurseDepth;
		private ParameterSimple pEEType;
		private ParameterSimple pEECreatedAfter;
		private ParameterSimple pEECreatedBefore;
		private ParameterSimple pCustomRequestUrl;

		/// <summary>
		/// Built with the same first name as pFolderId but with a second name and no default value,
		/// so the Collaborations table, which requires it, gets no implicit root folder id.
		/// </summary>
		private ParameterSimple pCollaborationFolderId;

		public override string Name
		{
			get { return "Garvovex Box Connector"; }
		}

		public override string HelpUrl
		{
			get { return ConvertHelpIdToURL("helpid:Box_connector"); }
		}

		public override string APIVersion {
			get { return "2.0"; }
		}

		/// <summary>
		/// No-op callback that WriteLoopedTable substitutes when the caller gives none, so its loop
		/// can invoke the callback without a null check.
		/// </summary>
		private static readonly Action<DataTable> _dummyOnBeforeDataTableWritten = dt => { return; };

		/// <summary>
		/// OAuth2 state assigned only in PopulateTableSet; the token parameter and the HTTP helper
		/// are both built from the same implementation object.
		/// </summary>
		private ParameterOAuth2Token _pOauthToken;
		private IOAuth2ImplementationRefreshToken _oauth2Implementation;
		private IOAuth2WithRefreshTokenAPIHelper _httpAPI;
		/// <summary>
		/// Base for every request URL built in onRequestTable; CustomRequest strips this prefix if
		/// the user typed it, so it is not doubled.
		/// </summary>
		private static readonly string ROOT_URL = "https://api.box.com/2.0/";

		/// <summary>
		/// Creates the OAuth2 objects and parameters, then registers every table; onRequestTable
		/// depends on all of these fields being set here.
		/// </summary>
		protected override void PopulateTableSet(TableSet ts)
		{
			var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
			var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
			// The client id and secret come from the host's connector settings for this connector
			// id, and the API call tracker is passed in so token calls are tracked alongside table
			// calls.
			_oauth2Implementation = new BoxOAuth2(clientId, clientSecret, HostServices.APICallTracker);
			_httpAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
			_pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);
			// Default "0" selects the root folder when no id is given; the length and numeric
			// rules restrict the value to at most 50 digits before it is placed into a URL path.
			pFolderId = new ParameterSimple("folderId") { Label = "Folder ID", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.StringAny, Notes = @"The folder ID. The root folder of a Box account is always represented by the id '0'.", DefaultValue = "0"};
			pFolderId.AddValidationRule(new LengthValidationRule(50));
			pFolderId.AddValidationRule(new NumericValidationRule());
			pCollaborationFolderId = new ParameterSimple("folderId", "collaborationFolderId") { Label = "Folder ID", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.StringAny, Notes = @"Not available on the root folder." };
			pCollaborationFolderId.AddValidationRule(new LengthValidationRule(50));
			pCollaborationFolderId.AddValidationRule(new NumericValidationRule());
			pFileId = new ParameterSimple("fileId") { Label = "File ID", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.StringAny, Notes = @"The file ID." };
			pFileId.AddValidationRule(new LengthValidationRule(50));
			pFileId.AddValidationRule(new NumericValidationRule());
			pLocalPath = new ParameterSimple("localPath") { Label = "Local path", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.StringAny, Notes = @"The local file path (including filename and extension)." };
			pQuery = new ParameterSimple("query") { Label = "Query", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.StringAny, Notes = @"The string to search for; can be matched against item names, descriptions, text content of a file, and other fields of the different item types."};
			// The empty default leaves the value unset, which onRequestTable turns into 1; the
			// minimum of -1 allows the value that the recursion in ListFilesAndFolders treats as
			// unlimited depth.
			pRecurseDepth = new ParameterSimple("recurseDepth") { Label = "Recurse Depth", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.Int, DefaultValue="", Minimum=-1, Notes = @"Recursively search subdirectories up to this depth. Set to -1 to go all the way the bottom." };
			pFileExtensions = new ParameterSimple("fileExtensions") { Label = "File extensions", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.StringAny, Notes = @"Limit searches to specific file extensions like pdf,png,doc. Requires one or a set of comma delimited file extensions." };
			pEEType = new ParameterSimple("EEType") { Label = "Event type(s)", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.StringAny, Notes = @"A comma-separated list of event types to filter by. Please see the help page for valid values." };
			pEECreatedAfter = new ParameterSimple("EECreatedAfter") { Label = @"Created after", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.DateOnly, Notes = @"A lower bound on the timestamp of the events returned." };
			pEECreatedBefore = new ParameterSimple("EECreatedBefore") { Label = @"Created before", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.DateOnly, Notes = @"An upper bound on the timestamp of the events returned." };
			// The rule on CreatedBefore is given the CreatedAfter parameter, so the two dates are
			// validated together rather than independently.
			pEECreatedBefore.AddValidationRule(new ValidateStartDate(pEECreatedAfter));
			pCustomRequestUrl = new ParameterSimple("customRequestUrl") { Label = @"Custom request URL", ParameterMode = eInputParameterMode.SingleValue, Type = eInputParameterType.StringAny, Notes = @"This will make a HTTP GET request - you should only enter the part after " + ROOT_URL + " e.g. events?stream_type=admin_logs&limit=500" };

			// Connection check table: the column "authenticated" with value "true" marks success
			// and "error_message" carries the reason, matching the columns that
			// WriteAuthCheckTable writes.
			ts.AddTableDefinition("CanAuthenticate")
				.SetIsConnectionCheckTable("authenticated", "true", "error_message")
				.AsRequired(_pOauthToken)
				.SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

			ts.AddTableDefinition("GetEncryptedRefreshToken")
				.AsRequired(_pOauthToken)
				.SetNotes(@"Get the encrypted refresh token.");

			ts.AddTableDefinition("ListFilesAndFolders")
				.AsRequired(_pOauthToken)
				.AsOptional(pFolderId, pRecurseDepth)
				.SetNotes(@"Retrieves the files and/or folders contained within this folder without any other metadata about the folder.");

			ts.AddTableDefinition("FolderInfo")
				.AsRequired(_pOauthToken)
				.AsOptional(pFolderId)
				.SetNotes(@"Retrieves the full metadata about a folder, including information about when it was last updated as well as the files and folders contained in it. The root folder of a Box account is always represented by the id '0'.");

			ts.AddTableDefinition("Collaborations")
				.AsRequired(_pOauthToken, pCollaborationFolderId)
				.SetNotes(@"Collaborations are Box's equivalent of access control lists. They can be used to set and apply permissions for users or groups to folders. Collaborations are not available on the root folder.");

			ts.AddTableDefinition("FileInfo")
				.AsRequired(_pOauthToken, pFileId)
				.SetNotes(@"Used to retrieve the metadata about a file.");

			ts.AddTableDefinition("FileVersions")
				.AsRequired(_pOauthToken, pFileId)
				.SetNotes(@"If there are previous versions of this file, this method can be used to retrieve metadata about the older versions. Versions are only available for enterprise accounts.");

			ts.AddTableDefinition("FileComments")
				.AsRequired(_pOauthToken, pFileId)
				.SetNotes(@"Comments are messages generated by Box users. Each message is tied to a specific file.");

			ts.AddTableDefinition("FileTasks")
				.AsRequired(_pOauthToken, pFileId)
				.SetNotes(@"Tasks enabled file-centric workflows in Box. User can create tasks on files and assign them to collaborators on Box.");

			// Raw text output; in the HTML preview environment WriteRawTableAsText reads at most
			// the first 1,000,000 bytes of the response.
			ts.AddTableDefinition("GetRawFileAsText")
				.AsRequired(_pOauthToken, pFileId)
				.SetIsRaw(TableDefinition.eRawDataType.Text)
				.SetNotes(@"Returns the raw contents of a file as text. <br/><br/> Note: Only the first megabyte of data will be shown in the preview.");

			ts.AddTableDefinition("GetRawFileAsBinary")
				.AsRequired(_pOauthToken, pFileId)
				.SetIsRaw(TableDefinition.eRawDataType.Binary)
				.SetNotes(@"Returns the raw contents of a file.");

			// Marked as not supporting preview because running it writes a file to the local disk.
			ts.AddTableDefinition("DownloadFile")
				.AsRequired(_pOauthToken, pFileId, pLocalPath)
				.AddSpecialTableRequirements(eSpecialTableRequirement.DoesNotSupportPreview)
				.SetNotes("Downloads a file to the specified local path.");

			ts.AddTableDefinition("UserEvents")
				.AsRequired(_pOauthToken)
				.SetNotes(@"Use this to get events for a given user.");

			// All three filters are optional; omitted values are still passed to Param.Get, with
			// the event type list tidied first.
			ts.AddTableDefinition("EnterpriseEvents")
				.AsRequired(_pOauthToken)
				.AsOptional(pEEType, pEECreatedAfter, pEECreatedBefore)
				.SetNotes(@"Use this to get up to a year's events for all users in an enterprise. Note this will only work with an auth token from an enterprise admin account.");

			ts.AddTableDefinition("Search")
				.AsRequired(_pOauthToken, pQuery)
				.AsOptional(pFileExtensions)
				.SetNotes(@"A way of finding items that are accessible by a single user.");

			ts.AddTableDefinition("Users")
				.AsRequired(_pOauthToken)
				.SetNotes(@"Returns a list of all users. Users are only available for enterprise accounts.");

			ts.AddTableDefinition("Groups")
				.AsRequired(_pOauthToken)
				.SetNotes(@"Retrieves all of the groups for the authenticated user. Groups are only available for enterprise accounts.");

			ts.AddTableDefinition("Trash")
				.AsRequired(_pOauthToken)
				.SetNotes(@"Retrieves the files and/or folders that have been moved to the trash.");

			// Raw XML output: the JSON response is converted to XML before being written.
			ts.AddTableDefinition("CustomRequest")
				.AsRequired(_pOauthToken, pCustomRequestUrl)
				.SetIsRaw(TableDefinition.eRawDataType.Xml)
				.SetNotes(@"See <a href='https://developers.box.com/docs-overview/' target='_blank'>API docs</a> to construct a custom request. Returns the results as XML.");
		}

		/// <summary>
		/// Dispatches one table request: snapshots inputs, checks authentication, builds the URL
		/// for the named table and calls the matching writer.
		/// </summary>
		protected override void onRequestTable(RequestPackage r)
		{
			var inputs = new Inputs();
			// Parameter values are copied into the local Inputs object inside this delegate, and
			// the rest of the method reads only that copy, never the shared parameter objects.
			tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, delegate
			{
				inputs.folderId = pFolderId.CurrentValue;
				inputs.fileId = pFileId.CurrentValue;
				inputs.localPath = pLocalPath.CurrentValue;
				inputs.query = pQuery.CurrentValue;
				inputs.fileExtensions = pFileExtensions.CurrentValue;
				inputs.refresh_token = _pOauthToken.refresh_token;
				inputs.recurseDepth = pRecurseDepth.CurrentValueAsInt();
				inputs.eeType = pEEType.CurrentValue;
				inputs.eeCreatedAfter = pEECreatedAfter.CurrentValueAsDate();
				inputs.eeCreatedBefore = pEECreatedBefore.CurrentValueAsDate();
				inputs.urlPartAfterRootUrl = pCustomRequestUrl.CurrentValue;
				inputs.collaborationFolderId = pCollaborationFolderId.CurrentValue;

				// An unset recurse depth becomes 1, which lists only the starting folder and does
				// not descend into subfolders.
				if (!inputs.recurseDepth.HasValue)
				{
					inputs.recurseDepth = 1;	
				}
			});
			// Only tables that declare the token parameter are checked. CanAuthenticate skips the
			// throw so it can still write a "false" row explaining the missing token.
			if (string.IsNullOrEmpty(inputs.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, _pOauthToken))
			{
				HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
				if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true)) // stops non authenticated message on connection check.
				{
					throw new APIConnectorException("No refresh_token found for " + Name, this);
				}
			}

			switch (r.TableName)
			{
				case "CanAuthenticate":
				{
					WriteAuthCheckTable(r, inputs.refresh_token);
					break;
				}

				case "GetEncryptedRefreshToken":
				{
					// The table is disposed after writing; GetEncryptedRefreshTokenTable hands
					// ownership to this caller.
					using (var dt = GetEncryptedRefreshTokenTable())
					{
						r.WriteSingle(dt);
					}
					break;
				}

				case "ListFilesAndFolders":
				{
					// Field list and page size are appended to every page URL by WriteLoopedTable,
					// because it rebuilds the URL from the start URL on each page.
					var fields = String.Format("fields=id,type,name,sequence_id,etag,tags&limit={0}", MaxGeneralLimit);

					// Shared by the nested delegates below: depth tracks how deep the current call
					// is, and totalRetrieved counts subfolders found so far, for the progress
					// message.
					int depth = 0;
					int totalRetrieved = 0;

					// Writes every page of one folder's items and returns the subfolders found, as
					// (id, name) pairs collected over all pages before any recursion starts.
					Func<string, string, IEnumerable<Tuple<string, string>>> writeFilesAndFoldersAndGetSubFolders = delegate(string folderId, string folderName)
					{
						var ids = new List<Tuple<string, string>>();
						string url = ROOT_URL + "folders/" + folderId + "/items";
						// A DummyProgress is passed so per-page progress does not overwrite the
						// folder count shown below, while cancellation is still read from the
						// request's own progress.
						WriteLoopedTable(url, r, inputs, SELS.Box_folderItems, fields: fields, onBeforeDataTableWritten: delegate(DataTable dt)
						{
							foreach (DataRow dr in dt.Rows)
							{
								if (dr["type"].ToString() == "folder")
								{
									ids.Add(new Tuple<string, string>(dr["id"].ToString(), dr["name"].ToString()));
								}
							}
							// Every row written for this folder is stamped with the folder's
							// slash-joined path and its id, so rows from different levels stay
							// distinguishable in one output table.
							DataHelper.SetAllRowValues(dt, "path", folderName);
							DataHelper.SetAllRowValues(dt, "parentFolderId", folderId);
						}, prog: new DummyProgress(), cancelled: () => r.Progress.Cancelled);
						return ids;
					};

					// Declared as null first so the delegate assigned next can call itself
					// recursively through this variable.
					Action<string, string, List<string>> rec = null;
					rec = delegate(string folderId, string folderName, List<string> path)
					{
						// The root call raises depth to 1. With recurseDepth 2, the root passes 1
						// < 2 and visits its children; each child runs at depth 2, fails 2 < 2,
						// and stops.
						depth++;
						var fullRootPath = string.Join("/", path.ToArray());
						IEnumerable<Tuple<string, string>> subFolders = writeFilesAndFoldersAndGetSubFolders(folderId, fullRootPath);
						// Counts subfolders discovered, not files, so the message reports folders
						// searched.
						totalRetrieved += subFolders.Count();
						r.Progress.Set(0, 0, "Searched " + totalRetrieved + " folders.");
						// -1 means no depth limit; otherwise a folder's children are visited only
						// while depth is below the requested depth.
						if (inputs.recurseDepth == -1 || depth < inputs.recurseDepth)
						{
							foreach (var subFolder in subFolders)
							{
								if (r.Progress.Cancelled)
								{
									return;
								}
								// The name is pushed before recursing and popped after, so the
								// shared list holds exactly the names from the start folder down
								// to the current one; for example, a folder B inside A gets the
								// path "A/B".
								path.Add(subFolder.Item2);
								rec(subFolder.Item1, subFolder.Item2, path);
								path.RemoveAt(path.Count - 1);
							}
						}
						depth--;
					};
					// The start folder gets an empty path, so its own rows carry path "".
					rec(inputs.folderId, "", new List<string>());
					break;
				}

				// https://developers.box.com/docs/#folders-get-information-about-a-folder
				case "FolderInfo":
				{
					// The "/DATA" xpath selects the root object of the converted response, so
					// WriteTable writes one row for the folder.
					var url = ROOT_URL + "folders/" + inputs.folderId;
					WriteTable(url, r, inputs, SELS.Box_folderInfo, "/DATA");
					break;
				}

				// https://developers.box.com/docs/#folders-get-a-folders-collaborations
				case "Collaborations":
				{
					// Uses the separate collaboration parameter, which has no default, so no root
					// folder id is implied.
					var url = ROOT_URL + "folders/" + inputs.collaborationFolderId + "/collaborations";
					WriteLoopedTable(url, r, inputs, SELS.Box_folderCollaborations);
					break;
				}

				// https://developers.box.com/docs/#files-get-information-about-a-file
				case "FileInfo":
				{
					// Single-object response, written as one row through the "/DATA" xpath.
					var url = ROOT_URL + "files/" + inputs.fileId;
					WriteTable(url, r, inputs, SELS.Box_fileInfo, "/DATA");
					break;
				}

				// https://developers.box.com/docs/#files-get-previous-versions-of-a-file
				case "FileVersions":
				{
					// Versions, comments and tasks are paged lists under the file id, so each uses
					// WriteLoopedTable with its own selector set.
					var url = ROOT_URL + "files/" + inputs.fileId + "/versions";
					WriteLoopedTable(url, r, inputs, SELS.Box_fileVersions);
					break;
				}

				// https://developers.box.com/docs/#files-get-the-comments-on-a-file
				case "FileComments":
				{
					var url = ROOT_URL + "files/" + inputs.fileId + "/comments";
					WriteLoopedTable(url, r, inputs, SELS.Box_fileComments);
					break;
				}

				// https://developers.box.com/docs/#files-list-tasks-on-a-file
				case "FileTasks":
				{
					var url = ROOT_URL + "files/" + inputs.fileId + "/tasks";
					WriteLoopedTable(url, r, inputs, SELS.Box_fileTasks);
					break;
				}

				// https://developers.box.com/docs/#files-download-a-file
				case "GetRawFileAsText":
				{
					// Text, binary and download tables all request the same content endpoint and
					// differ only in how the response is written.
					var url = ROOT_URL + "files/" + inputs.fileId + "/content";
					WriteRawTableAsText(url, r, inputs);
					break;
				}

				case "GetRawFileAsBinary":
				{
					var url = ROOT_URL + "files/" + inputs.fileId + "/content";
					WriteRawTableAsBinary(url, r, inputs);
					break;
				}

				// https://developers.box.com/docs/#files-download-a-file
				case "DownloadFile":
				{
					var url = ROOT_URL + "files/" + inputs.fileId + "/content";
					DownloadFile(url, r, inputs, inputs.localPath);
					break;
				}

				// https://developers.box.com/docs/#events-get-user-events
				case "UserEvents":
				{
					// Event tables go through WriteLoopedEventTable, which follows stream
					// positions instead of offsets.
					var url = ROOT_URL  + String.Format("events?limit={0}", MaxUserEventsLimit);
					WriteLoopedEventTable(url, r, inputs, SELS.Box_userEvents);
					break;
				}

				// https://developers.box.com/docs/#events-get-enterprise-events
				case "EnterpriseEvents":
				{
					// The stream_type value admin_logs selects the enterprise stream; the date
					// bounds are formatted as RFC 3339 and the event types are upper-cased and
					// trimmed by TidyCommaSeparatedList.
					var paramsRaw = Param.Get(new Param("stream_type", "admin_logs", true),
						new Param("limit", MaxEnterpriseEventsLimit),
						new Param("event_type", TidyCommaSeparatedList(inputs.eeType), true),
						new Param("created_after", inputs.eeCreatedAfter.ToRFC3339DateTime(), true),
						new Param("created_before", inputs.eeCreatedBefore.ToRFC3339DateTime(), true));
					var url = ROOT_URL + "events" + paramsRaw;
					WriteLoopedEventTable(url, r, inputs, SELS.Box_enterpriseEvents);
					break;
				}

				// https://developers.box.com/docs/#search
				case "Search":
				{
					// Param.Get builds the query string that is appended directly after "search".
					var paramsRaw = Param.Get(new Param("query", inputs.query, true),
						new Param("file_extensions", inputs.fileExtensions, true),
						new Param("limit", MaxSearchLimit));
					var url = ROOT_URL + "search" + paramsRaw;
					WriteLoopedTable(url, r, inputs, SELS.Box_searchResults);
					break;
				}

				// https://developers.box.com/docs/#users-get-info-for-all-users
				case "Users":
				{
					var url = String.Format("{0}users?limit={1}", ROOT_URL, MaxGeneralLimit);
					WriteLoopedTable(url, r, inputs, SELS.Box_users);
					break;
				}

				// https://developers.box.com/docs/#groups-get-all-groups
				case "Groups":
				{
					// No limit is set here, so the loop relies on the limit value returned in each
					// response to compute the next offset.
					var url = ROOT_URL + "groups";
					WriteLoopedTable(url, r, inputs, SELS.Box_groups);
					break;
				}

				// https://developers.box.com/docs/#folders-view-trashed-items
				case "Trash":
				{
					var url = String.Format("{0}folders/trash/items?limit={1}", ROOT_URL, MaxGeneralLimit);
					WriteLoopedTable(url, r, inputs, SELS.Box_trashItems);
					break;
				}

				case "CustomRequest":
				{
					// A full URL typed by the user is cut back to its relative part, ignoring
					// case; for example, ROOT_URL followed by "users" becomes "users".
					if (inputs.urlPartAfterRootUrl.StartsWith(ROOT_URL, true, null))
					{
						inputs.urlPartAfterRootUrl = inputs.urlPartAfterRootUrl.Substring(ROOT_URL.Length, inputs.urlPartAfterRootUrl.Length - ROOT_URL.Length);
					}
					WriteRawTableAsXml(ROOT_URL + inputs.urlPartAfterRootUrl, r, inputs);
					break;
				}

				default:
				{
					// Reached for any table name without a case above, including one registered in
					// PopulateTableSet but not handled here.
					throw new APIConnectorUnsupportedTableException(this, r.TableName);
				}
			}
		}

		/// <summary>
		/// Writes one row with authenticated and error_message: "false" when no token is stored,
		/// "true" with "NA" when an access token is obtained, and "false" with a message otherwise.
		/// </summary>
		private void WriteAuthCheckTable(RequestPackage r, string refresh_token)
		{
			using (var dt = new DataTable())
			{
				dt.Columns.Add("authenticated");
				dt.Columns.Add("error_message");
				if (string.IsNullOrEmpty(refresh_token))
				{
					dt.Rows.Add("false", "No refresh_token found.");
				}
				else
				{
					try
					{
						// A refresh that returns an empty access token counts as a failure even
						// though nothing was thrown.
						if (!string.IsNullOrEmpty(_httpAPI.GetCurrentToken(refresh_token, false).AccessToken))
						{
							dt.Rows.Add("true", "NA");
						}
						else
						{
							dt.Rows.Add("false", "Can't retrieve token for refresh_token");
						}
					}
					catch (Exception e)
					{
						string message = e.Message;

						// When the exception wraps a web error, its summary is appended so the row
						// shows the HTTP details as well as the message.
						var webEx = WebExceptionDetails.FindAndParseWebException(e);
						if (webEx != null)
						{
							message += ", " + webEx.GetAsSummaryString(", ", false);
						}
						dt.Rows.Add("false", message);
					}
				}

				r.WriteSingle(dt);
			}
		}

		/// <summary>
		/// Gets the stored encrypted refresh token.
		/// </summary>
		/// <returns>Table holding the encrypted refresh token</returns>
		private DataTable GetEncryptedRefreshTokenTable()
		{
			// Returns the stored encrypted refresh token, or an empty string when none is stored,
			// as a one-row table; the caller disposes it.
			var dt = new DataTable();
			dt.Columns.Add("encrypted_refresh_token");
			var rt = Settings.GetSetting("encrypted_refresh_token", "").ToString();

			dt.Rows.Add(rt);
			return dt;
		}

		/// <summary>
		/// Writes all rows at xpath of a table based on the API response, including any sub-tables/children nodes of selected data.
		/// Note xpath must point to a collection of row nodes.
		/// </summary>
		private void WriteTable(string url, RequestPackage r, Inputs inputs, IEnumerable<Selector> sels, string xpath)
		{
			// Fetches once, converts the JSON to XML and selects the nodes at xpath; each selected
			// node becomes one row.
			string result = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName)).ReadString();
			var nodes = DataHelper.ConvertJsonToXml(result).SafeSelectNodes(xpath);
			using (var dt = DataHelper.ConvertToDataTable(nodes, sels))
			{
				r.WriteSingle(dt);
			}
		}

		/// <summary>
		/// Loop an offset API call - i.e. call API passing in increasing offset values until all the data is retrieved.
		/// </summary>
		private void WriteLoopedTable(string startUrl, RequestPackage r, Inputs inputs, IEnumerable<Selector> sels, string fields = null, Action<DataTable> onBeforeDataTableWritten = null, IProgress prog = null, Func<bool> cancelled = null)
		{
			// The three defaults let callers omit the callback, progress and cancel test: page
			// progress then goes to the request, and cancellation follows that same progress
			// object.
			if (onBeforeDataTableWritten == null)
			{
				onBeforeDataTableWritten = _dummyOnBeforeDataTableWritten;
			}
			if (prog == null)
			{
				prog = r.Progress;
			}
			if (cancelled == null)
			{
				cancelled = () => prog.Cancelled;
			}

			string url = startUrl;
			int totalProcessed = 0;
			int loopCount = 1;
			bool lastLoopCompleted = false;
			
			do
			{
				// Fields are appended on every pass because the URL is rebuilt from startUrl after
				// each page, which drops the previous fields.
				if (fields != null)
				{
					if (!url.Contains("?"))
					{
						url = url + "?" + fields;
					}
					else
					{
						url = url + "&" + fields;
					}
				}

				string result = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName)).ReadString();
				var doc = DataHelper.ConvertJsonToXml(result);
				// for XML, xpath uses xml local-name not the mapped name of the element, unless using namespaces properly.
				var nodes = doc.SafeSelectNodes("/DATA/entries");
				// Running count of rows fetched, used only in the progress message.
				totalProcessed += nodes.Count;
				var total_countNode = doc.SelectSingleNode("/DATA/total_count");
				var limitNode = doc.SelectSingleNode("/DATA/limit");
				var offsetNode = doc.SelectSingleNode("/DATA/offset");
				// Continue the loop while there is more data available
				if (total_countNode != null && !String.IsNullOrEmpty(total_countNode.InnerText) && limitNode != null && !String.IsNullOrEmpty(limitNode.InnerText) && offsetNode != null && !String.IsNullOrEmpty(offsetNode.InnerText))
				{
					// The three numbers are parsed only when all of them are present and
					// non-empty; a non-numeric value would make int.Parse throw.
					int totalCount = int.Parse(total_countNode.InnerText);
					int limit = int.Parse(limitNode.InnerText);
					int offset = int.Parse(offsetNode.InnerText);
					prog.Set(totalCount, totalProcessed, "Retrieving page " + loopCount++ + " of results (" + totalProcessed + " of approx " + totalCount + ")");

					// Next offset
					int newOffset = (offset + limit);
					url = AddParameter(startUrl, "offset", newOffset.ToString());
					// With total_count 2500 and limit 1000, offsets 0, 1000 and 2000 are fetched
					// and 3000 ends the loop. An empty page also ends it, even if total_count
					// claims more rows.
					lastLoopCompleted = newOffset >= totalCount || nodes.Count == 0;
				}
				else
				{
					// A response without paging fields is treated as the only page.
					lastLoopCompleted = true;
				}

				// Each page is written as its own table after the callback has had a chance to
				// read or change its rows.
				using (DataTable dt = DataHelper.ConvertToDataTable(nodes, sels))
				{
					onBeforeDataTableWritten(dt);
					r.Write(dt);
				}
			}
			while (!cancelled() && !lastLoopCompleted);
		}

		/// <summary>
		/// Loop an event type API call. This uses stream_position and chunk to get new events since a given stream_position
		/// If you don't provide a stream_position to start with, Box will start this from the beginning of your Box account history of the requested event types
		/// </summary>
		/// <param name="startUrl">API URL, e.g. https://api.box.com/2.0/events?stream_position=123&stream_type=admin_logs&limit=200</param>
		/// <param name="r">request</param>
		/// <param name="inputs">connector inputs</param>
		/// <param name="sels">selectors for columns</param>
		private void WriteLoopedEventTable(string startUrl, RequestPackage r, Inputs inputs, List<Selector> sels)
		{
			// Follows an event stream page by page until a chunk is empty, writing each page after
			// removing events already seen in this run.
			string url = startUrl;
			// One checker is kept for the whole run, so an event_id already written on an earlier
			// page is dropped from later pages as well.
			var valueChecker = new ColumnValueChecker("event_id");
			int loopCount = 1;
			bool lastLoopCompleted = false;
			
			// The access token is fetched once and reused for every page through
			// GetWithAccessToken, rather than refreshed per request as the other writers do.
			var currentToken = _httpAPI.GetCurrentToken(inputs.refresh_token, true);

			do
			{
				r.Progress.Set(0, 0, "Retrieving page " + loopCount++ + " of results");

				string result = _httpAPI.GetWithAccessToken(url, currentToken.AccessToken, TrackingInfo.Table(r.TableName)).ReadString();
				var doc = DataHelper.ConvertJsonToXml(result);
				// for XML, xpath uses xml local-name not the mapped name of the element, unless using namespaces properly.
				var nodes = doc.SafeSelectNodes("/DATA/entries");
				// Box event streams can return the same event in successive reads of the stream,
				// so duplicates are removed explicitly when progressing through the stream.
				var filtered = new List<XmlNode>();
				// Only nodes whose event_id the checker has not seen before are kept for output.
				foreach (XmlNode xmlNode in nodes)
				{
					if (valueChecker.IsUnique(xmlNode))
					{
						filtered.Add(xmlNode);
					}
				}

				var chunkSizeNode = doc.SelectSingleNode("/DATA/chunk_size");
				var nextStreamPositionNode = doc.SelectSingleNode("/DATA/next_stream_position");
				// Continue the loop while there are events coming through in the stream
				if (chunkSizeNode != null && !String.IsNullOrEmpty(chunkSizeNode.InnerText) && nextStreamPositionNode != null && !String.IsNullOrEmpty(nextStreamPositionNode.InnerText))
				{
					int chunkSize = int.Parse(chunkSizeNode.InnerText);
					string nextStreamPosition = nextStreamPositionNode.InnerText;
					
					// Rebuilt from startUrl each time, so only the newest stream_position appears
					// in the URL instead of a growing list.
					url = AddParameter(startUrl, "stream_position", nextStreamPosition);
					// A chunk size of 0 means the stream returned no events, which ends the loop
					// after this page is written.
					lastLoopCompleted = chunkSize == 0;
				}
				else
				{
					lastLoopCompleted = true;
				}
				
				// Checked before writing, so a page fetched after cancellation is discarded rather
				// than written.
				if (r.Progress.Cancelled)
				{
					break;
				}

				using (DataTable dt = DataHelper.ConvertToDataTable(filtered, sels))
				{
					r.Write(dt);
				}
			}
			while (!r.Progress.Cancelled && !lastLoopCompleted);
		}

		/// <summary>
		/// Add a GET parameter to the end of the URL - handles URLs that already have queries
		/// </summary>
		/// <returns>URL with new param 'name' appended and initiliazed with 'value'</returns>
		private string AddParameter(string url, string name, string value)
		{
			// Chooses the separator from whether a query already exists; for example,
			// "users?limit=1000" with offset 1000 becomes "users?limit=1000&offset=1000".
			if (!url.Contains("?"))
			{
				return url + "?" + name + "=" + value;
			}
			else
			{
				return url + "&" + name + "=" + value;
			}
		}

		/// <summary>
		/// Trims and upper-cases each entry and drops empty ones; for example, " upload, ,download
		/// " becomes "UPLOAD,DOWNLOAD", and null or blank input becomes an empty string.
		/// </summary>
		private static string TidyCommaSeparatedList(string csList)
		{
			// return an empty string - to stop null value errors with box api
			if (String.IsNullOrWhiteSpace(csList))
			{
				return String.Empty;
			}
			var list = csList.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries)
				.Select(value => value.Trim().ToUpperInvariant())
				.Where(tidyValue => tidyValue.Length > 0)
				.ToList();

			return String.Join(",", list);
		}	

		/// <summary>
		/// Presents the raw binary file returned by the API as raw text, so the user can download it for further processing.
		/// </summary>
		private void WriteRawTableAsText(string url, RequestPackage r, Inputs inputs)
		{
			// Preview reads are capped; any other environment reads the whole response into one
			// string.
			IHttpHelperBasicResponse response = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName));
			string result;
			if (r.Environment == eEnvironment.SandboxHtmlPreview)
			{
				// Reads at most 1,000,000 bytes from the response stream, reporting through the
				// request's progress.
				result = Files.ReadFileToText(response.Response.GetResponseStream(), 1 * 1000 * 1000, r.Progress);
				r.WriteRaw(result, "text/plain");
			}
			else
			{
				result = response.ReadString();
				r.WriteRaw(result, "text/plain");
			}
		}

		/// <summary>
		/// Returns the raw text retrieved from the url as an XML document.
		/// </summary>
		private void WriteRawTableAsXml(string url, RequestPackage r, Inputs inputs)
		{
			// Converts the JSON response to XML and writes the document's markup as raw XML.
			var response = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName));
			string result = response.ReadString();
			var doc = DataHelper.ConvertJsonToXml(result);
			r.WriteRawXml(doc.InnerXml);
		}

		/// <summary>
		/// Returns the raw binary file returned by the API.
		/// </summary>
		private void WriteRawTableAsBinary(string url, RequestPackage r, Inputs inputs)
		{
			// Reads the whole response into memory before writing it as octet-stream.
			byte[] result = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName)).ReadBytes();
			r.WriteRaw(result, "application/octet-stream");
		}
		
		/// <summary>
		/// Downloads a file to a specified path on the file system.
		/// </summary>
		private void DownloadFile(string url, RequestPackage r, Inputs inputs, string localPath)
		{
			using (DataTable dt = new DataTable())
			{
				dt.Columns.Add("status");
				dt.Columns.Add("error_message");

				try
				{
					// The path permission check runs before the download, so a disallowed path
					// fails without making any API request.
					HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(localPath);
					byte[] result = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName)).ReadBytes();
					// File.WriteAllBytes creates the file or overwrites an existing one at
					// localPath.
					System.IO.File.WriteAllBytes(localPath, result);
					dt.Rows.Add("OK", String.Empty);
				}
				catch (Exception e)
				{
					// Any failure, whether from the permission check, the request or the write, is
					// reported as an "error" row instead of being thrown, so the table is always
					// written with exactly one row.
					dt.Rows.Add("error", e.Message);
				}
				r.WriteSingle(dt);
			}
		}
		
		/// <summary>
		/// For a Timestamp column of a known table, returns derived timestamp, date and time
		/// fields; any other column gets null.
		/// </summary>
		public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
		{
			// SingleOrDefault throws if a table has more than one Timestamp selector with the same
			// column name.
			if (SELS.TableToSelector.ContainsKey(tableName) && null != SELS.TableToSelector[tableName].SingleOrDefault(x => x.Name == columnName && x.Type == eDataType.Timestamp))
			{
				// Assumes values shaped like RFC 3339, YYYY-MM-DDThh:mm:ss...: characters 1 to 10
				// give the date and characters 12 to 19 give the time.
				return new string[]
				{
					GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", @"YYYY-MM-DD hh:mm:ss", qualifier, columnName),
					GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", @"YYYY-MM-DD", qualifier, columnName),
					GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", @"hh:mm:ss", qualifier, columnName)
				};
			}
			return null;
		}

		public override IRequiredPermissions GetRequiredPermissions()
		{
			// Needs _oauth2Implementation, so PopulateTableSet must have run; duplicate OAuth URLs
			// are removed and the API host is added if it is not already present.
			string[] urls = _oauth2Implementation.GetOAuthUrls().Distinct().ToArray();
			return new SimpleRequiredPermissionsList(urls).AddIfNotPresent("https://api.box.com");
		}

		/// <summary>
		/// Adds nothing to the base class's result.
		/// </summary>
		public override IEnumerable<UsefulLink> GetAPITermsOfUse()
		{
			return base.GetAPITermsOfUse();
		}

		public override IEnumerable<UsefulLink> GetAPIChangeLog()
		{
			return UsefulLink.Single("box blog", "https://developer.box.com/changelog/");
		}

		public override IEnumerable<UsefulLink> GetAPIDocs()
		{
			return UsefulLink.Single("Box API docs", "https://developers.box.com/docs-overview/");
		}

		public override IEnumerable<UsefulLink> GetAPIStatusPage()
		{
			return UsefulLink.Single("Box status", "http://status.box.com/");
		}

		public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
		{
			return UsefulLink.Single("https://developers.box.com/oauth/");
		}

		/// <summary>
		/// Fixed band, independent of which tables are used.
		/// </summary>
		public override ePriceBand GetPriceBand()
		{
			return ePriceBand.Low;
		}

		/// <summary>
		/// Per-request copy of parameter values, filled in onRequestTable so writers never read the
		/// shared parameter objects.
		/// </summary>
		private class Inputs
		{
			internal string folderId;
			internal string fileId;
			internal string localPath;
			internal string query;
			internal string fileExtensions;
			internal string refresh_token;
			/// <summary>
			/// Nullable because the parameter can be left empty; onRequestTable replaces null with
			/// 1 before any table uses it.
			/// </summary>
			internal int? recurseDepth;
			internal string eeType;
			internal DateTime? eeCreatedAfter;
			internal DateTime? eeCreatedBefore;
			internal string urlPartAfterRootUrl;
			internal string collaborationFolderId;
		}
	}
}
