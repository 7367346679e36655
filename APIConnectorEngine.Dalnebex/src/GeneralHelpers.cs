/*
 * Gives the engine version as the version of the assembly containing APIConnectorWrapper.
 */
using System;

namespace APIConnectorEngine.Dalnebex
{
	public class GeneralHelpers
	{
		public static Version? GetEngineVersion()
		{
			return typeof(APIConnectorWrapper).Assembly.GetName().Version;
		}
	}
}
