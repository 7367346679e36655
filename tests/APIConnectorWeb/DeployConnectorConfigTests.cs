/*
 * Deserialises a Deploy object from an inline deploy.config and checks AllowLocalHostAccess for
 * each connector id. The answer is true only where that connector's element says true, false where
 * it says false, and false for an id that has no element at all.
 */
using System.IO;
using System.Xml.Serialization;
using APIConnectorWeb.Services.Deploy;
using Xunit;

/// <summary>
/// deploy.config's ConnectorConfig section: per connector id, whether the connector may reach localhost.
/// </summary>
public class DeployConnectorConfigTests
{
    [Fact]
    public void OnlyAConnectorWhoseConnectorConfigSaysTrueMayReachLocalhost()
    {
        var deploy = (Deploy)new XmlSerializer(typeof(Deploy)).Deserialize(new StringReader(
            "<Deploy><Port>5555</Port><ConnectorConfig>" +
            "<SMTPConnector><AllowLocalHostAccess>true</AllowLocalHostAccess></SMTPConnector>" +
            "<FileTransferConnector><AllowLocalHostAccess>false</AllowLocalHostAccess></FileTransferConnector>" +
            "</ConnectorConfig></Deploy>"));

        Assert.True(deploy.AllowLocalHostAccess("SMTPConnector"));
        Assert.False(deploy.AllowLocalHostAccess("FileTransferConnector"));
        Assert.False(deploy.AllowLocalHostAccess("MailboxIMAPConnector"));
    }
}
