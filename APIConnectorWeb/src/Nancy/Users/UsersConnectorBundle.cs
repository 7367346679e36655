/*
 * Groups one connector wrapper with its request processor, user logger, API call log reader and
 * settings storer, and stamps the group with its creation time.
 */
using System;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Nancy.Users
{
	internal class UsersConnectorBundle
	{
		/// <summary>
		/// All properties are get-only and set only in the constructor, so WasCreatedNew stays true
		/// and LastAccessed stays equal to Created.
		/// </summary>
		internal bool WasCreatedNew { get; }
		internal DateTime LastAccessed { get; }
		internal DateTime Created { get; }

		internal IAPIConnectorWrapper ConnectorWrapper { get; }
		internal IProcessHttpTableRequest Processor { get; }
		internal ILogger UsersLogger { get; }
		internal ILogReader APICallLogger { get; }
		internal ISettingsStorer UserConnectorSettingsStorer { get; }

		internal UsersConnectorBundle(IAPIConnectorWrapper apiConnectorWrapper,
			IProcessHttpTableRequest processor, ILogger usersLogger, ILogReader apiCallLogger,
			ISettingsStorer userConnectorSettingsStorer)
		{
			Created = DateTime.Now;
			ConnectorWrapper = apiConnectorWrapper;
			Processor = processor;
			UsersLogger = usersLogger;
			APICallLogger = apiCallLogger;
			UserConnectorSettingsStorer = userConnectorSettingsStorer;
			WasCreatedNew = true;
			LastAccessed = Created;
		}
	}
}
