namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    /// <summary>
    /// Pricing tier; NotSet is the default value of the enum.
    /// </summary>
    public enum ePriceBand
    {
        NotSet,TestOnly,Alpha,Beta,Standard,Premium
    }

    public interface IPriceBand : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        ePriceBand GetPriceBand();
    }
}
