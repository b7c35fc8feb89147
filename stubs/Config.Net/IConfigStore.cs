/*
 * Stand-in for Config.Net's store abstraction: one place settings values are read from and, when
 * writable, written to.
 */
using System;

namespace Config.Net
{
    public interface IConfigStore
    {
        bool CanWrite { get; }

        /// <summary>Returns false while the store holds no value for the key.</summary>
        bool TryRead(string key, Type type, out object value);

        void Write(string key, object value);
    }
}
