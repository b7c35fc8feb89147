/*
 * Keeps the program to one running copy per user session: the first copy holds a named mutex for its
 * whole life, and a later copy that cannot take it ends its own process at once.
 */
using System;
using System.Threading;

namespace LiveView.Logic.SingleInstance
{
    public static class SingleInstanceController
    {
        private const string MutexName = @"Local\LiveView.SingleInstance";

        /// <summary>
        /// Kept in a static field so the mutex is neither collected nor released while the first
        /// copy runs.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// Returns only in the first copy; a second copy exits here, so nothing after the call runs.
        /// </summary>
        public static void CheckOneInstance()
        {
            if (_mutex != null)
            {
                return;
            }

            var mutex = new Mutex(true, MutexName, out var createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                Environment.Exit(0);
            }

            _mutex = mutex;
        }
    }
}
