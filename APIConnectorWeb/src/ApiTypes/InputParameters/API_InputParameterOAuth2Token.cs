/*
 * Builds the API description of an OAuth2 token parameter from its connector-side
 * ParameterOAuth2Token, adding a flag for whether the token may go into the request URL.
 */
using System.Linq;
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace APIConnectorWeb.ApiTypes.InputParameters
{
    [RelatesTo(typeof(ParameterOAuth2Token))]
    public class API_InputParameterOAuth2Token : API_InputParameterOAuth
    {
        public override string Type => "GenericOAuth2Token";

        /// <summary>
        /// Copied from the parameter's OAuth2 implementation in FromParam.
        /// </summary>
        public bool PreventEmbeddingTokenInRequestUrl { get; set; }

        /// <summary>
        /// Requires param.OAuth2Implementation and param.DependentParameters to be non-null;
        /// otherwise this throws NullReferenceException or ArgumentNullException.
        /// DependentParameters holds only the settings-file keys of the dependent parameters, in
        /// their original order.
        /// </summary>
        public static API_InputParameterOAuth2Token FromParam(ParameterOAuth2Token param, bool mandatory)
        {
            return new API_InputParameterOAuth2Token
            {
                PreventEmbeddingTokenInRequestUrl = param.OAuth2Implementation.PreventEmbeddingTokenInRequestUrl,
                DependentParameters = param.DependentParameters.Select(a => a.SettingsFileKey).ToArray(),
                Required = mandatory,
                ClassName = nameof(API_InputParameterOAuth2Token),
            };
        }
    }
}
