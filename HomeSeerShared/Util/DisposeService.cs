using System;
using System.Threading;

namespace HomeSeerShared.Util
{
    /// <summary>
    /// Runs an owner's dispose action once, for the Dispose(bool) pattern.
    /// </summary>
    public class DisposeService<T>
    {
        private readonly T owner;
        private readonly Action<T> disposeAction;
        private int disposed;

        public DisposeService(T owner, Action<T> disposeAction)
        {
            this.owner = owner;
            this.disposeAction = disposeAction;
        }

        /// <summary>
        /// The first call marks the owner disposed and, when disposing is true (called from
        /// Dispose rather than a finalizer), runs the dispose action. Later calls do nothing.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            if (disposing)
            {
                disposeAction?.Invoke(owner);
            }
        }
    }
}
