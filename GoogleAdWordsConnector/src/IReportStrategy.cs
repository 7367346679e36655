using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;

namespace Connector
{
	/// <summary>
	/// Reads a downloaded AdWords report in one download format and writes its rows to the request.
	/// </summary>
	internal interface IReportStrategy
	{
		/// <summary>The report download format (the downloadFormat / __fmt value) that this strategy reads.</summary>
		string Format { get; }

		/// <summary>Writes the report's rows, at most limit rows when a limit is given.</summary>
		void Write(RequestPackage r, IHttpHelperBasicResponse response, int? limit, IProgress progress);
	}
}
