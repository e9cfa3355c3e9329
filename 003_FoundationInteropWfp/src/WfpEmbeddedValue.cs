/*
 * Holds a signed or unsigned integer of 8, 16 or 32 bits inline: each constructor picks the
 * matching FWP data type tag and stores the number itself in a pointer-sized field. GetValue
 * copies tag and field into an FWP_VALUE0, so no separate memory is needed.
 */
using System;

namespace Foundation.Interop.Wfp
{
    internal sealed class WfpEmbeddedValue : WfpValue
    {
        private readonly UnsafeNativeMethods.FWP_DATA_TYPE _type;
        private readonly IntPtr _any;

        public WfpEmbeddedValue(byte value)
        {
            _type = UnsafeNativeMethods.FWP_DATA_TYPE.FWP_UINT8;
            _any = (IntPtr)value;
        }

        public WfpEmbeddedValue(sbyte value)
        {
            _type = UnsafeNativeMethods.FWP_DATA_TYPE.FWP_INT8;
            _any = (IntPtr)value;
        }

        public WfpEmbeddedValue(ushort value)
        {
            _type = UnsafeNativeMethods.FWP_DATA_TYPE.FWP_UINT16;
            _any = (IntPtr)value;
        }

        public WfpEmbeddedValue(short value)
        {
            _type = UnsafeNativeMethods.FWP_DATA_TYPE.FWP_INT16;
            _any = (IntPtr)value;
        }

        public WfpEmbeddedValue(uint value)
        {
            _type = UnsafeNativeMethods.FWP_DATA_TYPE.FWP_UINT32;
            // The unchecked cast keeps the 32-bit pattern rather than converting a large uint
            // through long, which can throw in a 32-bit process; for example 0xFFFFFFFF is stored
            // as -1.
            _any = (IntPtr)unchecked((int)value);
        }

        public WfpEmbeddedValue(int value)
        {
            _type = UnsafeNativeMethods.FWP_DATA_TYPE.FWP_INT32;
            _any = (IntPtr)value;
        }

        internal override void GetValue(ref UnsafeNativeMethods.FWP_VALUE0 value)
        {
            value.type = _type;
            value.any = _any;
        }
    }
}
