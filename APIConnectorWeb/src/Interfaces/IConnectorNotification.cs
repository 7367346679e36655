/*
 * A versioned notification with a title and description, tied to one connector id.
 */
namespace APIConnectorWeb.Interfaces
{
    public interface IConnectorNotification : IVersionable
    {
        string ConnectorId { get; }
        string Title { get; }
        string Description { get; }
    }
}
