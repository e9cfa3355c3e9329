using System;
using System.Runtime.InteropServices;
using Foundation.Interop.Memory;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Represents the native buffer holding the collection of all filter condition objects.
    /// </summary>
    /// <seealso cref="Foundation.Interop.Memory.MemoryReference" />
    internal sealed class FwpmConditionPtr : MemoryReference
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FwpmConditionPtr" /> class.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <exception cref="ArgumentOutOfRangeException">count - Count of conditions must be greater than zero.</exception>
        public FwpmConditionPtr(int count)
            : base(IntPtr.Zero, true)
        {
            // Zero or negative counts throw, so a buffer always has at least one slot. A filter
            // with no condition passes no buffer at all.
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "Count of conditions must be greater than zero.");
            }

            Count = count;

            // The size is the struct size times Count; for example, three conditions get three
            // struct sizes. The memory is uninitialized, so callers must write every slot before
            // passing it on.
            IntPtr conditions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnsafeNativeMethods.FWPM_FILTER_CONDITION0)) * Count);
            SetHandle(conditions);
        }

        /// <summary>
        /// Gets the count of conditions in the buffer.
        /// </summary>
        /// <value>The count of conditions in the buffer.</value>
        public int Count { get; }

        /// <summary>
        /// When overridden in a derived class, executes the code required to free the handle.
        /// </summary>
        /// <returns><c>true</c> if the handle is released successfully; otherwise, in
        /// the event of a catastrophic failure, <c>false</c>. In this case, it
        /// generates a releaseHandleFailed MDA Managed Debugging Assistant.</returns>
        protected override bool ReleaseHandle()
        {
            // Freed with FreeHGlobal to match the AllocHGlobal in the constructor.
            Marshal.FreeHGlobal(Address);
            return true;
        }
    }
}
