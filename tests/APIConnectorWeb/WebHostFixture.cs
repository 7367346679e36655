/*
 * Starts one web host and gives tests helpers to talk to it: fresh cookie-keeping clients, form
 * login, user creation through the admin API, and JSON GET and POST that block on the result. The
 * constructor copies the config, loads it, sets a port, runs the upgrades and then starts the
 * service, and only after that is BaseUrl usable. Dispose stops the service before deleting the
 * temporary root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using APIConnectorEngine.Dalnebex;
using APIConnectorWeb.Services.Deploy;
using APIConnectorWeb.Upgrades;
using Newtonsoft.Json.Linq;
using TorleNor;

/// <summary>
/// The program as Program.Main builds it, on a free loopback port: the shipped deploy.config and
/// forms users (copied beside the tests by the build) in a temporary app root, the upgrades, then
/// WebBootstrap's service start. One per test process: the program allows one instance only.
/// </summary>
public sealed class WebHostFixture : IDisposable
{
    /// <summary>
    /// LoggedInClient and AddUser log in with these admin credentials by default.
    /// </summary>
    public const string AdminUser = "admin";
    public const string AdminPassword = "ChangeMe-Admin-2024";

    private readonly WebBootstrap _bootstrap;

    public string AppRoot { get; }
    public string BaseUrl { get; }

    public WebHostFixture()
    {
        // A GUID-named folder keeps each run's files apart, and Dispose deletes it.
        AppRoot = Path.Combine(Path.GetTempPath(), "torlenor-web-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(AppRoot, "users"));
        var shipped = AppDomain.CurrentDomain.BaseDirectory;
        // The program runs against the copies in AppRoot, so the shipped files beside the tests
        // stay as built.
        File.Copy(Path.Combine(shipped, "deploy.config"), Path.Combine(AppRoot, "deploy.config"));
        File.Copy(Path.Combine(shipped, "users", "users.xml"), Path.Combine(AppRoot, "users", "users.xml"));

        Action<string> log = s => { };
        var deploy = DeployHelper.LoadConfig(log, AppRoot, "deploy.config");
        // The loaded port is replaced with one just found free on loopback.
        deploy.Port = FreePort();
        var upgrader = new Upgrader(log);
        upgrader.Add(new UpgradeFormsAuthSecrets(deploy));
        upgrader.Add(new UpgradeFormsAuthLoadAccessTokens(AppRoot, deploy));
        // The upgrades run on the loaded config before the service starts.
        upgrader.Upgrade(new List<string>());

        var args = CommandLineArgsParser.CreateForTest(log, () => new[] { "TorleNor.exe", "deploy.config", "noUI", "skipUserInteractiveCheck" });
        _bootstrap = new WebBootstrap(log, args, AppRoot, deploy);
        _bootstrap.StartServiceVersion();
        // BaseUrl can only be built after the port is set above.
        BaseUrl = "http://localhost:" + deploy.Port;
    }

    /// <summary>
    /// A client with its own cookies that does not follow redirects.
    /// </summary>
    public HttpClient NewClient()
    {
        // With redirects off, tests see the login's 303 itself, and with no proxy, requests to
        // localhost go straight to the host.
        var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false, UseProxy = false };
        return new HttpClient(handler) { BaseAddress = new Uri(BaseUrl) };
    }

    /// <summary>
    /// Posts the login form; the response is left unread.
    /// </summary>
    public static HttpResponseMessage LogIn(HttpClient client, string user, string password)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", user }, { "password", password } });
        return client.PostAsync("/web/login", form).Result;
    }

    public HttpClient LoggedInClient(string user = AdminUser, string password = AdminPassword)
    {
        var client = NewClient();
        var response = LogIn(client, user, password);
        // A successful login answers 303 See Other; any other status means the login was refused.
        if (response.StatusCode != HttpStatusCode.SeeOther)
            throw new InvalidOperationException($"Log in as {user} gave {response.StatusCode}.");
        return client;
    }

    /// <summary>
    /// Adds a forms user through the admin's user management route.
    /// </summary>
    public void AddUser(string name, string password, bool isAdmin)
    {
        using (var admin = LoggedInClient())
        {
            // The create route supplies a new guid, which the save sends back with the other
            // fields. The token gets a fresh GUID so each added user has its own.
            var created = GetJson(admin, "/web/api/formsuser/create");
            var user = new JObject
            {
                ["guid"] = created["guid"], ["userName"] = name, ["password"] = password,
                ["token"] = name + "_token_" + Guid.NewGuid().ToString("N"), ["isAdmin"] = isAdmin
            };
            var saved = PostJson(admin, "/web/api/formsuser/save", user.ToString());
            // Only 200 counts as saved; the error carries the reply body.
            if (saved.StatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException("Could not add user " + name + ": " + saved.Content.ReadAsStringAsync().Result);
        }
    }

    public static JToken GetJson(HttpClient client, string path)
    {
        var response = client.GetAsync(path).Result;
        // The body is read before the status check so that a failure message can include it.
        var body = response.Content.ReadAsStringAsync().Result;
        if (response.StatusCode != HttpStatusCode.OK)
            throw new InvalidOperationException($"GET {path} gave {response.StatusCode}: {body}");
        return JToken.Parse(body);
    }

    /// <summary>
    /// The API's write routes take application/json only.
    /// </summary>
    public static HttpResponseMessage PostJson(HttpClient client, string path, string json)
    {
        // The content type is set explicitly because StringContent given only an encoding would
        // send text/plain.
        return client.PostAsync(path, new StringContent(json, Encoding.UTF8)
        {
            Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") }
        }).Result;
    }

    public void Dispose()
    {
        // Stop runs before the delete. IO and access errors from the delete are ignored, leaving
        // the folder in the temp directory rather than failing the run.
        _bootstrap.Stop();
        try { Directory.Delete(AppRoot, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system choose a free port, which is read and then
        // released for the host to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
