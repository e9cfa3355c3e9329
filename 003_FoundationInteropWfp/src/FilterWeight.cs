using System;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Weights come in three kinds: Empty for automatic, an 8-bit range index, or a 64-bit
    /// effective value. Verify rejects any other data type.
    /// </summary>
    public static class FilterWeight
    {
        private const string RangeError = "Weight must be in the range [0, 15]. BFE uses the supplied weight as a weight range identifier.";

        /// <summary>
        /// Lets Windows BFE automatically calculate the value of a filter.
        /// </summary>
        /// <returns>WfpValue Automatically calculated weight value.</returns>
        public static WfpValue Automatic()
        {
            return WfpValue.Empty;
        }

        /// <summary>
        /// Creates a WFP filter weight value from the given range.
        /// The weight value must be in the range [0, 15], whenever calculating the actual weight value BFE uses this value as an index into a calculated range of weights.
        /// </summary>
        /// <param name="value">The WfpValue.</param>
        public static WfpValue Range(byte value)
        {
            // Valid range indexes are 0 to 15. For example, 16 throws.
            if (value > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(value), RangeError);
            }

            // Created from a byte, so Verify reads it back as FWP_UINT8 and range-checks it.
            return WfpValue.Create(value);
        }

        /// <summary>
        /// WFP requires that all weight values can only be used if they were obtained from either Automatic method or this one.
        /// All other attempts at creating a valid weight will throw an exception.
        /// </summary>
        /// <param name="value">A valid weight value.</param>
        public static WfpValue Effective(long value)
        {
            // Passed through as a 64-bit value. Verify accepts that type without a range check.
            return WfpValue.Create((ulong)value);
        }

        /// <summary>
        /// Empty is accepted as automatic. Other values are unpacked into a native value so their
        /// data type can be inspected.
        /// </summary>
        internal static void Verify(WfpValue value)
        {
            if (value == WfpValue.Empty)
            {
                // Empty or Automatic has value 0
                return;
            }

            UnsafeNativeMethods.FWP_VALUE0 weight = new UnsafeNativeMethods.FWP_VALUE0();
            value.GetValue(ref weight);

            if (weight.type == UnsafeNativeMethods.FWP_DATA_TYPE.FWP_UINT8)
            {
                byte actualValue = (byte)weight.any;

                if (actualValue > 15)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), RangeError);
                }
            }
            else if (weight.type == UnsafeNativeMethods.FWP_DATA_TYPE.FWP_UINT64)
            {
                // No checking is needed, valid values are approximately 32 bits.
            }
            else
            {
                // Any other data type is rejected, for example a 32-bit value.
                throw new ArgumentOutOfRangeException(nameof(value), "Filter Weight values must only be created using FilterWeight class.");
            }
        }
    }
}
