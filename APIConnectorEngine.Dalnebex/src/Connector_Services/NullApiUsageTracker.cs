/*
 * APIConnectorServices falls back to this tracker when the cfg supplies no API-call logger; every
 * method ignores its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex.Connector_Services
{
	/// <summary>
	/// Tracks nothing and has no logs to list.
	/// </summary>
	public class NullApiUsageTracker : IAPIUsageTracker
	{
		public void TrackAPICall(DateTime start, TrackingInfo trackingInfo)
		{
		}

		public IEnumerable<LogFile> GetIDs() => Enumerable.Empty<LogFile>();

		/// <summary>
		/// Null, the same answer a file-based tracker gives for a missing log.
		/// </summary>
		public string GetContents(string id) => null;

		public void Delete(string id)
		{
		}
	}
}
