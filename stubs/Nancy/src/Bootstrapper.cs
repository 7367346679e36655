// Stands in for Nancy 1.x (bootstrapper, engine, root path); not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nancy.Bootstrapper;
using Nancy.Hosting.Self.DalnebexCustomisations;
using Nancy.Hosting.Self.QwcCustomisations;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;

namespace Nancy.Bootstrapper
{
    /// <summary>Sets an application up and hands the host its engine.</summary>
    public interface INancyBootstrapper : IDisposable
    {
        /// <summary>Builds the container, finds the modules and runs the start-up hooks.</summary>
        void Initialise();

        /// <summary>The engine that turns requests into responses (after Initialise).</summary>
        INancyEngine GetEngine();
    }

    /// <summary>Turns a request into a context holding the response.</summary>
    public interface INancyEngine
    {
        /// <summary>Runs the pipelines and the matching route.</summary>
        NancyContext HandleRequest(Request request);
    }
}

namespace Nancy
{
    /// <summary>Where views are read from (the web root).</summary>
    public interface IRootPathProvider
    {
        /// <summary>The web root directory.</summary>
        string GetRootPath();
    }

    /// <summary>
    /// The bootstrapper applications derive from. Initialise takes the container from
    /// GetApplicationContainer, lets ConfigureApplicationContainer add to it, builds every NancyModule
    /// subclass of the loaded assemblies once to learn its routes, then calls ApplicationStartup with the
    /// application pipelines. Each request then gets RequestStartup with pipelines of its own.
    /// </summary>
    public class DefaultNancyBootstrapper : INancyBootstrapper
    {
        private NancyEngine _engine;

        /// <summary>The container in use (after Initialise).</summary>
        protected TinyIoCContainer ApplicationContainer { get; private set; }

        /// <summary>The container to use; a new empty one unless overridden.</summary>
        protected virtual TinyIoCContainer GetApplicationContainer() => new TinyIoCContainer();

        /// <summary>Adds registrations to the container; nothing by default.</summary>
        protected virtual void ConfigureApplicationContainer(TinyIoCContainer existingContainer) { }

        /// <summary>Adds application-wide hooks; nothing by default.</summary>
        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines) { }

