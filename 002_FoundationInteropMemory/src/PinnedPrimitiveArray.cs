/*
 * Pins a managed array so its address stays fixed, exposing that address as the handle until
 * release frees the pin.
 */
using System;
using System.Runtime.InteropServices;

// ReSharper disable once CheckNamespace
namespace Foundation.Interop.Memory
{
    public sealed class PinnedPrimitiveArray<T> : MemoryReference where T : struct
    {
        private GCHandle _gcHandle;

        internal PinnedPrimitiveArray(T[] data) : base(IntPtr.Zero, true)
        {
            _gcHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
            SetHandle(_gcHandle.AddrOfPinnedObject());
        }

        protected override bool ReleaseHandle()
        {
            _gcHandle.Free();
            // Zeroing the handle makes IsInvalid report true after release.
            handle = IntPtr.Zero;
            return true;
        }
    }
}
