/*
 * Reports the API version a connector targets, plus deprecation and sunset dates that may each be
 * null.
 */
using System;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IProvideAPIInfo : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        string APIVersion { get; }
        DateTime? DeprecationDate { get;}
        DateTime? SunsetDate { get;}
    }
}
