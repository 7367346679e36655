/*
 * Holds one GetData result: a slice of rows, whether the task had finished, and descriptive fields
 * set by the creator.
 */
using APIConnectorWeb.Interfaces.ITask;

namespace APIConnectorWeb.Services.Task
{
	internal class RunTableTaskData : ITaskData
	{
	    private readonly IQVDataTable _qvDataTable;
		private readonly bool _isComplete;

        /// <summary>
        /// Implemented explicitly, so the table is reachable only through ITaskData.
        /// </summary>
        IQVDataTable ITaskData.QvDataTable => _qvDataTable;

	    public bool IsComplete => _isComplete;

	    public string ExtraInfo { get; internal set; }
		public string ConnectorId { get; internal set; }
		public string TableName { get; internal set; }
		public string RawResponseMimeType { get; set; }

		public RunTableTaskData(IQVDataTable qvDataTable, bool isComplete = false)
		{
			_qvDataTable = qvDataTable;
			_isComplete = isComplete;
		}
	}
}
