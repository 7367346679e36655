/*
 * Immutable result of a run: column descriptions, rows as string-keyed dictionaries, extra info, a
 * completion flag, load scripts and URLs, a connection URL and an error. All values arrive through
 * the one constructor, and the private setters stop later changes.
 */
using System;
using System.Collections.Generic;
using APIConnectorWeb.ApiTypes.InputParameters;

namespace APIConnectorWeb.ApiTypes
{
    public class API_RunData
    {
        public IEnumerable<API_KeyValuePair> Cols { get; private set; }

        public IEnumerable<Dictionary<string, object>> Rows { get; private set; }

        public string ExtraInfo { get; private set; }

        public bool IsComplete { get; private set; }

        public string LoadScript { get; private set; }

        public string LoadUrl { get; private set; }

        public string StandardModeLoadScript { get; private set; }

        public string QlikSenseConnectionUrl { get; private set; }

        public API_Exception Exception { get; private set; }

        /// <summary>
        /// Takes arguments in property order and stores each unchanged; row sequences are kept as
        /// given, not copied.
        /// </summary>
        public API_RunData(IEnumerable<API_KeyValuePair> cols, IEnumerable<Dictionary<string, object>> rows, string extraInfo, bool isComplete, string loadScript, string loadUrl, string standardModeLoadScript, string qlikSenseConnectionUrl, API_Exception exception)
        {
            Cols = cols;
            Rows = rows;
            ExtraInfo = extraInfo;
            IsComplete = isComplete;
            LoadScript = loadScript;
            LoadUrl = loadUrl;
            StandardModeLoadScript = standardModeLoadScript;
            QlikSenseConnectionUrl = qlikSenseConnectionUrl;
            Exception = exception;
        }
    }
}
