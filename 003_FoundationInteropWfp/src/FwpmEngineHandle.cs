using System.Security;
using Foundation.Common.Interop;
using Microsoft.Win32.SafeHandles;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Represents a Windows handle that is guaranteed not to be 0 or -1.
    /// </summary>
    [SecurityCritical]
    internal sealed class FwpmEngineHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// There is no public constructor. The instance is produced as the out handle of
        /// FwpmEngineOpen0.
        /// </summary>
        private FwpmEngineHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Releases the engine handle.
        /// </summary>
        /// <returns>True if handle is released.</returns>
        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            // A nonzero close result returns false, which SafeHandle reports as a failed release.
            return UnsafeNativeMethods.FwpmEngineClose0(handle) == Win32Error.ERROR_SUCCESS;
        }
    }
}
