/*
 * Wraps a raw memory address in a SafeHandle that counts as invalid once closed or zero, and pins
 * primitive arrays through a factory.
 */
using System;
using System.Runtime.InteropServices;

// ReSharper disable once CheckNamespace
namespace Foundation.Interop.Memory
{
    public abstract class MemoryReference : SafeHandle
    {
        protected MemoryReference(IntPtr invalidHandleValue, bool ownsHandle) : base(invalidHandleValue, ownsHandle)
        {
        }

        public IntPtr Address => handle;

        public override bool IsInvalid => IsClosed || Address == IntPtr.Zero;

        public static PinnedPrimitiveArray<T> Create<T>(T[] array) where T : struct
        {
            // The struct constraint alone admits user-defined structs; this runtime check rejects
            // them.
            if (!typeof(T).IsPrimitive)
            {
                throw new NotSupportedException("Only primitive types are supported by this method.");
            }

            return new PinnedPrimitiveArray<T>(array);
        }
    }
}
