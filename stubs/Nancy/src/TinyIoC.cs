// Stands in for TinyIoC as shipped inside Nancy 1.x (Nancy.TinyIoc); not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Nancy.TinyIoc
{
    /// <summary>
    /// A small dependency container. Registered instances and types are singletons; an unregistered
    /// concrete class is built afresh on each resolve through its constructor with the most
    /// parameters the container can supply.
    /// </summary>
    public sealed class TinyIoCContainer : IDisposable
    {
        private readonly Dictionary<Type, Func<object>> _registrations = new Dictionary<Type, Func<object>>();
        private readonly List<IDisposable> _created = new List<IDisposable>();
        private readonly object _lock = new object();
        [ThreadStatic] private static int _depth;

        /// <summary>Registers an instance under T (explicit or inferred from the argument's static type).</summary>
        public void Register<T>(T instance)
        {
            lock (_lock)
                _registrations[typeof(T)] = () => instance;
        }

        /// <summary>Registers TImplementation, built on first resolve and then reused, under TRegister.</summary>
        public void Register<TRegister, TImplementation>() where TImplementation : TRegister
        {
            Register(typeof(TRegister), typeof(TImplementation));
        }

        /// <summary>Registers a concrete type, built on first resolve and then reused, under itself.</summary>
        public void Register<T>() where T : class
        {
            Register(typeof(T), typeof(T));
        }

        private void Register(Type registerType, Type implementationType)
        {
            object single = null;
            bool built = false;
            Func<object> factory = () =>
            {
                lock (_lock)
                {
                    if (!built)
                    {
                        single = Construct(implementationType);
                        built = true;
                        if (single is IDisposable d)
                            _created.Add(d);
                    }
                    return single;
                }
            };
            lock (_lock)
                _registrations[registerType] = factory;
        }

        /// <summary>Resolves T; throws TinyIoCResolutionException when it cannot.</summary>
        public T Resolve<T>() => (T)Resolve(typeof(T));

        /// <summary>Resolves a type; throws TinyIoCResolutionException when it cannot.</summary>
        public object Resolve(Type type)
        {
            if (TryResolve(type, out object result, out string why))
                return result;
            throw new TinyIoCResolutionException(type, why);
        }

        /// <summary>Resolves T when possible.</summary>
        public bool TryResolve<T>(out T resolved)
        {
            bool ok = TryResolve(typeof(T), out object result, out _);
            resolved = ok ? (T)result : default(T);
            return ok;
        }

        private bool TryResolve(Type type, out object resolved, out string why)
        {
            resolved = null;
            why = null;
            Func<object> factory;
            lock (_lock)
                _registrations.TryGetValue(type, out factory);
            if (factory != null)
            {
                resolved = factory();
                return true;
            }
            if (type == typeof(TinyIoCContainer))
            {
                resolved = this;
                return true;
            }
            if (!type.IsClass || type.IsAbstract || type == typeof(string) || type.IsArray)
            {
                why = "it is not registered";
                return false;
            }
            try
            {
                resolved = Construct(type);
                return true;
            }
            catch (TinyIoCResolutionException e)
            {
                why = e.Message;
                return false;
            }
        }

        private object Construct(Type type)
        {
            if (++_depth > 50)
            {
                _depth = 0;
                throw new TinyIoCResolutionException(type, "the dependencies go round in a circle");
            }
            try
            {
                string lastFailure = "it has no public constructor";
                foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
                {
                    var parameters = ctor.GetParameters();
                    var args = new object[parameters.Length];
                    int i = 0;
                    for (; i < parameters.Length; i++)
                    {
                        if (!TryResolve(parameters[i].ParameterType, out args[i], out string why))
                        {
                            lastFailure = "its parameter '" + parameters[i].Name + "' (" + parameters[i].ParameterType.Name + ") cannot be resolved: " + why;
                            break;
                        }
                    }
                    if (i == parameters.Length)
                    {
                        try { return ctor.Invoke(args); }
                        catch (TargetInvocationException e) { throw new TinyIoCResolutionException(type, "its constructor threw: " + e.InnerException?.Message, e.InnerException); }
                    }
                }
                throw new TinyIoCResolutionException(type, lastFailure);
            }
            finally
            {
                if (_depth > 0)
                    _depth--;
            }
        }

        /// <summary>Disposes the singletons the container built itself (not registered instances).</summary>
        public void Dispose()
        {
            lock (_lock)
            {
                foreach (var d in _created)
                    d.Dispose();
                _created.Clear();
            }
        }
    }

    /// <summary>Thrown when a type cannot be resolved.</summary>
    public class TinyIoCResolutionException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public TinyIoCResolutionException(Type type, string why, Exception inner = null)
            : base("Unable to resolve type: " + type.FullName + (why == null ? "" : " (" + why + ")"), inner)
        {
        }
    }
}
