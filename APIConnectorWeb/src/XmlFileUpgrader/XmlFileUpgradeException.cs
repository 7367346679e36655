using System;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorWeb.XmlFileUpgrader
{
	/// <summary>
	/// Thrown when an error occurs while upgrading an xml file.
	/// </summary>
	public class XmlFileUpgradeException : QwcException
	{
		public XmlFileUpgradeException(string message) : base(message)
		{
		}


		public XmlFileUpgradeException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
