/*
 * Supplies a value tagged FWP_EMPTY with a zero payload, for places that need a value but carry no
 * data.
 */
using System;

namespace Foundation.Interop.Wfp
{
    internal sealed class WfpEmptyValue : WfpValue
    {
        internal override void GetValue(ref UnsafeNativeMethods.FWP_VALUE0 value)
        {
            value.type = UnsafeNativeMethods.FWP_DATA_TYPE.FWP_EMPTY;
            value.any = IntPtr.Zero;
        }
    }
}
