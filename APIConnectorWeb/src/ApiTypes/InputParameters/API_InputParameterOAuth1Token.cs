/*
 * Builds the API description of an OAuth1 token parameter from its connector-side
 * ParameterOAuth1Token.
 */
using System.Linq;
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace APIConnectorWeb.ApiTypes.InputParameters
{
    [RelatesTo(typeof(ParameterOAuth1Token))]
    public class API_InputParameterOAuth1Token : API_InputParameterOAuth
    {
        /// <summary>
        /// A fixed string, so every OAuth1 token input reports the same Type whatever its settings.
        /// </summary>
        public override string Type => "GenericOAuth1Token";

        /// <summary>
        /// Only Required, DependentParameters and ClassName are set; Key and the UI fields keep
        /// their defaults. Each dependent parameter becomes its SettingsFileKey, and a null
        /// DependentParameters makes Select throw ArgumentNullException.
        /// </summary>
        public static API_InputParameterOAuth1Token FromParam(ParameterOAuth1Token param, bool mandatory)
        {
            return new API_InputParameterOAuth1Token
            {
                Required = mandatory,
                DependentParameters = param.DependentParameters.Select(a => a.SettingsFileKey).ToArray(),
                ClassName = nameof(API_InputParameterOAuth1Token),
            };
        }
    }
}
