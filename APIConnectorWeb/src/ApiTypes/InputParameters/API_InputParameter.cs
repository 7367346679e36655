/*
 * Abstract base for the input parameter descriptions the web API sends out; each subclass fixes
 * Type and supplies its own fields.
 */
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace APIConnectorWeb.ApiTypes.InputParameters
{
    [RelatesTo(typeof(ParameterBase))]
    public abstract class API_InputParameter
    {
        public abstract string Type { get; }
        public bool Required { get; set; }
        public string Key { get; set; }
        public string ClassName { get; set; }

    }
}
