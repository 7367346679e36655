using System.Collections.Generic;

namespace APIConnectorWeb.XmlFileUpgrader
{
	/// <summary>
	/// An xml file upgrader that does nothing.
	/// </summary>
	class NullUpgrader : IXmlFileUpgrader
	{
		/// <summary>
		/// Leaves the file untouched and reports no details.
		/// </summary>
		public void Upgrade(string path)
		{
		}


		public IList<string> GetUpgradeDetails()
		{
			return new List<string>();
		}
	}
}
