/*
 * Configures the Nancy host from the deploy settings given to the constructor. Nancy is handed the
 * container the host already filled, and the authentication type decides what is added: a Windows
 * user mapper in the container, a before-request hook that sets a fixed user, or forms
 * authentication. ApplicationStartup then appends an optional HSTS header and two failure hooks.
 * Empty 404 and 500 responses and unhandled exceptions both end in ErrorView, which builds the
 * error view from the registered model factory or the default one; API paths get no page.
 */
using System;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Nancy.Modules;
using APIConnectorWeb.Nancy.Modules.Custom_Responses;
using APIConnectorWeb.Nancy.PageModel;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Bootstrapper;
using Nancy.Hosting.Self.DalnebexCustomisations;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;

namespace APIConnectorWeb.Nancy
{
    /// <summary>
    /// Hands Nancy the container the host has filled, signs requests in by deploy.config's
    /// authentication type, serves views from the web root and answers failures with an error
    /// page, or with a JSON error under /web/api.
    /// </summary>
    public class NancyBootstrapper : DefaultNancyBootstrapper
    {
        /// <summary>
        /// Serves two purposes: exempting API calls from the login redirect, and choosing a JSON
        /// error over the error page.
        /// </summary>
        private const string API_PATH = "/web/api";
        private const string ERROR_VIEW = "error_user.html";

        private readonly TinyIoCContainer _container;
        private readonly Deploy _deploy;
        private readonly IUserManager _userManager;
        private readonly ILogger _logger;

        public NancyBootstrapper(TinyIoCContainer container, Deploy deploy, IUserManager userManager, ILogger logger)
        {
            _container = container;
            _deploy = deploy;
            _userManager = userManager;
            _logger = logger;
        }

        /// <summary>
        /// Nancy resolves from this instance, so the host's registrations reach the modules, and
        /// ConfigureApplicationContainer adds to this same container.
        /// </summary>
        protected override TinyIoCContainer GetApplicationContainer() => _container;

        protected override IRootPathProvider RootPathProvider => new CustomRootPathProvider();

        protected override void ConfigureApplicationContainer(TinyIoCContainer existingContainer)
        {
            // The host signs Windows users in; the engine maps them with this.
            if (_deploy.Auth.Type == eAuthType.WindowsAuthentication)
                existingContainer.Register<IEnhancedWinAuthUserMapper>(new WinAuthUserMapper(_userManager));
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            switch (_deploy.Auth.Type)
            {
                case eAuthType.None:
                    // Every request is the default admin, as the API modules require a user.
                    pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
                    {
                        ctx.CurrentUser = DefaultNancyUser.Instance;
                        // Null lets the request go on to its module; returning a response would
                        // end the request here.
                        return null;
                    });
                    break;

                case eAuthType.FormsAuthentication:
                    // Null when deploy.config has no forms section, and then both passphrases stay
                    // null.
                    var crypto = _deploy.Auth.FormsAuthentication?.CryptographyConfiguration;
                    var formsConfig = new FormsAuthenticationConfiguration
                    {
                        RedirectUrl = "/web/login",
                        UserMapper = new FormsAuthUserMapper(_userManager, _logger),
                        EncryptionPassphrase = crypto?.RijndaelEncryptionProvider_Passphrase,
                        HmacPassphrase = crypto?.DefaultHmacProvider_Passphrase
                    };
                    // Calls from scripts get 401, not the login page.
                    formsConfig.NoRedirectPaths.Add(API_PATH);
                    // The OAuth endpoints likewise answer without redirecting to /web/login.
                    formsConfig.NoRedirectPaths.Add("/web/oauth");
                    // Fully qualified because inside APIConnectorWeb.Nancy the name Nancy resolves
                    // to that namespace, and the imported deploy namespace has its own
                    // FormsAuthentication type.
                    global::Nancy.Authentication.Forms.FormsAuthentication.Enable(pipelines, formsConfig);
                    break;
            }

            if (_deploy.RequireHSTS)
                pipelines.AfterRequest.AddItemToEndOfPipeline(ctx => ctx.Response.Headers["Strict-Transport-Security"] = CONSTS.HSTS_HEADER_VALUE);

            // Runs after every request, whether a module answered or not; ShowErrorPage picks
            // which responses to replace.
            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx => ShowErrorPage(container, ctx));
            // Whatever OnError returns becomes the response to the failed request.
            pipelines.OnError.AddItemToEndOfPipeline((ctx, ex) => OnError(container, ctx, ex));
        }

        /// <summary>
        /// Releases what the user manager holds.
        /// </summary>
        public void Stop()
        {
            _userManager.Cleanup();
        }

        /// <summary>
        /// An empty 404 or 500 outside the API becomes the error page with that status.
        /// </summary>
        private static void ShowErrorPage(TinyIoCContainer container, NancyContext ctx)
        {
            var response = ctx.Response;
            // Only a response whose type is exactly Response qualifies, so derived response types
            // pass through. Example: a bare 404 for /web/missing becomes the error page with
            // status 404, while a 404 under /web/api, or a 403 anywhere, stays as it was.
            if (response == null || response.GetType() != typeof(Response) || IsApi(ctx)
                || (response.StatusCode != HttpStatusCode.NotFound && response.StatusCode != HttpStatusCode.InternalServerError))
                return;
            ctx.Response = ErrorView(container, ctx, response.StatusCode);
        }

        private object OnError(TinyIoCContainer container, NancyContext ctx, Exception ex)
        {
            _logger.Error(this, ex, "Unhandled exception serving a request", AdditionalInfoBuilder.FromContext(ctx));
            // API callers get the exception message in a JSON body instead of a page.
            if (IsApi(ctx))
                return new ApiErrorResponse(ex.Message, "See the log for details.", "An unexpected error occurred.");
            return ErrorView(container, ctx, HttpStatusCode.InternalServerError);
        }

        private static Response ErrorView(TinyIoCContainer container, NancyContext ctx, HttpStatusCode statusCode)
        {
            // A registered IErrorPageModelFactory wins; otherwise a default one is made for this
            // call.
            if (!container.TryResolve(out IErrorPageModelFactory factory))
                factory = new ErrorPageModelFactory();
            return new Negotiator(ERROR_VIEW, factory.Create(ctx.Request.Url, statusCode)) { StatusCode = statusCode };
        }

        private static bool IsApi(NancyContext ctx)
        {
            // Case-insensitive, so /WEB/Api/items counts as an API path too.
            return ctx.Request.Path.StartsWith(API_PATH, StringComparison.OrdinalIgnoreCase);
        }
    }
}
