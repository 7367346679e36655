// Stand-in for Rebex (see Rebex.csproj): the SMTP client, handing on to MailKit's SmtpClient.
using System.Linq;
using MailKit.Net.Smtp;
using Rebex.Mail;

namespace Rebex.Net
{
    public class SmtpAuthentication
    {
        private readonly string _name;

        internal SmtpAuthentication(string name)
        {
            _name = name;
        }

        public override string ToString() => _name;
    }

    public class Smtp : NetworkSession
    {
        private readonly SmtpClient _client;

        public Smtp()
        {
            _client = new SmtpClient(CreateProtocolLogger());
        }

        internal override MailKit.MailService Service => _client;

        /// <summary>The SASL mechanisms that the server offers (empty when it offers no AUTH).</summary>
        public SmtpAuthentication[] GetSupportedAuthenticationMethods()
        {
            return _client.AuthenticationMechanisms.Select(m => new SmtpAuthentication(m)).ToArray();
        }

        public override void Login(string userName, string password)
        {
            _client.Authenticate(Encoding ?? System.Text.Encoding.UTF8, new System.Net.NetworkCredential(userName, password));
        }

        public void Send(MailMessage mail)
        {
            _client.Send(mail.ToMimeMessage());
        }
    }
}
