/*
 * Immutable progress report for a run, built either from a task status or from an error text.
 */
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.ApiTypes
{
    public class API_RunStatus
    {
        private readonly string _status;
        private readonly string _connectorStatus;
        private readonly int _percentageComplete;

        public string Status => _status;

        public string ConnectorStatus => _connectorStatus;

        public int PercentageComplete => _percentageComplete;

        /// <summary>
        /// Copies status text, connector status and percentage from the task at this moment.
        /// </summary>
        public API_RunStatus(Interfaces.ITask.ITaskStatus taskStatus)
        {
            _status = taskStatus.Status;
            _connectorStatus = taskStatus.ConnectorStatus;
            _percentageComplete = taskStatus.PercentageComplete;
        }

        /// <summary>
        /// Puts the error in Status, leaving ConnectorStatus null and PercentageComplete zero.
        /// </summary>
        public API_RunStatus(string error)
        {
            _status = error;
        }
    }
}
