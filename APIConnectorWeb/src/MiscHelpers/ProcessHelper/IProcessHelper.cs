/*
 * Exposes the current process's id and instance name.
 */
namespace APIConnectorWeb.MiscHelpers.ProcessHelper
{
    public interface IProcessHelper
    {
       int CurrentProcessId { get; }

       string CurrentProcessInstanceName { get; }
    }
}
