using System;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Holds one value, made on the first Get and returned to every later Get (a failed make is not
    /// kept, so the next Get tries again). Held in a static field it is shared by every instance.
    /// </summary>
    public class SimpleCacher<T>
    {
        private readonly object _lock = new object();
        private bool _hasValue;
        private T _value;

        public T Get(Func<T> make)
        {
            lock (_lock)
            {
                if (!_hasValue)
                {
                    _value = make();
                    _hasValue = true;
                }
                return _value;
            }
        }
    }
}
