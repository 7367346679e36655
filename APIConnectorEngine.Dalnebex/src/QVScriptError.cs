using APIConnectorInterfaces.Exceptions;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// Raised with a message only; it adds nothing to DalnebexException beyond its type.
	/// </summary>
	class QVScriptError : DalnebexException
	{
		internal QVScriptError(string msg):base(msg)
		{
		}
	}
}
