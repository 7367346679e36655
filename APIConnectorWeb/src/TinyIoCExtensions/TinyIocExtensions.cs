using System;
using Nancy.TinyIoc;

namespace APIConnectorWeb.TinyIoCExtensions
{
    public static class TinyIocExtensions
    {
        /// <summary>
        /// Try to resolve an object in the container.
        /// If it cannot be found, create it using the resolver and register it (non-weak)
        /// </summary>
        /// <typeparam name="T">Type to resolve</typeparam>
        /// <param name="instance">Instance resolved</param>
        /// <param name="defaultInstanceCreator">Func that will be used to create a new instance</param>
        public static void Resolve<T>(this TinyIoCContainer container,out T instance, Func<T> defaultInstanceCreator)
            where T : class
        {
            // The null check comes before the lookup, so a null creator throws even when T is
            // already registered.
            if (defaultInstanceCreator == null)
            {
                throw new ArgumentException("defaultCreator cannot be null!");
            }

            // The creator runs only when resolution fails. Its result is registered as the
            // instance for T, so later resolves return that same object.
            if (!container.TryResolve(out instance))
            {
                instance = defaultInstanceCreator();
                // Be careful when you Register like this. If you register a singlton/weak
                // you may need to dispose of the register component more closely
                container.Register(instance);

            }

        }
    }
}
