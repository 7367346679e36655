// Stand-in for Rebex (see Rebex.csproj): what the mail sessions share: SSL modes, the proxy settings, the log
// writer, the certificate check and the timeout, handed on to a MailKit client.
using System;
using System.Net;
using System.Text;
using System.Threading;
using MailKit.Net.Proxy;
using MailKit.Security;

namespace Rebex.Net
{
    public enum SslMode
    {
        None,
        Implicit,
        Explicit
    }

    public enum ProxyType
    {
        None,
        Socks4,
        Socks4a,
        Socks5,
        HttpConnect
    }

    public class Proxy
    {
        public ProxyType ProxyType { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Domain { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        internal NetworkCredential Credentials =>
            string.IsNullOrEmpty(UserName) ? null : new NetworkCredential(UserName, Password, Domain);
    }

    public abstract class NetworkSession : IDisposable
    {
        private static int _lastId;
        internal readonly int Id = Interlocked.Increment(ref _lastId);

        public ILogWriter LogWriter { get; set; }
        public Proxy Proxy { get; } = new Proxy();
        public Encoding Encoding { get; set; }
        /// <summary>In milliseconds.</summary>
        public int Timeout { get; set; } = 60000;

        public event EventHandler<SslCertificateValidationEventArgs> ValidatingCertificate;

        protected string ServerName;

        internal abstract MailKit.MailService Service { get; }

        internal MailKit.IProtocolLogger CreateProtocolLogger()
        {
            return new ProtocolLogWriter(() => LogWriter, GetType(), Id);
        }

        /// <summary>Applies timeout, proxy and certificate check to the client, then connects it.</summary>
        public void Connect(string serverName, int serverPort, SslMode security)
        {
            ServerName = serverName;
            var s = Service;
            s.Timeout = Timeout;
            // Socks4, Socks4a and Socks5 settings are ignored here and the client connects
            // directly, unlike Rebex, which connects through those proxy types.
            if (Proxy.ProxyType == ProxyType.HttpConnect && !string.IsNullOrEmpty(Proxy.Host))
            {
                s.ProxyClient = Proxy.Credentials == null
                    ? new HttpProxyClient(Proxy.Host, Proxy.Port)
                    : new HttpProxyClient(Proxy.Host, Proxy.Port, Proxy.Credentials);
            }
            s.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                SslCertificateValidationEventArgs.Check(this, ValidatingCertificate, serverName, certificate, chain, errors);
            var options = security == SslMode.Implicit ? SecureSocketOptions.SslOnConnect
                : security == SslMode.Explicit ? SecureSocketOptions.StartTls
                : SecureSocketOptions.None;
            LogWriter?.Write(LogLevel.Info, GetType(), Id, "Info", $"Connecting to {serverName}:{serverPort} using {GetType().Name} ({security}).");
            s.Connect(serverName, serverPort, options);
        }

        public virtual void Login(string userName, string password)
        {
            Service.Authenticate(userName, password);
        }

        public bool IsConnected => Service.IsConnected;

        public void Disconnect()
        {
            if (Service.IsConnected) Service.Disconnect(true);
        }

        public void Dispose()
        {
            try
            {
                if (Service.IsConnected) Service.Disconnect(false);
            }
            catch (Exception)
            {
                // a session that is going away cannot report a failed goodbye
            }
            Service.Dispose();
        }
    }
}
