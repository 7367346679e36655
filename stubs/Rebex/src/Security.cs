// Stand-in for Rebex (see Rebex.csproj): server certificate validation, over System.Security's X509Chain.
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
    [Flags]
    public enum ValidationOptions
    {
        None = 0,
        AllowUnknownCa = 0x100,
        SkipRevocationCheck = 0x4000
    }

    [Flags]
    public enum ValidationStatus
    {
        TimeNotValid = 0x1,
        RevocationStatusUnknown = 0x2,
        Revoked = 0x4,
        SignatureNotValid = 0x8,
        UsageNotValid = 0x10,
        RootNotTrusted = 0x20,
        ChainTooLong = 0x40,
        OfflineRevocation = 0x80,
        CnNotMatch = 0x100,
        UnknownError = 0x10000
    }

    public class ValidationResult
    {
        public bool Valid => Status == 0;
        public ValidationStatus Status { get; internal set; }
    }

    public class CertificateChain
    {
        private readonly X509Certificate2 _leaf;
        private readonly X509Chain _chain;

        public CertificateChain(X509Certificate certificate, X509Chain chain)
        {
            _leaf = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
            _chain = chain;
        }

        /// <summary>Builds the chain again with the given options and reports what is wrong with it and with the name.</summary>
        public ValidationResult Validate(string serverName, ValidationOptions options)
        {
            var result = new ValidationResult();
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = (options & ValidationOptions.SkipRevocationCheck) != 0 ? X509RevocationMode.NoCheck : X509RevocationMode.Online;
                if ((options & ValidationOptions.AllowUnknownCa) != 0)
                {
                    chain.ChainPolicy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
                }
                if (_chain != null)
                {
                    foreach (var e in _chain.ChainElements) chain.ChainPolicy.ExtraStore.Add(e.Certificate);
                }
                chain.Build(_leaf);
                foreach (var s in chain.ChainStatus)
                {
                    result.Status |= ToStatus(s.Status, options);
                }
            }
            if (!string.IsNullOrEmpty(serverName) && !NameMatches(serverName))
            {
                result.Status |= ValidationStatus.CnNotMatch;
            }
            return result;
        }

        private static ValidationStatus ToStatus(X509ChainStatusFlags f, ValidationOptions options)
        {
            switch (f)
            {
                case X509ChainStatusFlags.NoError: return 0;
                case X509ChainStatusFlags.NotTimeValid: return ValidationStatus.TimeNotValid;
                case X509ChainStatusFlags.Revoked: return ValidationStatus.Revoked;
                case X509ChainStatusFlags.NotSignatureValid: return ValidationStatus.SignatureNotValid;
                case X509ChainStatusFlags.NotValidForUsage: return ValidationStatus.UsageNotValid;
                case X509ChainStatusFlags.UntrustedRoot:
                case X509ChainStatusFlags.PartialChain:
                    return (options & ValidationOptions.AllowUnknownCa) != 0 ? 0 : ValidationStatus.RootNotTrusted;
                case X509ChainStatusFlags.RevocationStatusUnknown: return ValidationStatus.RevocationStatusUnknown;
                case X509ChainStatusFlags.OfflineRevocation: return ValidationStatus.OfflineRevocation;
                default: return ValidationStatus.UnknownError;
            }
        }

        /// <summary>
        /// The server name against the subject alternative names (DNS names, IP addresses) and the subject's DNS name.
        /// Mono writes an IP address entry as "Unknown (135)=7F000001".
        /// </summary>
        private bool NameMatches(string serverName)
        {
            IPAddress.TryParse(serverName, out var serverIp);
            foreach (var ext in _leaf.Extensions)
            {
                if (ext.Oid?.Value != "2.5.29.17") continue;
                foreach (var line in ext.Format(true).Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var i = line.IndexOfAny(new[] { '=', ':' });
                    if (i < 0) continue;
                    var key = line.Substring(0, i).Trim();
                    var value = line.Substring(i + 1).Trim();
                    if (key.StartsWith("DNS") && HostMatches(value, serverName)) return true;
                    if (serverIp == null) continue;
                    if (key.StartsWith("IP Address") && IPAddress.TryParse(value, out var ip) && ip.Equals(serverIp)) return true;
                    if (key == "Unknown (135)" && (value.Length == 8 || value.Length == 32) && HexToIp(value).Equals(serverIp)) return true;
                }
            }
            var name = _leaf.GetNameInfo(X509NameType.DnsName, false);
            return name != null && HostMatches(name, serverName);
        }

        private static IPAddress HexToIp(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return new IPAddress(bytes);
        }

        private static bool HostMatches(string pattern, string host)
        {
            if (pattern.StartsWith("*."))
            {
                var dot = host.IndexOf('.');
                return dot > 0 && string.Equals(pattern.Substring(1), host.Substring(dot), StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Rebex.Net
{
    using Rebex.Security.Certificates;

    /// <summary>Raised for the server's certificate when a handler is attached; the handler accepts or rejects it.</summary>
    public class SslCertificateValidationEventArgs : EventArgs
    {
        internal bool Accepted;

        public SslCertificateValidationEventArgs(string serverName, X509Certificate certificate, X509Chain chain)
        {
            ServerName = serverName;
            CertificateChain = new CertificateChain(certificate, chain);
        }

        public string ServerName { get; }
        public CertificateChain CertificateChain { get; }

        public void Accept()
        {
            Accepted = true;
        }

        public void Reject()
        {
            Accepted = false;
        }

        /// <summary>
        /// The status argument is ignored here, so this acts exactly like Reject(), unlike Rebex,
        /// where the given status is kept as the reason for the rejection.
        /// </summary>
        public void Reject(ValidationStatus status)
        {
            Accepted = false;
        }

        /// <summary>Without a handler only a certificate without policy errors is accepted.</summary>
        internal static bool Check(object sender, EventHandler<SslCertificateValidationEventArgs> handler, string serverName,
            X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (handler == null) return errors == SslPolicyErrors.None;
            var e = new SslCertificateValidationEventArgs(serverName, certificate, chain);
            handler(sender, e);
            return e.Accepted;
        }
    }
}
