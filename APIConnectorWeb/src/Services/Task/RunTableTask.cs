/*
 * Runs one table request against a connector and lets callers poll its progress and fetch rows as
 * they arrive. Execute passes a DummyTableWriter and a WebUIProgress into the connector's request.
 * It stores any exception instead of throwing and always marks the progress finished. GetStatus
 * and GetData read that shared state under one lock. Each GetData returns only the rows not
 * returned before and cancels the run once the row cap is reached. CanRemove tells the owner when
 * the task may be dropped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorWeb.Interfaces.ITask;

namespace APIConnectorWeb.Services.Task
{
    internal class WebUIProgress : IProgress
    {
        private int _max;
        private int _current;

        /// <summary>
        /// With max 200 and current 37 the ratio is 18.5, which Math.Round rounds to even, giving
        /// 18. A max of zero or less gives 0.
        /// </summary>
        public int Percent
        {
            get
            {
                double percent = 0;
                if (_max > 0)
                {
                    percent = Math.Round(((double) _current) / _max * 100.0, 0);
                }

                return (int) percent;
            }
        }

        public string Msg { get; private set; }

        public bool Finished { get; private set; }

        public bool Cancelled { get; private set; }

        /// <summary>
        /// Values are stored as given, so a current above max yields a percentage over 100.
        /// </summary>
        public void Set(int max, int current, string msg)
        {
            _max = max;
            _current = current;
            Msg = msg;
        }

        public void Finish()
        {
            Finished = true;
        }

        public void Cancel()
        {
            Cancelled = true;
        }
    }

    internal class RunTableTask : ITask
    {
        /// <summary>
        /// Guards Cancel, GetStatus and GetData; Execute does not take it.
        /// </summary>
        readonly object _lock = new object();

        private readonly string _table;
        private readonly IAPIConnector _connector;
        private readonly DummyTableWriter _dtw = new DummyTableWriter();
        private readonly WebUIProgress _progress = new WebUIProgress();
        private readonly DateTime _created = DateTime.Now;
        /// <summary>
        /// The keep period counts from creation, not from completion.
        /// </summary>
        private readonly TimeSpan _keepFor = TimeSpan.FromSeconds(30);
        private int _nextRow;
        private readonly int _maxRowCount;
        private string _extraInfo;

        public Guid Guid { get; }

        public Exception Exception { get; private set; }

        public RunTableTask(Guid guid, string table, IAPIConnector connector, int maxRowCount)
        {
            Guid = guid;
            _table = table;
            _connector = connector;
            _maxRowCount = maxRowCount;
        }

        public void Execute()
        {
            try
            {
                var adr = new AdditionalRequestInfo("webEditionUI");
                var request = new RequestPackage(_table, eEnvironment.Uat, false,
                    _dtw, _progress, adr);
                _connector.OnRequestTable(request);
            }
            catch (Exception ex)
            {
                // The exception is kept for callers to inspect, and the finally block still marks
                // the progress finished.
                Exception = ex;
            }
            finally
            {
                _progress.Finish();
            }
        }

        public void Cancel()
        {
            lock (_lock)
            {
                _progress.Cancel();
            }
        }

        public ITaskStatus GetStatus()
        {
            lock (_lock)
            {
                // Reports "complete" whenever the run has finished, even if it failed with an
                // exception.
                return new RunTableTaskStatus(
                    _progress.Finished ? "complete" : "running",
                    _progress.Msg,
                    _progress.Percent);
            }
        }

        public ITaskData GetData()
        {
            lock (_lock)
            {
                return new RunTableTaskData(
                        GetDataTable(_dtw),
                        _progress.Finished
                    )
                    {
                        ExtraInfo = _extraInfo,
                        ConnectorId = _connector.ConnectorId,
                        TableName = _table,
                        RawResponseMimeType = _dtw.GetRawMimeTypeThreadSafe()
                    };
            }
        }

        /// <summary>
        /// Each call returns all columns but only the rows after _nextRow, then advances _nextRow,
        /// so repeated polls return successive slices.
        /// </summary>
        private IQVDataTable GetDataTable(DummyTableWriter tableWriter)
        {
            var cols = new List<IQVCol>();
            foreach (DataColumn col in tableWriter.GetColsThreadSafe())
            {
                cols.Add(new QVColumn(col.ColumnName, col.Caption, col.EXT_GetDataColumnRenderer()));
            }

            var rows = new List<IQVRow>();

            var start = _nextRow;
            var slice = tableWriter.GetRowsThreadSafe(start);
            foreach (DataRow row in slice)
            {
                // With a cap of 100, _nextRow at 95 and ten new rows, five rows are added, then
                // the run is cancelled and the limit note is set. A cap of zero or less means no
                // limit.
                if (_maxRowCount > 0 && _nextRow == _maxRowCount)
                {
                    _progress.Cancel();
                    _extraInfo = $"limited to first {_maxRowCount} rows in Web UI";
                    break;
                }

                var qvRow = new QVRow();
                foreach (var col in cols)
                {
                    // Copies each cell by column name, so the row's keys match the column keys.
                    qvRow[col.Key] = row[col.Key];
                }

                rows.Add(qvRow);
                _nextRow++;
            }

            var qvTbl = new QVDataTable(cols, rows);
            return qvTbl;
        }

        public bool CanRemove
        {
            // Removal needs the run to be finished or cancelled, and also at least 30 seconds
            // since creation.
            get { return (_progress.Finished || _progress.Cancelled) && _created + _keepFor < DateTime.Now; }
        }
    }
}
