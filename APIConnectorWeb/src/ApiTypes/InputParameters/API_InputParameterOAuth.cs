/*
 * Adds the fields shared by OAuth token inputs: a token for the UI, an extra UI string, a URL flag
 * and the keys of dependent parameters.
 */
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace APIConnectorWeb.ApiTypes.InputParameters
{
    [RelatesTo(typeof(ParameterOAuth))]
    public abstract class API_InputParameterOAuth : API_InputParameter
    {
        public string TokenToShowInUI { get; set; }
        public bool IncludeTokensInUrlCurrentValue { get; set; }
        public string ExtraInfoStringForUI { get; set; }
        public string[] DependentParameters { get; set; }

    }
}
