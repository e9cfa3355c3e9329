using System;
using System.Security;
using Foundation.Interop.Memory;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Represents a general-purpose native memory buffer allocated by the WFP™ API layer.
    /// </summary>
    /// <seealso cref="Foundation.Interop.Memory.MemoryReference" />
    [SecurityCritical]
    internal sealed class FwpmMemory : MemoryReference
    {
        /// <summary>
        /// The instance is filled in by native calls for buffers the engine allocates. Those must
        /// be freed with FwpmFreeMemory0, not with FreeHGlobal.
        /// </summary>
        private FwpmMemory()
            : base(IntPtr.Zero, true)
        {
        }

        /// <summary>
        /// Releases the handle.
        /// </summary>
        /// <seealso cref="System.Runtime.InteropServices.SafeHandle.ReleaseHandle" />
        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            UnsafeNativeMethods.FwpmFreeMemory0(ref handle);
            // Cleared afterwards so the handle never keeps pointing at freed memory.
            handle = IntPtr.Zero;
            return true;
        }
    }
}
