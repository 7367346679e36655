/*
 * Editable system settings: logging level with its allowed values and a validation message, proxy
 * settings, and an updated flag.
 */
using System.Collections.Generic;

namespace APIConnectorWeb.ApiTypes
{
    public class API_SystemSettings
    {
        /// <summary>
        /// Each instance builds a read-only list of five levels, so callers cannot add to it
        /// through a cast; LoggingLevel is not checked against it here.
        /// </summary>
        private readonly IEnumerable<string> _loggingLevelPossibleValues = new List<string> {"Off", "Error", "Warn", "Info", "Trace"}.AsReadOnly();

        public IEnumerable<string> LoggingLevelPossibleValues
        {
            get { return _loggingLevelPossibleValues; }
        }

        public string LoggingLevel { get; set; }

        public string LoggingLevelValidationError { get; set; }

        public bool UseProxy { get; set; }

        public string ProxyAddress { get; set; }

        public string ProxyDomain { get; set; }

        public string ProxyUsername { get; set; }

        public string ProxyPassword { get; set; }

        public bool IsUpdated { get; set; }
    }
}
