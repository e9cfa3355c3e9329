using System;

namespace Foundation.Common
{
    public static class Disposable
    {
        /// <summary>
        /// Disposes the object when it is disposable; null and other objects are left alone.
        /// </summary>
        public static void TryDispose(this object value)
        {
            (value as IDisposable)?.Dispose();
        }
    }
}
