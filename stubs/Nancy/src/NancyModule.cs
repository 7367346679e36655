// Stands in for Nancy 1.x (NancyModule, route indexers, views); not the real library.
using System;
using System.Collections.Generic;
using Nancy.Bootstrapper;
using Nancy.Responses.Negotiation;

namespace Nancy
{
    /// <summary>
    /// Base class of the web modules. The constructor registers routes with Get["/path/{capture}"] = x => …
    /// and Post[…]; a new instance is built by the container for every request it serves.
    /// </summary>
    public abstract class NancyModule
    {
        internal readonly List<RouteDefinition> Routes = new List<RouteDefinition>();

        /// <summary>Sets up the route builders and pipelines.</summary>
        protected NancyModule()
        {
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Response = new ResponseFormatter(() => Context);
            View = new ViewRenderer();
        }

        /// <summary>GET routes.</summary>
        public RouteBuilder Get { get; }

        /// <summary>POST routes.</summary>
        public RouteBuilder Post { get; }

        /// <summary>The current request's context (set before the module's hooks run).</summary>
        public NancyContext Context { get; set; }

        /// <summary>The current request.</summary>
        public Request Request => Context?.Request;

        /// <summary>Builders for text, redirect and stream responses.</summary>
        public IResponseFormatter Response { get; }

        /// <summary>View["file.html"] and View["file.html", model] render a view from the web root.</summary>
        public ViewRenderer View { get; }

        /// <summary>Hooks run before this module's routes.</summary>
        public BeforePipeline Before { get; } = new BeforePipeline();

        /// <summary>Hooks run after this module's routes.</summary>
        public AfterPipeline After { get; } = new AfterPipeline();

        /// <summary>True while a route's own code runs (RequiresClaims then checks at once).</summary>
        internal bool ExecutingRoute { get; set; }
    }

    /// <summary>A module route: method, path pattern and action.</summary>
    internal class RouteDefinition
    {
        public string Method;
        public string Path;
        public Func<dynamic, dynamic> Action;
    }

    /// <summary>Registers a module's routes for one method: builder["/path"] = x => …</summary>
    public class RouteBuilder
    {
        private readonly string _method;
        private readonly NancyModule _module;

        internal RouteBuilder(string method, NancyModule module)
        {
            _method = method;
            _module = module;
        }

        /// <summary>Sets the action for a path; a path set again replaces the earlier action.</summary>
        public Func<dynamic, dynamic> this[string path]
        {
            set
            {
                _module.Routes.RemoveAll(r => r.Method == _method && r.Path == path);
                _module.Routes.Add(new RouteDefinition { Method = _method, Path = path, Action = value });
            }
        }
    }

    /// <summary>Names a view (a file under the web root) and its model; rendered when the response is sent.</summary>
    public class ViewRenderer
    {
        /// <summary>The view with no model.</summary>
        public Negotiator this[string viewName] => new Negotiator(viewName, null);

        /// <summary>The view with a model for its @Model.X placeholders.</summary>
        public Negotiator this[string viewName, object model] => new Negotiator(viewName, model);
    }
}
