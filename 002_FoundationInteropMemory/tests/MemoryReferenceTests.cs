/*
 * Checks that MemoryReference.Create pins an array of a primitive element type so its values can
 * be read at the pinned address, that Dispose leaves the handle closed and invalid, and that other
 * element types are refused.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace Foundation.Interop.Memory.Tests
{
    public class MemoryReferenceTests
    {
        [Fact]
        public void PinnedAddressHoldsTheArrayValues()
        {
            // A negative value and long.MaxValue show that all 8 bytes of each element come back
            // intact.
            long[] values = { 3, -1, long.MaxValue };
            using (PinnedPrimitiveArray<long> pinned = MemoryReference.Create(values))
            {
                long[] read = new long[values.Length];
                Marshal.Copy(pinned.Address, read, 0, read.Length);

                Assert.Equal(values, read);
                Assert.False(pinned.IsInvalid);
            }
        }

        [Fact]
        public void DisposeClosesTheHandleAndMakesItInvalid()
        {
            PinnedPrimitiveArray<byte> pinned = MemoryReference.Create(new byte[] { 1, 2 });

            pinned.Dispose();

            Assert.True(pinned.IsClosed);
            Assert.True(pinned.IsInvalid);
        }

        [Fact]
        public void NonPrimitiveElementTypesAreRefused()
        {
            Assert.Throws<NotSupportedException>(() => MemoryReference.Create(new[] { Guid.NewGuid() }));
            Assert.Throws<NotSupportedException>(() => MemoryReference.Create(new[] { 1.5m }));
        }
    }
}
