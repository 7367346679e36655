/*
 * Records each API call's start time and tracking info; through ILogReader it also lists, reads
 * and deletes logs.
 */
using System;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IAPIUsageTracker : ILogReader
    {
        void TrackAPICall(DateTime start, TrackingInfo trackingInfo);
    }
}
