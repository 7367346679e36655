/*
 * A versioned application notification with a title and a description.
 */
using System.Xml.Serialization;

namespace APIConnectorWeb.Interfaces
{
    public interface IAppNotification : IVersionable
    {
        string Title { get; }
        string Description { get; }
    }
}
