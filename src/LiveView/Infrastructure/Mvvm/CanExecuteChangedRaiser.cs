/*
 * Raises a command's CanExecuteChanged on the thread that created the command: callers on other
 * threads (camera, pool, SignalR) have it posted to the SynchronizationContext captured then.
 */
using System;
using System.Threading;

namespace LiveView.Infrastructure.Mvvm
{
    internal sealed class CanExecuteChangedRaiser
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly int _threadId = Thread.CurrentThread.ManagedThreadId;

        public void Raise(object sender, EventHandler handler)
        {
            if (handler == null)
                return;

            if (_context == null || Thread.CurrentThread.ManagedThreadId == _threadId)
                handler(sender, EventArgs.Empty);
            else
                _context.Post(_ => handler(sender, EventArgs.Empty), null);
        }
    }
}
