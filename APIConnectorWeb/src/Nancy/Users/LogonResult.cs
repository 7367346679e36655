using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// The outcome of a logon; User is set on success only.
    /// </summary>
    public class LogonResult : ILogonResult
    {
        public LogonResult(eLogonResultType type, IUser user = null)
        {
            Type = type;
            User = user;
        }

        public eLogonResultType Type { get; }

        public IUser User { get; }
    }
}
