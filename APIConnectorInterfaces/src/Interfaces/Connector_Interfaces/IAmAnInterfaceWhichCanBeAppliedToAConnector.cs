namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    /// <summary>
    /// Marks the interfaces a connector class may implement to offer optional features.
    /// </summary>
    public interface IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
    }

    /// <summary>
    /// Marks a connector that reaches its remote API without IHttpHelper (SOAP, mail, FTP, database
    /// drivers …).
    /// </summary>
    public interface IUseNonStandardHTTPCalls : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
    }
}
