// Stands in for Nancy.Authentication.Forms 1.x; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.Responses;
using Nancy.Security;

namespace Nancy.Authentication.Forms
{
    /// <summary>Finds the user a forms cookie names.</summary>
    public interface IUserMapper
    {
        /// <summary>The user with this identifier, or null (then the request is not signed in).</summary>
        IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context);
    }

    /// <summary>Settings for FormsAuthentication.Enable.</summary>
    public class FormsAuthenticationConfiguration
    {
        /// <summary>The login page that unauthenticated page requests are sent to (e.g. "/web/login").</summary>
        public string RedirectUrl { get; set; }

        /// <summary>Turns the cookie's identifier into a user.</summary>
        public IUserMapper UserMapper { get; set; }

        /// <summary>Passphrase the cookie's encryption key is derived from.</summary>
        public string EncryptionPassphrase { get; set; }

        /// <summary>Passphrase the cookie's signing (HMAC) key is derived from.</summary>
        public string HmacPassphrase { get; set; }

        /// <summary>Name of the cookie.</summary>
        public string CookieName { get; set; } = "nancy_forms_auth";

        /// <summary>When true, 401 responses are never turned into redirects.</summary>
        public bool DisableRedirect { get; set; }

        /// <summary>Path prefixes (e.g. "/web/api") whose 401 responses stay 401 instead of redirecting.</summary>
        public IList<string> NoRedirectPaths { get; set; } = new List<string>();
    }

    /// <summary>
    /// Cookie-based sign-in. Enable adds a Before hook that signs in the user named by a valid cookie
    /// (AES-encrypted, HMAC-SHA256-signed, keyed by the configured passphrases) and an After hook that
    /// turns 401 into a redirect to the login page, except for NoRedirectPaths and XMLHttpRequest calls.
    /// </summary>
    public static class FormsAuthentication
    {
        private static FormsAuthenticationConfiguration _configuration;
        private static byte[] _encryptionKey, _hmacKey;

        /// <summary>Adds the sign-in hooks to the application pipelines.</summary>
        public static void Enable(IPipelines pipelines, FormsAuthenticationConfiguration configuration)
        {
            if (configuration?.UserMapper == null || string.IsNullOrEmpty(configuration.RedirectUrl))
                throw new ArgumentException("Forms authentication needs a UserMapper and a RedirectUrl.");
            if (string.IsNullOrEmpty(configuration.EncryptionPassphrase) || string.IsNullOrEmpty(configuration.HmacPassphrase))
                throw new ArgumentException("Forms authentication needs an encryption and an HMAC passphrase.");
            _encryptionKey = DeriveKey(configuration.EncryptionPassphrase, "forms cookie encryption");
            _hmacKey = DeriveKey(configuration.HmacPassphrase, "forms cookie signature");
            _configuration = configuration;

            pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
            {
                if (ctx.Request.Cookies.TryGetValue(configuration.CookieName, out var cookie)
                    && TryReadCookie(cookie, out var id))
                    ctx.CurrentUser = configuration.UserMapper.GetUserFromIdentifier(id, ctx);
                return null;
            });
            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                if (ctx.Response?.StatusCode != HttpStatusCode.Unauthorized || configuration.DisableRedirect)
                    return;
                string path = ctx.Request.Path;
                bool api = configuration.NoRedirectPaths.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    || ctx.Request.Headers["X-Requested-With"].Contains("XMLHttpRequest");
                if (!api)
                    ctx.Response = new RedirectResponse(configuration.RedirectUrl, RedirectResponse.RedirectType.SeeOther);
            });
        }

        internal static Response SignIn(Guid id, DateTime? expiry, string redirectUrl)
        {
            var response = new RedirectResponse(redirectUrl, RedirectResponse.RedirectType.SeeOther);
            response.Cookies.Add(new NancyCookie(Configuration.CookieName, WriteCookie(id, expiry), expiry));
            return response;
        }

        internal static Response SignOut(string redirectUrl)
        {
            var response = new RedirectResponse(redirectUrl, RedirectResponse.RedirectType.SeeOther);
            response.Cookies.Add(new NancyCookie(Configuration.CookieName, "", new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
            return response;
        }

        private static FormsAuthenticationConfiguration Configuration =>
            _configuration ?? throw new InvalidOperationException("Forms authentication is not enabled.");

        private static byte[] DeriveKey(string passphrase, string purpose)
        {
            using (var kdf = new Rfc2898DeriveBytes(passphrase, Encoding.UTF8.GetBytes("Nancy stand-in: " + purpose), 10000))
                return kdf.GetBytes(32);
        }

        /// <summary>base64url(HMAC(iv + ciphertext) + iv + ciphertext) of "guid|expiry ticks (UTC, 0 = none)".</summary>
        private static string WriteCookie(Guid id, DateTime? expiry)
        {
            var plain = Encoding.UTF8.GetBytes(id.ToString("N") + "|" + (expiry?.ToUniversalTime().Ticks ?? 0));
            using (var aes = Aes.Create())
            {
                aes.Key = _encryptionKey;
                aes.GenerateIV();
                byte[] cipher;
                using (var enc = aes.CreateEncryptor())
                    cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                var signed = aes.IV.Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(_hmacKey))
                    return Convert.ToBase64String(hmac.ComputeHash(signed).Concat(signed).ToArray())
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        private static bool TryReadCookie(string cookie, out Guid id)
        {
            id = Guid.Empty;
            try
            {
                string b64 = cookie.Replace('-', '+').Replace('_', '/');
                var data = Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4));
                if (data.Length < 32 + 16 + 16)
                    return false;
                var mac = data.Take(32).ToArray();
                var signed = data.Skip(32).ToArray();
                byte[] expected;
                using (var hmac = new HMACSHA256(_hmacKey))
                    expected = hmac.ComputeHash(signed);
                int diff = 0;
                for (int i = 0; i < 32; i++)
                    diff |= mac[i] ^ expected[i];
                if (diff != 0)
                    return false;
                using (var aes = Aes.Create())
                {
                    aes.Key = _encryptionKey;
                    aes.IV = signed.Take(16).ToArray();
                    string plain;
                    using (var dec = aes.CreateDecryptor())
                        plain = Encoding.UTF8.GetString(dec.TransformFinalBlock(signed, 16, signed.Length - 16));
                    var parts = plain.Split('|');
                    long ticks = long.Parse(parts[1]);
                    if (ticks != 0 && ticks < DateTime.UtcNow.Ticks)
                        return false;
                    return Guid.TryParseExact(parts[0], "N", out id);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is IndexOutOfRangeException || e is OverflowException)
            {
                return false;
            }
        }
    }

    /// <summary>LoginAndRedirect and LogoutAndRedirect for modules.</summary>
    public static class FormsModuleExtensions
    {
        /// <summary>
        /// Signs the user in: a redirect to fallbackRedirectUrl carrying the forms cookie; the cookie
        /// lasts until cookieExpiry, or for the browser session when null.
        /// </summary>
        public static Response LoginAndRedirect(this NancyModule module, Guid userIdentifier,
            DateTime? cookieExpiry = null, string fallbackRedirectUrl = "/")
            => FormsAuthentication.SignIn(userIdentifier, cookieExpiry, fallbackRedirectUrl);

        /// <summary>Signs the user out: a redirect that also clears the forms cookie.</summary>
        public static Response LogoutAndRedirect(this NancyModule module, string redirectUrl)
            => FormsAuthentication.SignOut(redirectUrl);
    }
}
