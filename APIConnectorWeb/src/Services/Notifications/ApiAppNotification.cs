/*
 * Defines two update notices that XML can fill, one for a single connector and one for the whole
 * app. Each reads its versions string from an XML attribute and carries a title and description.
 * The connector notice also reads its connector ID from the connector attribute.
 */
namespace APIConnectorWeb.Services.Notifications
{
    using System.Xml.Serialization;

    using APIConnectorWeb.ApiTypes;
    using APIConnectorWeb.Interfaces;

    [RelatesTo(typeof(API_ConnectorNotification))]
    public class ConnectorUpdate : IConnectorNotification, IVersionable
    {
        [XmlAttribute("connector")]
        public string ConnectorId { get; set; }

        [XmlAttribute("versions")]
        public string Versions { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }
    }

    [RelatesTo(typeof(API_AppNotification))]
    public class AppUpdate : IAppNotification, IVersionable
    {
        [XmlAttribute("versions")]
        public string Versions { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }
    }
}
