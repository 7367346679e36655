// Stands in for Nancy 1.x (request pipelines); not the real library.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy.Bootstrapper
{
    /// <summary>
    /// Hooks run before a route, in order. The first hook that returns a response ends the request
    /// with it; the remaining hooks and the route are skipped.
    /// </summary>
    public class BeforePipeline
    {
        private readonly List<Func<NancyContext, CancellationToken, Task<Response>>> _items =
            new List<Func<NancyContext, CancellationToken, Task<Response>>>();

        /// <summary>Adds a hook that runs before the others.</summary>
        public void AddItemToStartOfPipeline(Func<NancyContext, CancellationToken, Task<Response>> hook) => _items.Insert(0, hook);

        /// <summary>Adds a hook that runs after the others.</summary>
        public void AddItemToEndOfPipeline(Func<NancyContext, CancellationToken, Task<Response>> hook) => _items.Add(hook);

        /// <summary>Adds a synchronous hook that runs before the others.</summary>
        public void AddItemToStartOfPipeline(Func<NancyContext, Response> hook) => AddItemToStartOfPipeline(Wrap(hook));

        /// <summary>Adds a synchronous hook that runs after the others.</summary>
        public void AddItemToEndOfPipeline(Func<NancyContext, Response> hook) => AddItemToEndOfPipeline(Wrap(hook));

        private static Func<NancyContext, CancellationToken, Task<Response>> Wrap(Func<NancyContext, Response> hook) =>
            (ctx, ct) => Task.FromResult(hook(ctx));

        /// <summary>Runs the hooks; returns the first response one of them gives, or null.</summary>
        public Response Invoke(NancyContext context)
        {
            foreach (var hook in _items.ToArray())
            {
                var response = hook(context, CancellationToken.None)?.GetAwaiter().GetResult();
                if (response != null)
                    return response;
            }
            return null;
        }
    }

    /// <summary>Hooks run after the route, in order; they may change or replace context.Response.</summary>
    public class AfterPipeline
    {
        private readonly List<Action<NancyContext>> _items = new List<Action<NancyContext>>();

        /// <summary>Adds a hook that runs before the others.</summary>
        public void AddItemToStartOfPipeline(Action<NancyContext> hook) => _items.Insert(0, hook);

        /// <summary>Adds a hook that runs after the others.</summary>
        public void AddItemToEndOfPipeline(Action<NancyContext> hook) => _items.Add(hook);

        /// <summary>Runs every hook.</summary>
        public void Invoke(NancyContext context)
        {
            foreach (var hook in _items.ToArray())
                hook(context);
        }
    }

    /// <summary>
    /// Hooks run when a hook or route throws. The first that returns something non-null gives the
    /// response (a Response, a view, a status code or a string, as a route may return).
    /// </summary>
    public class ErrorPipeline
    {
        private readonly List<Func<NancyContext, Exception, dynamic>> _items = new List<Func<NancyContext, Exception, dynamic>>();

        /// <summary>Adds a hook that runs before the others.</summary>
        public void AddItemToStartOfPipeline(Func<NancyContext, Exception, dynamic> hook) => _items.Insert(0, hook);

        /// <summary>Adds a hook that runs after the others.</summary>
        public void AddItemToEndOfPipeline(Func<NancyContext, Exception, dynamic> hook) => _items.Add(hook);

        /// <summary>Runs the hooks; returns the first non-null result, or null.</summary>
        public object Invoke(NancyContext context, Exception ex)
        {
            foreach (var hook in _items.ToArray())
            {
                object result = hook(context, ex);
                if (result != null)
                    return result;
            }
            return null;
        }
    }

    /// <summary>The application's (or one request's) Before, After and OnError hooks.</summary>
    public interface IPipelines
    {
        /// <summary>Run before the module's own hooks and the route.</summary>
        BeforePipeline BeforeRequest { get; }

        /// <summary>Run after the module's own hooks, also for requests no route matched.</summary>
        AfterPipeline AfterRequest { get; }

        /// <summary>Run when anything throws.</summary>
        ErrorPipeline OnError { get; }
    }

    /// <summary>A plain set of pipelines.</summary>
    public class Pipelines : IPipelines
    {
        /// <inheritdoc/>
        public BeforePipeline BeforeRequest { get; } = new BeforePipeline();

        /// <inheritdoc/>
        public AfterPipeline AfterRequest { get; } = new AfterPipeline();

        /// <inheritdoc/>
        public ErrorPipeline OnError { get; } = new ErrorPipeline();
    }
}
