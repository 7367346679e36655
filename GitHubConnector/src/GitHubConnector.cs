/*
 * Exposes GitHub REST API v3 endpoints as named tables for the host platform. PopulateTableSet
 * builds the OAuth2 helpers and parameter objects and registers each table with its required and
 * optional parameters. It must run before onRequestTable, which reads those same fields.
 * onRequestTable copies the current parameter values into an Inputs snapshot, checks the token,
 * then dispatches by table name. WriteLoopedTable follows Link-header paging, WriteSingleTable
 * makes one request, and the raw-file tables build on GetRawFile. A shared throttler spaces table
 * requests, and a retry strategy waits out quota resets and retries server errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Xml;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Helpers;

namespace GitHubConnector {
	public class GitHubConnector : APIConnectorBase {
		
		/// <summary>
		/// Base of every table URL built in onRequestTable and GetRawFile. GetRequiredPermissions
		/// also adds it to the permission list.
		/// </summary>
		private const string API_URL = "https://api.github.com";
		/// <summary>
		/// Default per_page value. GetPageSize replaces it with the preview row limit when running
		/// integrated in eEnvironment.Sense.
		/// </summary>
		private static readonly int _pageSize = 100;
	    /// <summary>
	    /// Created in PopulateTableSet. GetRequiredPermissions reads its OAuth URLs, so it must not
	    /// be called before the table set is populated.
	    /// </summary>
	    private IOAuth2Implementation _oauth2;
	    /// <summary>
	    /// Sends every HTTP request in this class. It is configured in PopulateTableSet to add the
	    /// token as a URL parameter and to use the GitHub retry strategy.
	    /// </summary>
	    private IOAuth2APIHelper _httpAPI;
	    /// <summary>
	    /// Holds the OAuth2 token whose access_token value onRequestTable copies into Inputs. Every
	    /// table requires it.
	    /// </summary>
	    private ParameterOAuth2Token _pOauthToken;
	    /// <summary>
	    /// Parameter objects created in PopulateTableSet and attached to tables there.
	    /// onRequestTable reads their CurrentValue only inside the table set's thread-safe
	    /// validation callback.
	    /// </summary>
	    private ParameterSimple pRepoName;
	    private ParameterSimple pCommitSha;
	    private ParameterSimple pBranchSha;
	    private ParameterSimple pSinceDate;
        private ParameterSimple pIssuesSinceDate;
        private ParameterSimple pOrganizationName;
	    private ParameterSimple pState;
        private ParameterSimple pPRNumber;
        private ParameterSimple pFileName;
	    private ParameterSimple plocalDownloadPath;
		
		public override string Name { get { return "Garvovex GitHub Connector"; } }
		public override string HelpUrl { get { return ConvertHelpIdToURL("helpid:GitHub_connector"); } }
		public override string APIVersion { get { return "v3"; } }

		/// <summary>
		/// The id is a hash of a fixed string, so every call asks the host for the same throttler
		/// id with a 750 ms spacing. WriteLoopedTable and WriteSingleTable wait on it before each
		/// request. GetRawFile does not call it.
		/// </summary>
		private ICallThrottler GetCallThrottler() {
			var throttleId = "throttler-" + Util.Sha1HashNotSecure("GitHubConnector");

            // Insert a delay in-between multiple requests made by this connector to this API to prevent exceeding API limits
            int delayThrottlerOfMs = 750;
			return GetCallThrottler(throttleId, delayThrottlerOfMs);
		}

		/// <summary>
		/// Merges the OAuth URLs, deduplicated by Distinct, with API_URL. AddIfNotPresent keeps
		/// API_URL from appearing twice when the OAuth list already contains it.
		/// </summary>
		public override IRequiredPermissions GetRequiredPermissions()
		{
			return new SimpleRequiredPermissionsList(_oauth2.GetOAuthUrls().Distinct().ToArray())
                .AddIfNotPresent(API_URL);
		}

		protected override void PopulateTableSet(TableSet ts)
		{
		    // Credentials are looked up per ConnectorId from host settings and passed straight
		    // into the OAuth2 implementation.
		    var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
		    var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);

            _oauth2 = new GitHubOAuth2(clientId, clientSecret, HostServices.APICallTracker);
		    _pOauthToken = new ParameterOAuth2Token(_oauth2);

		    // Uses the host's OAuth2 helper variant without token refresh.
		    _httpAPI = HostServices.GetOAuth2APIHelperNoRefreshToken();
		    // Appends the token to each request URL as the access_token query parameter rather
		    // than sending it in a header.
		    _httpAPI.SetAccessTokenMode(eOAuth2AccessTokenPlacement.URLAddParameter, "access_token");
            // The strategy is passed as a method group, so getGitHubRetryStrategy supplies the
            // retry decision used for every request through this helper.
            _httpAPI.UnderlyingHttpHelper.SetRetryStrategy(getGitHubRetryStrategy);

		    // inputs
		    pRepoName = new ParameterSimple("repoName") {
		        Label = "Repository",
		        Notes = "e.g. owner/repo",
		        ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

		    // Used as the sha filter for Commits and as the ref for the raw-file tables.
		    pBranchSha = new ParameterSimple("branchSha") {
		        Label = "Branch SHA",
		        Notes = "Insert branch SHA. If left empty the repository's default branch is used.",
		        ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

		    // Used in the commit path for SingleCommitStats and FileChanges, and as the ref for
		    // the raw-file tables.
		    pCommitSha = new ParameterSimple("commitSha") {
		        Label = "Commit SHA",
		        Notes = "Insert commit SHA",
		        ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

		    // Kept as a string and inserted directly into the pulls/{number} path segment.
		    pPRNumber = new ParameterSimple("PRNumber") {
		        Label = "Pull request number",
		        Notes = "Insert Pull request number",
		        ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };
            // Shared by PullRequests and Issues. onRequestTable lowercases its value and sends it
            // as the state query parameter.
            pState = new ParameterSimple("state") {
                Label = "Issue state",
                Notes = "Indicates the state of the issues to return. Can be either open, closed, or all. Default: all",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Dropdown
            };
            pState.SetPossibleValues("open", "closed", "all");
            pState.InitialUIValue = pState.DefaultValue = "all";
            // Validation limits accepted values to the three strings set above.
            pState.SetValidateAgainstPossibleVals();

            // Used only by Commits. Issues has its own since parameter, pIssuesSinceDate.
            pSinceDate = new ParameterSimple("sinceDate") {
		        Label = "Since Date",
		        Notes = "Only commits after this date will be returned.",
		        ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Date
            };

            pIssuesSinceDate = new ParameterSimple("issuesSinceDate") {
		        Label = "Since Date",
		        Notes = "Only issues updated at or after this time are returned.",
		        ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Date
            };

            pOrganizationName = new ParameterSimple("organizationName") {
                Label = "Organization Name",
                Notes = "Insert organization name.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            pFileName = new ParameterSimple("contentPath") {
                Label = "Content path",
                Notes = "The content path including content name.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            // Used only by DownloadFile as the target path for File.WriteAllBytes. It is checked
            // by the host path permission checker before any request.
            plocalDownloadPath = new ParameterSimple("downloadPath") {
                Label = "Local download path",
                Notes = "The local path to download to (including filename and extension).",
                ParameterMode = eInputParameterMode.Optional
            };

            // Appended to the notes of every table except RateLimit. The wait it describes is the
            // Thread.Sleep in getGitHubRetryStrategy, which blocks the requesting thread.
            string WarningNotRateLimit = "Please be aware that if you hit a GitHub API quota limit, the connector will currently attempt to wait until the quota reset time and continue running the requests. This may cause the UI to lock for an extended period.";

		    // authentication check table
		    ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
		        .AsRequired(_pOauthToken)
		        .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()) + " <br/><br/>" + WarningNotRateLimit);

            // tables and table requirements
            ts.AddTableDefinition("OrganisationRepositories")
		        .AsRequired(_pOauthToken, pOrganizationName)
                .SetNotes("Lists all repositories for a specified organisation. <br/><br/>" + WarningNotRateLimit);
		    // Like most list tables, this one is fetched page by page through WriteLoopedTable.
		    ts.AddTableDefinition("UserRepositories")
		        .AsRequired(_pOauthToken)
                .SetNotes("Lists all public and private repositories for the authenticated user. <br/><br/>" + WarningNotRateLimit);
		    ts.AddTableDefinition("RepositoryComments")
		        .AsRequired(_pOauthToken, pRepoName)
                .SetNotes("List comments on all pull requests in a repository. <br/><br/>" + WarningNotRateLimit);
		    ts.AddTableDefinition("Branches")
		        .AsRequired(_pOauthToken, pRepoName)
                .SetNotes("Lists all branches for a specified repository. <br/><br/>" + WarningNotRateLimit);
            // Branch SHA and since date are optional. Each one adds a query fragment only when
            // set.
            ts.AddTableDefinition("Commits")
                .AsRequired(_pOauthToken, pRepoName)
                .AsOptional(pBranchSha, pSinceDate)
                .SetNotes("Lists all commits for a repository. You can also specify all commits for a certain branch through the branch SHA. <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("PullRequests")
		        .AsRequired(_pOauthToken, pRepoName)
                .AsOptional(pState)
                .SetNotes("Lists all pull requests for a specified repository. <br/><br/>" + WarningNotRateLimit);
            // These four pull-request tables all need pPRNumber, because it forms a path segment
            // in their URLs.
            ts.AddTableDefinition("PullRequestsCommits")
		        .AsRequired(_pOauthToken, pRepoName, pPRNumber)
                .SetNotes("List commits on a pull request. Note: The response includes a maximum of 250 commits (API limit). <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("PullRequestsFiles")
		        .AsRequired(_pOauthToken, pRepoName, pPRNumber)
                .SetNotes("List pull requests files. Note: The response includes a maximum of 300 files (API limit). <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("PullRequestsComments")
		        .AsRequired(_pOauthToken, pRepoName, pPRNumber)
                .SetNotes("List comments on a pull request. <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("PullRequestsReviews")
		        .AsRequired(_pOauthToken, pRepoName, pPRNumber)
                .SetNotes("List reviews on a pull request. <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("RequestedUserReview")
		        .AsRequired(_pOauthToken, pRepoName, pPRNumber)
                .SetNotes("List user review requests. <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("Issues")
		        .AsRequired(_pOauthToken, pRepoName)
                .AsOptional(pState, pIssuesSinceDate)
                .SetNotes("List issues for a repository. <br/><br/>" + WarningNotRateLimit);
            // SingleCommitStats and FileChanges request the same commit URL and differ only in the
            // node selector.
            ts.AddTableDefinition("SingleCommitStats")
		        .AsRequired(_pOauthToken, pRepoName, pCommitSha)
                .SetNotes("Shows the change stats for a single commit. <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("FileChanges")
		        .AsRequired(_pOauthToken, pRepoName, pCommitSha)
                .SetNotes("Lists which files were changed during a single commit. <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("Releases")
		        .AsRequired(_pOauthToken, pRepoName)
                .SetNotes("Information about published releases. <br/><br/> This returns a list of releases, which does not include regular Git tags that have not been associated with a release. <br/><br/>" + WarningNotRateLimit);
            ts.AddTableDefinition("ListTags")
		        .AsRequired(_pOauthToken, pRepoName)
                .SetNotes("List tags for a repository. <br/><br/>" + WarningNotRateLimit);
            // Unlike the other tables, RateLimit's notes omit the quota warning.
            ts.AddTableDefinition("RateLimit")
             .AsRequired(_pOauthToken)
             .SetNotes("Shows your current API rate limit status.");
            // Streams the file as a raw binary table. AtMostOneOf lets the user choose a branch or
            // a commit but not both.
            ts.AddTableDefinition("GetRawFileAsBinary")
                .SetIsRaw(TableDefinition.eRawDataType.FileType_Binary)
                .AsRequired(_pOauthToken, pRepoName, pFileName)
                .AtMostOneOf(pBranchSha, pCommitSha)
                .SetNotes("Returns the raw content of a file. If you do not select a specific branch or commit the repository’s default branch (usually master) will be used. <br/><br/>" + WarningNotRateLimit);
            // Restricted to local application types because it writes to the local file system.
            ts.AddTableDefinition("DownloadFile")
                .AsRequired(_pOauthToken, pRepoName, pFileName, plocalDownloadPath)
                .AtMostOneOf(pBranchSha, pCommitSha)
                .AddSpecialTableRequirements(eSpecialTableRequirement.ApplicationTypeLocal)
                .SetNotes("Downloads a file from GitHub. Note this will overwrite any local file in the same location. If you do not select a specific branch or commit the repository’s default branch (usually master) will be used. <br/><br/>" + WarningNotRateLimit);

            // Turns off async requests on every table and linked table in the set.
            foreach (var tableDefinition in tableSet.TablesAndLinkedTables)
            { // ensure big table excel downloads are not allowed
                tableDefinition.SupportAsyncRequests = false;
            }
		}

		/// <summary>
		/// Handles one table request. It snapshots the parameters into Inputs, enforces the token
		/// rule, builds the table's URL, and hands it to the matching writer. Tables without a case
		/// throw an unsupported-table exception.
		/// </summary>
		protected override void onRequestTable(RequestPackage r) {
			var inputs = new Inputs();
            // Parameter values are read only inside this callback, so the Inputs snapshot is taken
            // under the table set's thread-safe validation for this request.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.access_token = _pOauthToken.access_token;
                inputs.repoName = pRepoName.CurrentValue;
                inputs.commitSha = pCommitSha.CurrentValue;
                inputs.branchSha = pBranchSha.CurrentValue;
                inputs.prNumber = pPRNumber.CurrentValue;
                inputs.sinceDate = pSinceDate.CurrentValueAsDate();
                inputs.issuesSinceDate = pIssuesSinceDate.CurrentValueAsDate();
                inputs.organizationName = pOrganizationName.CurrentValue;
                inputs.state = pState.CurrentValue;
                inputs.fileName = pFileName.CurrentValue;
                inputs.localDownloadPath = plocalDownloadPath.CurrentValue;
            });

            // Applies only when the requested table actually uses the token parameter. The balloon
            // is always shown. CanAuthenticate then continues and writes a "false" row, while
            // every other table throws.
            if (string.IsNullOrEmpty(inputs.access_token) && tableSet.ContainsTableAndParameter(r.TableName, _pOauthToken))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate"))
                {
                    throw new APIConnectorException("No access token found for " + Name, this);
                }
            }

            //Xml returned in this style: <DATA><DATA></DATA></DATA>
			switch(r.TableName) {
				case "CanAuthenticate":
					WriteAuthCheckTable(r, inputs.access_token);
					break;

				case "OrganisationRepositories":
					// Example: organizationName "myorg" with the default page size gives API_URL +
					// "/orgs/myorg/repos?per_page=100".
					string orgRepURL = string.Format("{0}/orgs/{1}/repos?per_page={2}", API_URL, inputs.organizationName, GetPageSize(r.Environment));
					WriteLoopedTable(orgRepURL, inputs, r, "//DATA/DATA", SELS.Repository);
					break;

				case "UserRepositories":
					string usrRepURL = string.Format("{0}/user/repos?per_page={1}", API_URL, GetPageSize(r.Environment));
					WriteLoopedTable(usrRepURL, inputs, r, "//DATA/DATA", SELS.Repository);
					break;

				case "RepositoryComments":
					string repCommentURL = string.Format("{0}/repos/{1}/pulls/comments?per_page={2}", API_URL, inputs.repoName, GetPageSize(r.Environment));
					WriteLoopedTable(repCommentURL, inputs, r, "//DATA/DATA", SELS.Comments);
					break;

				case "Branches":
					string branchesURL = string.Format("{0}/repos/{1}/branches?per_page={2}", API_URL, inputs.repoName, GetPageSize(r.Environment));
					WriteLoopedTable(branchesURL, inputs, r, "//DATA/DATA", SELS.Branch);
					break;

                case "Commits":
                    // These start empty so that unset options add nothing to the URL. Issues
                    // reuses the since variable.
                    string since = "";
                    string shas = "";
                    if (!string.IsNullOrEmpty(inputs.branchSha))
                    {
                        // Both optional fragments begin with '&' because per_page has already
                        // opened the query string.
                        shas = "&sha=" + inputs.branchSha;
                    }
                    if (inputs.sinceDate.HasValue)
                    {
                        // Example: a branch SHA "abc" and a since date produce
                        // ".../commits?per_page=100&sha=abc&since=" followed by the RFC 3339 form
                        // of the date.
                        since = "&since=" + inputs.sinceDate.ToRFC3339DateTime();
                    }
                    string commitsURL = string.Format("{0}/repos/{1}/commits?per_page={2}{3}{4}", API_URL, inputs.repoName, GetPageSize(r.Environment), shas, since);
                    WriteLoopedTable(commitsURL, inputs, r, "//DATA/DATA", SELS.Commits);
                    break;

				case "PullRequests":
					// The state value is lowercased before it is inserted, for example "Open"
					// becomes "state=open".
					string pullsURL = string.Format("{0}/repos/{1}/pulls?state={2}&per_page={3}", API_URL, inputs.repoName, inputs.state.ToLower(), GetPageSize(r.Environment));
					WriteLoopedTable(pullsURL, inputs, r, "//DATA/DATA", SELS.Pulls);
					break;

				case "PullRequestsCommits":
					string prCommitsURL = string.Format("{0}/repos/{1}/pulls/{2}/commits?per_page={3}", API_URL, inputs.repoName, inputs.prNumber, GetPageSize(r.Environment));
					WriteLoopedTable(prCommitsURL, inputs, r, "//DATA/DATA", SELS.PullsCommit);
					break;

				case "PullRequestsFiles":
					string prFilesURL = string.Format("{0}/repos/{1}/pulls/{2}/files?per_page={3}", API_URL, inputs.repoName, inputs.prNumber, GetPageSize(r.Environment));
                    WriteLoopedTable(prFilesURL, inputs, r, "//DATA/DATA", SELS.PullsFiles);
					break;

				case "PullRequestsComments":
					string prCommentsURL = string.Format("{0}/repos/{1}/pulls/{2}/comments?per_page={3}", API_URL, inputs.repoName, inputs.prNumber, GetPageSize(r.Environment));
					WriteLoopedTable(prCommentsURL, inputs, r, "//DATA/DATA", SELS.Comments);
					break;

				case "PullRequestsReviews":
					string prReviewsURL = string.Format("{0}/repos/{1}/pulls/{2}/reviews?per_page={3}", API_URL, inputs.repoName, inputs.prNumber, GetPageSize(r.Environment));
					WriteLoopedTable(prReviewsURL, inputs, r, "//DATA/DATA", SELS.PullsReview);
					break;

				case "RequestedUserReview":
					string reqUsrReviewURL = string.Format("{0}/repos/{1}/pulls/{2}/requested_reviewers?per_page={3}", API_URL, inputs.repoName, inputs.prNumber, GetPageSize(r.Environment));
					// The requested_reviewers response is a single object, so the selector
					// descends into its users array to make one row per user.
					WriteLoopedTable(reqUsrReviewURL, inputs, r, "//DATA/DATA/users", SELS.UserReview);
					break;

				case "Issues":
                    since = "";
                    if (inputs.issuesSinceDate.HasValue)
                    {
                        since = "&since=" + inputs.issuesSinceDate.ToRFC3339DateTime();
                    }
                    // Combines state, page size and the optional since fragment in that order.
                    string issuesURL = string.Format("{0}/repos/{1}/issues?state={2}&per_page={3}{4}", API_URL, inputs.repoName, inputs.state.ToLower(), GetPageSize(r.Environment), since);
					WriteLoopedTable(issuesURL, inputs, r, "//DATA/DATA", SELS.Issues);
					break;

				case "SingleCommitStats":
					// Returns one commit object. WriteSingleTable writes it as one table rather
					// than following pages.
					string singCommitURL = string.Format("{0}/repos/{1}/commits/{2}?per_page={3}", API_URL, inputs.repoName, inputs.commitSha, GetPageSize(r.Environment));
					WriteSingleTable(singCommitURL, inputs, r, "//DATA/DATA", SELS.Stats);
					break;

				case "FileChanges":
					string fileChngURL = string.Format("{0}/repos/{1}/commits/{2}?per_page={3}", API_URL, inputs.repoName, inputs.commitSha, GetPageSize(r.Environment));
					// Selects each element of the commit's files array, giving one row per changed
					// file.
					WriteSingleTable(fileChngURL, inputs, r, "//DATA/DATA/files", SELS.FileChanges);
					break;

				case "Releases":
					string releaseURL = string.Format("{0}/repos/{1}/releases?per_page={2}", API_URL, inputs.repoName, GetPageSize(r.Environment));
					WriteLoopedTable(releaseURL, inputs, r, "//DATA/DATA", SELS.Release);
					break;

				case "ListTags":
					string listTagURL = string.Format("{0}/repos/{1}/tags?per_page={2}", API_URL, inputs.repoName, GetPageSize(r.Environment));
					WriteLoopedTable(listTagURL, inputs, r, "//DATA/DATA", SELS.Tags);
					break;

				case "RateLimit":
					// The URL ends with '?' and takes no per_page value.
					string rateURL = API_URL + "/rate_limit?";
					WriteSingleTable(rateURL, inputs, r, "//DATA/DATA", SELS.RateLimit);
					break;
                case "GetRawFileAsBinary":
					GetRawFileAsBinary(inputs, r);
					break;
                case "DownloadFile":
                    DowloadFile(inputs, r);
                    break;
                default:
				    throw new APIConnectorUnsupportedTableException(this, r.TableName);
			}
		}

		/// <summary>
		/// Writes exactly one row in every case. An empty token gives "false" with a fixed message.
		/// A successful GET of the API root gives "true". Any exception from the request becomes
		/// "false" with the exception message.
		/// </summary>
		private void WriteAuthCheckTable(RequestPackage r, string accessToken)
		{
			using (var dt = DataHelper.CreateEmptyDataTable("authenticated", "error_message"))
			{
				try
				{
					if (string.IsNullOrEmpty(accessToken))
					{
						dt.Rows.Add("false", "No access token found.");
					}
					else
					{
						// Only the success or failure of this call matters; its response body is
						// not read.
						_httpAPI.GetWithAccessToken(API_URL, accessToken, TrackingInfo.Table(r.TableName));
						dt.Rows.Add("true", "NA");
					}
				}
				catch (Exception ex)
				{
					dt.Rows.Add("false", ex.Message);
				}
				r.WriteSingle(dt);
			}
		}
	    
		/// <summary>
		/// Example: when the request comes from eEnvironment.Sense and the host reports running
		/// integrated, per_page becomes the preview row limit instead of 100.
		/// </summary>
		private int GetPageSize(eEnvironment environment)
		{
			if(environment == eEnvironment.Sense && HostServices.Environment.IsRunningIntegratedInSense)
				return CONSTS.SENSE_PREVIEW_ROW_LIMIT;
			return _pageSize;
		}
        /// <summary>
        /// Returns true to retry and false to give up. A 403 is retried only when both rate-limit
        /// headers parse, the reset time is in the future and remaining is zero or below; the
        /// thread then sleeps until the reset. A 500 sleeps 2 seconds and retries. Any other
        /// status, or an exception without web details, is not retried.
        /// </summary>
        private IRetryWebRequestStrategy getGitHubRetryStrategy()
        {
            return new SimpleRetryWebRequestStrategy(ex =>
            {
                var wex = WebExceptionDetails.FindAndParseWebException(ex);
                if (wex != null)
                {
                    switch (wex.StatusCode)
                    {
                        case 403: // forbidden, limit hit

                            var resetTimeSecondsStr = wex.ResponseHeader("X-RateLimit-Reset");
                            var limitRemainingStr = wex.ResponseHeader("X-RateLimit-Remaining");

                            int resetTimeSecondsInt;
                            int limitRemainingInt;

                            // If either header is missing or not an integer, parsing fails and the
                            // 403 falls through to no retry.
                            if (!String.IsNullOrEmpty(resetTimeSecondsStr) 
                                && Int32.TryParse(resetTimeSecondsStr, out resetTimeSecondsInt)
                                && Int32.TryParse(limitRemainingStr, out limitRemainingInt))
                            {
                                var dtNow = DateTime.UtcNow;
                                // The reset header holds Unix seconds. Example: a reset 60 seconds
                                // from now with remaining "0" sleeps about 60 seconds, then
                                // retries.
                                var dtReset = UnixTime.ConvertFromUnixTimeToUtc(resetTimeSecondsInt);

                                if (dtReset > dtNow && limitRemainingInt <= 0) // if limit has been hit wait till the reset then retry
                                {
                                    // dtReset is later than dtNow here, so the difference is
                                    // already positive.
                                    var waitPeriodSec = Math.Abs((dtReset - dtNow).TotalSeconds);
                                    Logger.Warn(this, ex, $"GitHub API quota limit reached which will be reset in {waitPeriodSec} seconds. Will retry request after waiting.");
                                    Thread.Sleep(TimeSpan.FromSeconds(waitPeriodSec));
                                    return true;
                                }
                            }

                            return false;
                        case 500: // internal server error, GitHub will sometimes give us these randomly (usuall get results if we try again)
                            Thread.Sleep(TimeSpan.FromSeconds(2));
                            return true;
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Fetches page 1 before the loop. Each pass converts and writes the current response, then
        /// follows the header's next link. The loop stops on cancellation, an empty page, reaching
        /// the preview limit, or when no next link remains. Example: 250 results at 100 per page
        /// write 100, 100, then 50 rows, and the third response has no next link.
        /// </summary>
        private void WriteLoopedTable(string url, Inputs i, RequestPackage r, string nodeSelector, IList<Selector> sels)
		{
		    int resultCount = 0;
		    int page = 1;
			
            GetCallThrottler().Wait();
		    var response = _httpAPI.GetWithAccessToken(url, i.access_token, TrackingInfo.TableAndPage(r.TableName, page));
		    var responseString = response.ReadString();
			
            while (!string.IsNullOrEmpty(url))
			{
				// Wrapping the body as {DATA:...} gives the XML a DATA root, so "//DATA/DATA"
				// matches each element of a top-level JSON array.
				var doc = DataHelper.ConvertJsonToXml("{DATA:" + responseString + "}");
				var nodes = doc.SafeSelectNodes(nodeSelector);

				resultCount += nodes.Count;

				r.Progress.Set(0, resultCount, "Retrieving page (" + page + ") of results (" + resultCount + ")");
				// Cancellation is checked before writing, so rows from the page just fetched are
				// discarded once cancelled.
				if (r.Progress.Cancelled)
					break;

				using (var results = DataHelper.ConvertToDataTable(nodes, sels))
				{
					r.Write(results);
				}

				// The preview cut-off compares the running total, so paging stops once the rows
				// written reach CONSTS.SENSE_PREVIEW_ROW_LIMIT.
				if (nodes.Count == 0 || (r.Environment == eEnvironment.Sense && HostServices.Environment.IsRunningIntegratedInSense && resultCount >= CONSTS.SENSE_PREVIEW_ROW_LIMIT))
					break;

				// The next URL comes from the previous response's link header, not from a computed
				// page number. The page counter is used only for tracking and progress.
				url = GetNextPagingLinkFromHeader(response.ResponseHeader("link"));
				if (string.IsNullOrEmpty(url)) break;
			    page++;
			    
                GetCallThrottler().Wait();
				response = _httpAPI.GetWithAccessToken(url, i.access_token, TrackingInfo.TableAndPage(r.TableName, page));
				responseString = response.ReadString();
			}
		}
        
		/// <summary>
		/// Example: the header &lt;P2&gt;; rel="next", &lt;P5&gt;; rel="last" splits on commas,
		/// keeps the entry containing rel="next", takes the part before ';', and strips spaces and
		/// angle brackets to give "P2". A null header, or one with no next entry, gives null. More
		/// than one next entry makes SingleOrDefault throw.
		/// </summary>
		public static string GetNextPagingLinkFromHeader(string linkHeader)
		{
			var nextLink = linkHeader?.Split(',').SingleOrDefault(s => s.Contains("rel=\"next\""));
			return nextLink?.Split(';')[0].Trim().TrimEnd('>').TrimStart('<');
		}

		/// <summary>
		/// Makes one throttled request and writes every node the selector matches into a single
		/// table with WriteSingle.
		/// </summary>
		private void WriteSingleTable(string url, Inputs i, RequestPackage r, string nodeSelector, IList<Selector> sels)
		{
            GetCallThrottler().Wait();
		    var response = _httpAPI.GetWithAccessToken(url, i.access_token, TrackingInfo.Table(r.TableName));
		    var responseString = response.ReadString();
		    var doc = DataHelper.ConvertJsonToXml("{DATA:" + responseString + "}");
			var nodes = doc.SafeSelectNodes(nodeSelector);
			using (var dt = DataHelper.ConvertToDataTable(nodes, sels))
			{
				r.WriteSingle(dt);
			}
		}

		/// <summary>
		/// Makes two requests. The first asks the contents endpoint for the file's metadata. The
		/// second fetches the file from the download_url found in that metadata, and that response
		/// is returned unread.
		/// </summary>
		private IHttpHelperBasicResponse GetRawFile(Inputs i, RequestPackage r) {
			string url = API_URL + "/repos/" + i.repoName + "/contents/" + i.fileName;

            // sha or branch
            string extraDetail = "";
            if (!String.IsNullOrEmpty(i.branchSha) )
            {
                extraDetail = "?ref=" + i.branchSha;
            }
            // A commit SHA replaces a branch ref when both are set, since it is assigned last.
            if (!String.IsNullOrEmpty(i.commitSha))
            {
                extraDetail = "?ref=" + i.commitSha;
            }
            url += extraDetail;

		    var responseString = _httpAPI.GetWithAccessToken(url, i.access_token, TrackingInfo.Table(r.TableName)).ReadString();

		    // Unlike the table writers, this converts the JSON without the {DATA:...} wrapper
		    // before selecting download_url.
		    string downloadUrl = DataHelper.ConvertJsonToXml(responseString).SelectSingleNode("DATA/download_url").InnerText;

            // The token is sent again on the download URL, and the tracking info marks this call
            // as the download step.
            return _httpAPI.GetWithAccessToken(downloadUrl, i.access_token, TrackingInfo.Table(r.TableName, ExtraInfo.Create("download_url")));
		}
	    
	    private void GetRawFileAsBinary(Inputs i, RequestPackage r)
	    {
	        var rawFile = GetRawFile(i, r);
	        // In eEnvironment.Sense the stream is written without a preview; elsewhere it is
	        // written with one.
	        if (r.Environment == eEnvironment.Sense) {
				r.WriteRawStreamNoPreview(rawFile.Response);
			} else {
				r.WriteRawStream(rawFile.Response);
			}
	    }

        /// <summary>
        /// Writes a one-row status table. A disallowed path, a failed request or a failed file
        /// write each become an "error" row with the exception message instead of escaping.
        /// </summary>
        private void DowloadFile(Inputs i, RequestPackage r)
        {
            using (DataTable dt = new DataTable())
            {
                dt.Columns.Add("status");
                dt.Columns.Add("error_message");

                try
                {
                    // The permission check runs before GetRawFile, so a disallowed path makes no
                    // API request.
                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.localDownloadPath);


                    IHttpHelperBasicResponse response = GetRawFile(i, r);
                    byte[] data = response.ReadBytes();
                    // Reads the whole file into memory, then writes it in one call. An existing
                    // file at the path is replaced.
                    System.IO.File.WriteAllBytes(i.localDownloadPath, data);

                    dt.Rows.Add("OK", string.Empty);
                }
                catch (Exception ex)
                {
                    dt.Rows.Add("error", ex.Message);
                }

                r.WriteSingle(dt);
            }
        }

        // Add internal fields for any DateTime field
        private static readonly IList<string> DATE_COLS = new List<string> { 
                "DateTime", "Created", "Updated", "Published", "Merged_At", "Closed_At", "Pushed", "Closed", "Reset_Time", "Commit_Author_Date", "Commit_Committer_Date", "Submitted"
        };
        /// <summary>
        /// Column names are matched exactly as listed, including case. For a matching column it
        /// returns timestamp, date and time fields built from text of the form YYYY-MM-DDThh:mm:ss.
        /// left(col, 10) takes the date part, and mid(col, 12, 8) starts after the 'T' to take the
        /// eight time characters. Any other column gets null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (DATE_COLS.Contains(columnName))
            {   //Format Date and Time
                return new string[]
                {
                    GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }
            else
            {
                return null;
            }
        }
		
		public override ePriceBand GetPriceBand()
		{
			return ePriceBand.Developer;
		}

        #region MISC OVERRIDEN METHODS

        /// <summary>
        /// Also feeds the CanAuthenticate notes built in PopulateTableSet.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single("https://github.com/settings/applications");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://developer.github.com/v3", "");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("API Status", "https://status.github.com/", "");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("GitHub API Terms of Service", "https://help.github.com/articles/github-terms-of-service/", "");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Changelog", "https://developer.github.com/changes/", "");
        }

        #endregion

        /// <summary>
        /// Per-request copy of the parameter values, filled in onRequestTable inside the
        /// thread-safe callback. The writer methods read only this copy, never the parameter
        /// objects. The two date fields are null when no date was given.
        /// </summary>
        private class Inputs {
			internal DateTime? sinceDate;
            internal DateTime? issuesSinceDate;
			internal string access_token;
			internal string repoName;
			internal string organizationName;
            internal string commitSha;
            internal string branchSha;
            internal string state;
            internal string prNumber;
		    internal string fileName;
		    internal string localDownloadPath;
		}
	}
}
