/*
 * Implements ILogger with members that do nothing: Level reports Off, GetLatestErrorMessageAsHtml
 * returns null, and every logging and saving method returns at once, so code that needs a logger
 * can be given one that records nothing.
 */
using System;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

// In this namespace because both ConnectorCfgBuilder and the host's LoggerFactory import it.
namespace APIConnectorInterfaces.Implementations
{
	/// <summary>
	/// A logger that writes nothing.
	/// </summary>
	public class NullLogger : ILogger
	{
		/// <summary>
		/// Always Off, which matches the empty methods below.
		/// </summary>
		public eLogLevel Level => eLogLevel.Off;

		public void SaveLatestErrorMessageAsHtml(string contents)
		{
		}

		public string GetLatestErrorMessageAsHtml() => null;

		public void LogToTestOnly(object sender, string msg)
		{
		}

		public void Trace(object sender, string msg, AdditionalInfo additionalInfo = null)
		{
		}

		public void Warn(object sender, Exception e, string msg, AdditionalInfo additionalInfo = null)
		{
		}

		public void Warn(object sender, string msg, AdditionalInfo additionalInfo = null)
		{
		}

		public void Info(object sender, string msg, AdditionalInfo additionalInfo = null)
		{
		}

		public void Error(object sender, Exception excp, string msg, AdditionalInfo additionalInfo = null)
		{
		}
	}
}
