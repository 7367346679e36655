/*
 * Wraps change-log text that is set once in the constructor and then only read.
 */
namespace APIConnectorWeb.ApiTypes
{
    public class API_ChangeLog
    {
        private readonly string _changeLogText;

        public string ChangeLogText => _changeLogText;

        public API_ChangeLog(string changeLogText)
        {
            _changeLogText = changeLogText;
        }
    }
}
