/*
 * Runs ITask instances in the background and keeps them in a dictionary keyed by their Guid, so
 * callers can cancel them or ask for status, data or exception by that id. Execute registers the
 * task, starts it on the thread pool without waiting, and then removes every registered task whose
 * CanRemove is true. A Guid that is unknown or already removed gives false from Cancel and null
 * from the query methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using APIConnectorWeb.Interfaces.ITask;

namespace APIConnectorWeb.Services.Task
{
    public class RunTableTaskService : ITaskService
    {
        /// <summary>
        /// The concurrent type lets Execute remove entries while it loops over the keys and lets
        /// calls from different requests share the dictionary.
        /// </summary>
        private readonly IDictionary<Guid, ITask> _tasksThreadSafeDict = new ConcurrentDictionary<Guid, ITask>();

        public RunTableTaskService()
        {
        }

        public void Execute(ITask task)
        {
            // Only a task still in the dictionary counts as a duplicate, so a Guid can be used
            // again once its task has been removed.
            if (_tasksThreadSafeDict.Keys.Contains(task.Guid))
                throw new InvalidOperationException("Task already executing!");

            _tasksThreadSafeDict.Add(task.Guid, task);

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // Names the pool thread after the task, if it has no name yet, so it can be told
                // apart in a debugger or thread dump.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = $"RunTableTask ({task.Guid})";
                task.Execute();
            });

            // The pruning happens only when some task is started, so finished tasks stay queryable
            // until the next Execute call.
            foreach (var key in _tasksThreadSafeDict.Keys)
                if (_tasksThreadSafeDict[key].CanRemove)
                    _tasksThreadSafeDict.Remove(key);
        }

        public bool Cancel(Guid guid)
        {
            if (_tasksThreadSafeDict.Keys.Contains(guid))
            {
                _tasksThreadSafeDict[guid].Cancel();
                return true;
            }

            return false;
        }

        public ITaskStatus GetStatus(Guid guid)
        {
            return _tasksThreadSafeDict.Keys.Contains(guid) ? _tasksThreadSafeDict[guid].GetStatus() : null;
        }

        public ITaskData GetData(Guid guid)
        {
            return _tasksThreadSafeDict.Keys.Contains(guid) ? _tasksThreadSafeDict[guid].GetData() : null;
        }

        public Exception Exception(Guid guid)
        {
            return _tasksThreadSafeDict.Keys.Contains(guid) ? _tasksThreadSafeDict[guid].Exception : null;
        }
    }

    /// <summary>
    /// Immutable status snapshot holding the message, the connector message and the percentage
    /// complete given to the constructor.
    /// </summary>
    internal class RunTableTaskStatus : ITaskStatus
    {
        private readonly string _status;
        private readonly string _connectorStatus;
        private readonly int _percentageComplete;

        public string Status => _status;
        public string ConnectorStatus => _connectorStatus;
        public int PercentageComplete => _percentageComplete;

        public RunTableTaskStatus(string status, string connectorStatus, int percentageComplete)
        {
            _status = status;
            _connectorStatus = connectorStatus;
            _percentageComplete = percentageComplete;
        }
    }
}
