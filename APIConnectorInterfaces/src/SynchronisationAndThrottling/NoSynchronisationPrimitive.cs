/*
 * An ISynchronisationPrimitive that never blocks: Wait returns true at once and Release does
 * nothing.
 */
using System;
 

namespace APIConnectorInterfaces.SynchronisationAndThrottling
{
    public class NoSynchronisationPrimitive : ISynchronisationPrimitive
    {
        public bool Wait()
        {
            return true;
        }

        public void Release()
        {
        }

        public static readonly ISynchronisationPrimitive DEFAULT = new NoSynchronisationPrimitive();
        /// <summary>
        /// Runs the given action directly on the calling thread.
        /// </summary>
        public static readonly Action<Action> DEFAULT_NO_RUNNER = a => { a.Invoke(); };
    }
}
