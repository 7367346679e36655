/*
 * Immutable result of cancelling a run, holding a load script, load URL and standard-mode script.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_CancelRun
    {
        private readonly string _loadScript;
        private readonly string _loadUrl;

        public string LoadScript => _loadScript;

        public string LoadUrl => _loadUrl;

        public string StandardModeLoadScript { get; private set; }

        /// <summary>
        /// Leaves all three values null.
        /// </summary>
        public API_CancelRun()
        {
        }

        public API_CancelRun(string loadScript, string loadUrl, string standardModeScript)
        {
            _loadScript = loadScript;
            _loadUrl = loadUrl;
            StandardModeLoadScript = standardModeScript;
        }
    }
}
