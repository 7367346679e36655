/*
 * Decides which connector ids may load when running standalone. An id is allowed when it matches
 * the fixed whitelist and does not match the optional disable list from the deploy config. Both
 * checks use EXT_AreSameLetters(connectorId, true), and the disable list is checked first, so it
 * overrides the whitelist.
 */
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorEngine.Dalnebex
{
	public class StandaloneFilter : IConnectorFilter
	{
		/// <summary>
		/// Ids here but absent from the factory catalogue still fail to load; catalogue ids absent
		/// here, such as the first news and Slack versions, never load standalone.
		/// </summary>
		private static readonly List<string> WHITELISTED_CONNECTOR_IDs = new List<string>
		{
			"AmazonS3Connector",
			"AYLIEN_NewsConnectorV2",
			"AYLIEN_SentimentConnector",
			"AzureStorageConnector",
			"BitlyConnectorV2",
			"BoxConnector",
			"DropboxConnector",
			"FacebookFanPagesConnector",
			"FacebookInsightsConnector",
			"FileTransferConnector",
			"GitHubConnector",
			"GoogleAdManagerConnector",
			"GoogleAdSenseConnector",
			"GoogleAdWordsConnector",
			"GoogleAnalyticsConnector",
			"GoogleCalendarConnector",
			"GoogleDriveConnector",
			"GoogleSearchConsoleConnector",
			"HelperConnector",
			"JIRAConnector",
			"MailboxIMAPConnector",
			"MailboxPOP3Connector",
			"MailChimpConnectorV2",
			"MSCRMConnector",
			"MSCRMConnectorV2",
			"SMTPConnector",
			"ODataConnector",
			"Office365Connector",
			"OneDriveConnectorV2",
			"Outlook365Connector",
			"QualtricsConnector",
			"ReferenceConnector",
			"SlackConnectorV2",
			"StravaConnector",
			"SugarCRMConnector",
			"SumoLogicConnector",
			"SurveyMonkeyConnector",
			"TextAnalyser_MeaningCloudConnector",
			"TextAnalyser_RegExConnector",
			"TextAnalyser_RepustateConnector",
			"TextAnalyser_Sentiment140Connector",
			"TextAnalyser_WatsonConnector",
			"TwitterConnector",
			"WebConnector",
			"YouTubeAnalyticsConnector"
		};

		/// <summary>
		/// This is null when the parameterless constructor is used, and then only the whitelist
		/// applies. The caller's list reference is stored, not copied, so later changes to that
		/// list affect later Allow calls.
		/// </summary>
		private readonly IList<string> _deployConfigDisabledList;

		public StandaloneFilter()
		{
		}

		public StandaloneFilter(IList<string> disableList)
		{
			_deployConfigDisabledList = disableList;
		}

		/// <summary>
		/// Example: with a disable list of ["GitHubConnector"], Allow("GitHubConnector") is false
		/// even though the id is whitelisted. Allow("SlackConnector") is false because that id is
		/// not whitelisted.
		/// </summary>
		public bool Allow(string connectorId)
		{
			// deploy file override
			if (_deployConfigDisabledList != null && _deployConfigDisabledList.Any(id => id.EXT_AreSameLetters(connectorId, true)))
			{
				return false;
			}
			return WHITELISTED_CONNECTOR_IDs.Any(id => id.EXT_AreSameLetters(connectorId, true));
		}
	}
}
