/*
 * Turns a connector's simple ParameterSimple into the form the web UI reads. FromParam copies the
 * key, label, type, UI type, notes and encryption flag. It then adds any default value to the
 * label, escapes ampersands in the notes and fills the dropdown values. Getting the possible
 * values may throw. When it does, the error is logged and the list holds a single error entry
 * instead, so one bad parameter does not fail the whole call.
 */
using System;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace APIConnectorWeb.ApiTypes.InputParameters
{
    [RelatesTo(typeof(ParameterSimple))]
    public class API_InputParameterSimple : API_InputParameter
    {
        public static API_InputParameterSimple FromParam(ParameterSimple param, bool mandatory, ILogger logger )
        {
            var parameterInfo = new API_InputParameterSimple
            {
                Key = param.SettingsFileKey,
                Label = param.Label,
                Required = mandatory,
                InputType = param.Type,
                UIType = param.UiType,
                Notes = param.Notes,
                Encrypted = param.Encrypted
            };

            // Secure inputs never get their default shown. For example, Label "Port" with
            // DefaultValue "8080" on a non-secure input becomes "Port (Default=8080)".
            if (!string.IsNullOrEmpty(param.DefaultValue) && param.Type != eInputParameterType.Secure)
                parameterInfo.Label += " (Default=" + param.DefaultValue + ")";

            parameterInfo.ClassName = nameof(API_InputParameterSimple);
            // Null notes are treated as empty so Contains does not throw; parameterInfo.Notes
            // itself stays null in that case.
            string notes = parameterInfo.Notes ?? "" ;
            // Ampersands are escaped only when none are already escaped, so "a &amp; b & c" is
            // left unchanged.
            if (notes.Contains("&") && !notes.Contains("&amp;"))
                parameterInfo.Notes = notes.Replace("&" , "&amp;" ) ;

            try
            {
                // Reading PossibleValues and the ToArray copy both run inside the try, so an
                // exception thrown while producing or enumerating the values is caught. A null
                // result leaves PossibleValues null.
                var  possValues = param.PossibleValues ;
                if ( possValues != null )
                    parameterInfo.PossibleValues = possValues.ToArray();
            }
            catch ( Exception ex )
            {
                logger.Error(typeof(API_InputParameterSimple), ex, "Error retrieving possible parameter values for " + parameterInfo.Key);
                // The single fallback entry carries the exception message, which lets the UI show
                // why the dropdown is empty.
                parameterInfo.PossibleValues = new[] { new PossibleParameterValue(CONSTS.ERROR_POPULATING_DROPDOWN, ex.Message) };

            }

            return parameterInfo;
        }

        public object CurrentValue { get; set; }
        internal eInputParameterType InputType { get; set; }

        /// <summary>
        /// The enum member's name serves as the Type string, so renaming a member of
        /// eInputParameterType changes what clients receive.
        /// </summary>
        public override string Type => InputType.ToString();
        public eParameterExUIType UIType { get; set; }
        public string Label { get; set; }
        public string Notes { get; set; }
        public bool Encrypted { get; set; }


        public PossibleParameterValue[] PossibleValues { get; set; }
    }
}
