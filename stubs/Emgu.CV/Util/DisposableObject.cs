/*
 * Stand-in for Emgu.Util.DisposableObject: the dispose pattern the Emgu CV stand-in types share.
 * Managed resources are dropped on Dispose, unmanaged ones also when the finaliser runs.
 */
using System;

namespace Emgu.Util
{
    public abstract class DisposableObject : IDisposable
    {
        private bool _disposed;

        ~DisposableObject()
        {
            DisposeObject();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            ReleaseManagedResources();
            DisposeObject();
            GC.SuppressFinalize(this);
        }

        protected virtual void ReleaseManagedResources()
        {
        }

        protected virtual void DisposeObject()
        {
        }
    }
}
