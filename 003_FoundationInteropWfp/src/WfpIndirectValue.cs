/*
 * Describes a value whose data lives in a separately held MemoryReference. GetValue hands out the
 * type tag and that memory's address, or zero when no reference was given, and Dispose disposes
 * the reference, which this object owns.
 */
using Foundation.Interop.Memory;
using System;

namespace Foundation.Interop.Wfp
{
    internal sealed class WfpIndirectValue : WfpValue, IDisposable
    {
        private readonly UnsafeNativeMethods.FWP_DATA_TYPE _type;
        private readonly MemoryReference _ptr;
        
        public WfpIndirectValue(UnsafeNativeMethods.FWP_DATA_TYPE type, MemoryReference ptr)
        {
            _type = type;
            _ptr = ptr;
        }

        internal override void GetValue(ref UnsafeNativeMethods.FWP_VALUE0 value)
        {
            value.type = _type;
            value.any = _ptr == null ? IntPtr.Zero : _ptr.Address;
        }

        public void Dispose()
        {
            if (_ptr != null) _ptr.Dispose();
        }
    }
}
