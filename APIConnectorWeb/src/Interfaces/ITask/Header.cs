/*
 * Defines the background load task model. A factory creates a task for one connector table with a
 * guid and a row limit. The task service runs it and later finds it by guid to cancel it, read its
 * status and data, or get its exception. Task data exposes a column/row table together with
 * completion and raw-response details.
 */
using System;
using System.Collections.Generic;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data.Rendering;

namespace APIConnectorWeb.Interfaces.ITask
{
    /// <summary>
    /// A column carries a key, a display label and the renderer used for its values.
    /// </summary>
    public interface IQVCol
    {
        string Key { get; }
        string Label { get; }
        IDataColumnRenderer Renderer { get; }
    }

    public interface IQVDataTable
    {
        IEnumerable<IQVCol> Columns { get; }

        IEnumerable<IQVRow> Rows { get; }
    }




    public interface ITask
    {
        Guid Guid { get; }

        void Execute();

        void Cancel();

        ITaskStatus GetStatus();

        ITaskData GetData();

        Exception Exception { get; }

        /// <summary>
        /// Tells the owner whether the task may now be dropped from tracking.
        /// </summary>
        bool CanRemove { get; }
    }

    public interface ITaskData
    {
        IQVDataTable QvDataTable { get; }
        string ExtraInfo { get; }

        string ConnectorId { get; }
        string TableName { get; }

        string RawResponseMimeType { get; }
        /// <summary>
        /// Data may be read while the task is still running; IsComplete says whether it is final.
        /// </summary>
        bool IsComplete { get; }
    }



    public interface ITaskFactory
    {
        /// <summary>
        /// maxRowCount caps the rows the created task loads for the given table and connector.
        /// </summary>
        ITask Create(Guid guid, string table, IAPIConnector connector, int maxRowCount);
    }

    public interface ITaskService
    {
        void Execute(ITask task);

        /// <summary>
        /// Returns whether the cancel applied to a task with that guid.
        /// </summary>
        bool Cancel(Guid guid);

        ITaskStatus GetStatus(Guid guid);

        ITaskData GetData(Guid guid);

        Exception Exception(Guid id);
    }

    public interface ITaskStatus
    {
        string Status { get; }
        string ConnectorStatus { get; }

        /// <summary>
        /// Progress as a whole-number percentage.
        /// </summary>
        int PercentageComplete { get; }
    }
}
