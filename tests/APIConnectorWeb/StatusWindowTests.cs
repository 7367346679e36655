using System;
using APIConnectorWeb.Services.Deploy;
using APIConnectorWeb.WinForms;
using Xunit;

/// <summary>
/// The status window as the program shows it when started without noUI (needs a display: the
/// tests run under xvfb-run where there is none).
/// </summary>
public class StatusWindowTests
{
    [Fact]
    public void TheWindowBuiltFromTheShippedDeployConfigShowsTheServersUrl()
    {
        var deploy = DeployHelper.LoadConfig(s => { }, AppDomain.CurrentDomain.BaseDirectory, "deploy.config");

        using (var form = new FrmQwcWebStatus(deploy))
        {
            Assert.Equal("TorleNor: http://localhost:5555/web", form.Text);
        }
    }
}
