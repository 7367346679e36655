/*
 * Exposes two embedded HTML texts as properties; each access reads the named manifest resource
 * from this assembly again as UTF-8, with no caching.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace APIConnectorEngine.Properties
{
	/// <summary>
	/// The engine's embedded texts (see the EmbeddedResource items of the .csproj).
	/// </summary>
	internal static class Resources
	{
		internal static string TorleNor___Addendum_240419 => Read("APIConnectorEngine.Properties.TorleNor___Addendum_240419.html");

		internal static string TorleNor_Beta_EULA => Read("APIConnectorEngine.Properties.TorleNor_Beta_EULA.html");

		private static string Read(string name)
		{
			using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
			{
				// GetManifestResourceStream returns null when no resource has that exact name;
				// this turns it into an exception that names it.
				if (stream == null)
					throw new FileNotFoundException($"Embedded resource '{name}' is missing.");
				using (var reader = new StreamReader(stream, Encoding.UTF8))
					return reader.ReadToEnd();
			}
		}
	}
}
