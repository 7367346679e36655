/*
 * Pairs a parameter with whether it is mandatory where it is used; both fields are fixed at
 * construction.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
	public class ParameterUsage
	{
		public readonly ParameterBase Parameter;
		public readonly bool Mandatory;

		public ParameterUsage(ParameterBase parameter, bool mandatory)
		{
			this.Parameter = parameter;
			this.Mandatory = mandatory;
		}
	}
}
