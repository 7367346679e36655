/*
 * Log levels run from Trace = 1 to Off = 5 with no zero member, so default(eLogLevel) is not a
 * named level.
 */
using System;

namespace APIConnectorInterfaces
{
    [Serializable]
    public enum eLogLevel : int
    {
        Trace    = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Off = 5
    }
}

namespace APIConnectorInterfaces.Interfaces
{
    public interface ISupportSimpleLogListener
    {
        void SetListener(Action<eLogLevel, string> ac);
    }
}
