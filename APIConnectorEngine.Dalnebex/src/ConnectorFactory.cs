/*
 * Maps connector ids to constructors in a static sorted catalogue and creates connectors for a
 * given ConnectorCfg, admitting only ids that the injected IConnectorFilter allows.
 * CreateConnectorWrapper builds one connector by id. GetAllConnectors walks the whole catalogue in
 * key order, builds every allowed connector and collects failures per id instead of stopping. Both
 * paths go through CreateConnectorWrapperInternal, which constructs the connector, builds
 * APIConnectorServices from the cfg, calls Initialise and wraps the result. All factory instances
 * share the catalogue, while each instance has its own filter.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using System;
using System.Collections.Generic;

namespace APIConnectorEngine.Dalnebex
{
	public class ConnectorFactory
	{
		/// <summary>
		/// Keys stay sorted by the default string comparer, so enumeration follows that order, not
		/// the order of the Add calls. Add throws on a duplicate id, which would make the type
		/// initializer fail and leave the whole class unusable.
		/// </summary>
		private static readonly SortedDictionary<string, Func<IAPIConnector>> _connectorCreators;
		private readonly IConnectorFilter _connectorFilter;

		static ConnectorFactory()
		{
			_connectorCreators = new SortedDictionary<string, Func<IAPIConnector>>();
			// Entries are constructor delegates, so no connector is built until it is requested,
			// and each request creates a new instance.
			_connectorCreators.Add("AmazonS3Connector", () => new AmazonS3Connector.AmazonS3Connector());
			_connectorCreators.Add("AYLIEN_NewsConnector", () => new AYLIEN_NewsConnector.AYLIEN_NewsConnector());
			_connectorCreators.Add("AYLIEN_NewsConnectorV2", () => new AYLIEN_NewsConnectorV2.AYLIEN_NewsConnectorV2());
			_connectorCreators.Add("AYLIEN_SentimentConnector", () => new AYLIEN_SentimentConnector.AYLIEN_SentimentConnector());
			_connectorCreators.Add("AzureStorageConnector", () => new AzureStorageConnector.AzureStorageConnector());
			_connectorCreators.Add("BitlyConnectorV2", () => new BitlyConnectorV2.BitlyConnectorV2());
			_connectorCreators.Add("DropboxConnector", () => new DropboxConnector.DropboxConnector());
			_connectorCreators.Add("FacebookFanPagesConnector", () => new FacebookFanPagesConnector.FacebookFanPagesConnector());
			_connectorCreators.Add("FacebookInsightsConnector", () => new FacebookInsightsConnector.FacebookInsightsConnector());
			_connectorCreators.Add("GitHubConnector", () => new GitHubConnector.GitHubConnector());
			_connectorCreators.Add("GoogleAdManagerConnector", () => new GoogleAdManager.GoogleAdManagerConnector());
			_connectorCreators.Add("GoogleAdSenseConnector", () => new GoogleAdSenseConnector.GoogleAdSenseConnector());
			_connectorCreators.Add("GoogleAdWordsConnector", () => new Connector.GoogleAdWordsConnector());
			_connectorCreators.Add("GoogleAnalyticsConnector", () => new GoogleAnalyticsConnector.GoogleAnalyticsConnector());
			_connectorCreators.Add("GoogleCalendarConnector", () => new GoogleCalendarConnector.GoogleCalendarConnector());
			_connectorCreators.Add("GoogleDriveConnector", () => new GoogleDriveConnector.GoogleDriveConnector());
			_connectorCreators.Add("GoogleSearchConsoleConnector", () => new GoogleSearchConsoleConnector.GoogleSearchConsoleConnector());
			_connectorCreators.Add("JIRAConnector", () => new JIRAConnector.JIRAConnector());
			_connectorCreators.Add("MailboxIMAPConnector", () => new MailboxIMAPConnector.MailboxIMAPConnector());
			_connectorCreators.Add("MailboxPOP3Connector", () => new MailboxPOP3Connector.MailboxPOP3Connector());
			_connectorCreators.Add("MailChimpConnectorV2", () => new MailChimpConnectorV2.MailChimpConnectorV2());
			_connectorCreators.Add("MSCRMConnectorV2", () => new MSCRMConnectorV2.MSCRMConnectorV2());
			_connectorCreators.Add("ODataConnector", () => new ODataConnector.ODataConnector());
			_connectorCreators.Add("Office365Connector", () => new Office365Connector.Office365Connector());
			_connectorCreators.Add("OneDriveConnectorV2", () => new OneDriveConnectorV2.OneDriveConnectorV2());
			_connectorCreators.Add("Outlook365Connector", () => new Outlook365Connector.Outlook365Connector());
			_connectorCreators.Add("QualtricsConnector", () => new QualtricsConnector.QualtricsConnector());
			_connectorCreators.Add("SlackConnector", () => new SlackConnector.SlackConnector());
			_connectorCreators.Add("SlackConnectorV2", () => new SlackConnectorV2.SlackConnectorV2());
			_connectorCreators.Add("SMTPConnector", () => new SMTPConnector.SMTPConnector());
			_connectorCreators.Add("StravaConnector", () => new StravaConnector.StravaConnector());
			_connectorCreators.Add("SugarCRMConnector", () => new SugarCRMConnector.SugarCRMConnector());
			_connectorCreators.Add("SurveyMonkeyConnector", () => new SurveyMonkeyConnector.SurveyMonkeyConnector());
			_connectorCreators.Add("TextAnalyser_MeaningCloudConnector", () => new TextAnalyser_MeaningCloudConnector.TextAnalyser_MeaningCloudConnector());
			_connectorCreators.Add("TextAnalyser_RepustateConnector", () => new TextAnalyser_RepustateConnector.TextAnalyser_RepustateConnector());
			_connectorCreators.Add("TextAnalyser_Sentiment140Connector", () => new TextAnalyser_Sentiment140Connector.TextAnalyser_Sentiment140Connector());
			_connectorCreators.Add("TextAnalyser_WatsonConnector", () => new TextAnalyser_WatsonConnector.TextAnalyser_WatsonConnector());
			_connectorCreators.Add("TwitterConnector", () => new TwitterConnector.TwitterConnector());
			_connectorCreators.Add("YouTubeAnalyticsConnector", () => new YouTubeAnalyticsConnector.YouTubeAnalyticsConnector());
			_connectorCreators.Add("BoxConnector", () => new BoxConnector.BoxConnector());
			_connectorCreators.Add("FileTransferConnector", () => new FileTransferConnector.FileTransferConnector());
			_connectorCreators.Add("HelperConnector", () => new HelperConnector.HelperConnector());
			_connectorCreators.Add("MSCRMConnector", () => new MSCRMConnector.MSCRMConnector());
			_connectorCreators.Add("TextAnalyser_RegExConnector", () => new TextAnalyser_RegExConnector.TextAnalyser_RegExConnector());
			_connectorCreators.Add("WebConnector", () => new WebConnector.WebConnector());
		}

		/// <summary>
		/// Lists every catalogue id, including ids that a given filter would reject.
		/// </summary>
		public static IEnumerable<string> AllConnectorIds => _connectorCreators.Keys;

		public ConnectorFactory(IConnectorFilter filter)
		{
			if (filter == null)
			{
				throw new ArgumentNullException($"{nameof(filter)} cannot be null!");
			}
			_connectorFilter = filter;
		}

		public IAPIConnectorWrapper CreateConnectorWrapper(string connectorId, ConnectorCfg cfg)
		{
			// The filter is checked first and then the catalogue, and both give the same message.
			// For example, StandaloneFilter allows "ReferenceConnector", but the catalogue has no
			// such id, so it fails at the second check.
			if (!_connectorFilter.Allow(connectorId))
			{
				throw new DalnebexException($"{connectorId} is not listed as being allowed to be loaded.");
			}
			if (!_connectorCreators.ContainsKey(connectorId))
			{
				throw new DalnebexException($"{connectorId} is not listed as being allowed to be loaded.");
			}

			return CreateConnectorWrapperInternal(connectorId, cfg);
		}

		/// <summary>
		/// errors is always a fresh dictionary. Its keys cannot clash because catalogue keys are
		/// unique. Only the inner connectors are returned; the wrappers are discarded.
		/// </summary>
		public IList<IAPIConnector> GetAllConnectors(ConnectorCfg cfg, out Dictionary<string, Exception> errors)
		{
			List<IAPIConnector> connectors = new List<IAPIConnector>();
			errors = new Dictionary<string, Exception>();
			foreach (KeyValuePair<string, Func<IAPIConnector>> pair in _connectorCreators)
			{
				string connectorId = pair.Key;
				if (_connectorFilter.Allow(connectorId))
				{
					try
					{
						// Failures in construction, service setup or Initialise are all caught
						// here, so one broken connector does not stop the rest, and the failing
						// connector is not added.
						connectors.Add(CreateConnectorWrapperInternal(connectorId, cfg).Connector);
					}
					catch (Exception ex)
					{
						errors.Add(connectorId, ex);
					}
				}
			}
			return connectors;
		}

		private IAPIConnectorWrapper CreateConnectorWrapperInternal(string connectorId, ConnectorCfg cfg)
		{
			// The indexer throws KeyNotFoundException for an unknown id, which is why the public
			// entry point checks the catalogue before calling this method.
			IAPIConnector connector = _connectorCreators[connectorId]();
			// The connector is cast with "as", so a connector that does not implement
			// IRequireACache passes null here.
			APIConnectorServices connectorServices = new APIConnectorServices(connector as IRequireACache, cfg);
			// Initialise receives the services before the connector is wrapped and returned.
			connector.Initialise(connectorServices);
			return new APIConnectorWrapper(connector, connectorServices);
		}
	}
}
