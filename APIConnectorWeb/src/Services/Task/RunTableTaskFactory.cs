/*
 * Creates RunTableTask instances, so code depending on ITaskFactory never constructs the internal
 * task type itself.
 */
using System;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorWeb.Interfaces.ITask;

namespace APIConnectorWeb.Services.Task
{
    public class RunTableTaskFactory : ITaskFactory
    {
        public ITask Create(Guid guid, string table, IAPIConnector connector, int maxRowCount)
        {
            return new RunTableTask(guid, table, connector, maxRowCount);
        }
    }
}