        /// <summary>Adds hooks for one request only; nothing by default.</summary>
        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context) { }

        /// <summary>The web root for views; the application's base directory by default.</summary>
        protected virtual IRootPathProvider RootPathProvider => new BaseDirectoryRootPathProvider();

        /// <summary>The module types: non-abstract NancyModule subclasses in loaded assemblies that reference Nancy.</summary>
        protected virtual IEnumerable<Type> Modules =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a == typeof(NancyModule).Assembly || a.GetReferencedAssemblies().Any(n => n.Name == "Nancy")))
                .SelectMany(LoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(NancyModule).IsAssignableFrom(t));

        /// <inheritdoc/>
        public void Initialise()
        {
            ApplicationContainer = GetApplicationContainer();
            ConfigureApplicationContainer(ApplicationContainer);
            var routes = new RouteTable();
            foreach (var type in Modules.Distinct())
            {
                var module = (NancyModule)ApplicationContainer.Resolve(type);
                foreach (var route in module.Routes)
                    routes.Add(type, route.Method, route.Path);
            }
            var pipelines = new Pipelines();
            ApplicationStartup(ApplicationContainer, pipelines);
            _engine = new NancyEngine(ApplicationContainer, routes, pipelines, RootPathProvider.GetRootPath(), RequestStartup);
        }

        /// <inheritdoc/>
        public INancyEngine GetEngine() => _engine ?? throw new InvalidOperationException("Initialise the bootstrapper first.");

        /// <summary>Disposes what the container built itself.</summary>
        public virtual void Dispose() => ApplicationContainer?.Dispose();

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private class BaseDirectoryRootPathProvider : IRootPathProvider
        {
            public string GetRootPath() => AppDomain.CurrentDomain.BaseDirectory;
        }
    }

    /// <summary>
    /// Runs one request: application Before hooks, the request's own Before hooks, then the matching
    /// module (its Before hooks, the route, its After hooks), then the request's and the application's
    /// After hooks. A Before hook's response ends that stage. Exceptions go to the OnError hooks, else 500.
    /// </summary>
    internal class NancyEngine : INancyEngine
    {
        private readonly TinyIoCContainer _container;
        private readonly RouteTable _routes;
        private readonly IPipelines _app;
        private readonly string _rootPath;
        private readonly Action<TinyIoCContainer, IPipelines, NancyContext> _requestStartup;

        public NancyEngine(TinyIoCContainer container, RouteTable routes, IPipelines app, string rootPath,
            Action<TinyIoCContainer, IPipelines, NancyContext> requestStartup)
        {
            _container = container;
            _routes = routes;
            _app = app;
            _rootPath = rootPath;
            _requestStartup = requestStartup;
        }

        public NancyContext HandleRequest(Request request)
        {
            var ctx = new NancyContext { Request = request };
            var perRequest = new Pipelines();
            try
            {
                MapWindowsUser(ctx);
                _requestStartup(_container, perRequest, ctx);
                ctx.Response = Prepare(_app.BeforeRequest.Invoke(ctx) ?? perRequest.BeforeRequest.Invoke(ctx) ?? InvokeRoute(ctx));
                perRequest.AfterRequest.Invoke(ctx);
                _app.AfterRequest.Invoke(ctx);
            }
            catch (Exception ex)
            {
                ctx.Response = OnError(ctx, ex, perRequest);
            }
            ctx.Response = Prepare(ctx.Response ?? HttpStatusCode.InternalServerError);
            return ctx;
        }

        private void MapWindowsUser(NancyContext ctx)
        {
            var identity = (ctx.Request as EnhancedRequest)?.HttpListenerContext?.User?.Identity;
            if (identity != null && identity.IsAuthenticated && _container.TryResolve(out IEnhancedWinAuthUserMapper mapper))
                ctx.CurrentUser = mapper.GetUserFromWindowsUsername(identity.Name);
        }

        private Response InvokeRoute(NancyContext ctx)
        {
            var match = _routes.Find(ctx.Request.Method, ctx.Request.Path);
            if (match == null)
                return HttpStatusCode.NotFound;
            var module = (NancyModule)_container.Resolve(match.Entry.Module);
            module.Context = ctx;
            var route = module.Routes.Last(r => r.Method == match.Entry.Method && r.Path == match.Entry.Path);
            var response = module.Before.Invoke(ctx);
            if (response == null)
            {
                module.ExecutingRoute = true;
                try
                {
                    object result = route.Action(match.Captures);
                    response = ToResponse(result);
                }
                catch (RouteExecutionEarlyExitException e)
                {
                    response = e.Response;
                }
                finally
                {
                    module.ExecutingRoute = false;
                }
            }
            ctx.Response = Prepare(response);
            module.After.Invoke(ctx);
            return ctx.Response;
        }

        private Response OnError(NancyContext ctx, Exception ex, IPipelines perRequest)
        {
            try
            {
                var result = perRequest.OnError.Invoke(ctx, ex) ?? _app.OnError.Invoke(ctx, ex);
                if (result != null)
                    return ToResponse(result);
            }
            catch (Exception)
            {
                // A failing error hook leaves the plain 500 below.
            }
            return new Responses.TextResponse("Internal Server Error") { StatusCode = HttpStatusCode.InternalServerError };
        }

        /// <summary>What a route or error hook returned, as a response: a Response (views included), a status code or a string; null is 404, anything else its text.</summary>
        private static Response ToResponse(object result)
        {
            switch (result)
            {
                case Response r: return r;
                case HttpStatusCode code: return code;
                case string s: return s;
                case null: return HttpStatusCode.NotFound;
                default: return new Responses.TextResponse(result.ToString());
            }
        }

        private Response Prepare(Response response)
        {
            (response as Negotiator)?.Render(_rootPath);
            return response;
        }
    }
}
