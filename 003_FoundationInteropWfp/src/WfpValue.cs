/*
 * Factory for values passed to the filtering API: each Create method picks a data type tag and
 * decides whether the data fits inline or needs its own memory. Integers of 32 bits or less become
 * embedded values; 64-bit integers, byte blobs, 16-byte arrays and address ranges sit in a
 * MemoryReference held by an indirect value, which implements IDisposable even though the
 * factories return it as WfpValue. GetValue later fills the native FWP_VALUE0 struct.
 */
using Foundation.Annotations;
using Foundation.Interop.Memory;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Foundation.Interop.Wfp
{
    public abstract class WfpValue
    {
        /// <summary>
        /// One shared instance serves every empty value, as it holds no state.
        /// </summary>
        public static readonly WfpValue Empty = new WfpEmptyValue();

        public static WfpValue Create(ulong value)
        {
            // The pointer-sized payload field cannot hold 64 bits in a 32-bit process, so the 8
            // bytes, written in host byte order by BitConverter, go to separate memory.
            return new WfpIndirectValue(UnsafeNativeMethods.FWP_DATA_TYPE.FWP_UINT64
                , MemoryReference.Create(BitConverter.GetBytes(value)));
        }

        public static WfpValue Create(long value)
        {
            return new WfpIndirectValue(UnsafeNativeMethods.FWP_DATA_TYPE.FWP_INT64
                , MemoryReference.Create(BitConverter.GetBytes(value)));
        }

        public static WfpValue Create(uint value)
        {
            return new WfpEmbeddedValue(value);
        }

        public static WfpValue Create(int value)
        {
            return new WfpEmbeddedValue(value);
        }

        public static WfpValue Create(ushort value)
        {
            return new WfpEmbeddedValue(value);
        }

        public static WfpValue Create(short value)
        {
            return new WfpEmbeddedValue(value);
        }

        public static WfpValue Create(byte value)
        {
            return new WfpEmbeddedValue(value);
        }

        public static WfpValue Create(sbyte value)
        {
            return new WfpEmbeddedValue(value);
        }

        public static WfpValue CreateByteBlob(MemoryReference memory)
        {
            // The given memory is used as is; the returned value takes it over and disposes it in
            // its own Dispose.
            return new WfpIndirectValue(UnsafeNativeMethods.FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE, memory);
        }

        public static WfpValue CreateByteArray16(byte[] value)
        {
            Check.NotNull(value, "value");
            if (value.Length != 16)
                throw new ArgumentOutOfRangeException("value", "Array size should be exactly 16 bytes.");

            return new WfpIndirectValue(UnsafeNativeMethods.FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE
                , MemoryReference.Create(value));
        }

        public static WfpValue Create(IPAddress address)
        {
            Check.NotNull(address, "address");
            switch (address.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    return WfpValue.Create((uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(address.GetAddressBytes(), 0)));
                case AddressFamily.InterNetworkV6:
                    return WfpValue.CreateByteArray16(address.GetAddressBytes());
                default:
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture
                        , "Address family {0:G} is not supported.", address.AddressFamily));
            }
        }

        public static WfpValue CreateIPRangeV4(IPAddress address, IPAddress mask)
        {
            Check.NotNull(address, "address");
            Check.NotNull(mask, "mask");
            if (address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentOutOfRangeException("address", "Address Family must be InterNetwork.");
            if (mask.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentOutOfRangeException("mask", "Address Family must be InterNetwork.");

            var bytes = new byte[8];
            var addressBytes = address.GetAddressBytes().Reverse().ToArray();
            var maskBytes = mask.GetAddressBytes().Reverse().ToArray();

            Buffer.BlockCopy(addressBytes, 0, bytes, 0, 4);
            Buffer.BlockCopy(maskBytes, 0, bytes, 4, 4);

            return new WfpIndirectValue(UnsafeNativeMethods.FWP_DATA_TYPE.FWP_V4_ADDR_MASK, MemoryReference.Create(bytes));
        }

        public static WfpValue CreateIPRangeV4(IPAddress address, byte prefix)
        {
            Check.NotNull(address, "address");
            if (address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Address Family must be InterNetwork.");
            if (prefix > 32)
                throw new ArgumentOutOfRangeException("prefix", "Subnet prefix must be in range [0, 32].");

            var bytes = new byte[8];
            var addressBytes = address.GetAddressBytes().Reverse().ToArray();
            // The shift is done in long so prefix 0 works: (1L << 32) - 1 is 0xFFFFFFFF and its
            // complement a zero mask, whereas an int shift count of 32 wraps to 0. Prefix 24 gives
            // ~0xFF, that is 0xFFFFFF00; prefix 32 gives 0xFFFFFFFF.
            var maskBytes = BitConverter.GetBytes(~(uint)((1L << (32 - prefix)) - 1L));

            Buffer.BlockCopy(addressBytes, 0, bytes, 0, 4);
            Buffer.BlockCopy(maskBytes, 0, bytes, 4, 4);

            return new WfpIndirectValue(UnsafeNativeMethods.FWP_DATA_TYPE.FWP_V4_ADDR_MASK, MemoryReference.Create(bytes));
        }

        public static WfpValue CreateIPRangeV6(IPAddress address, byte prefixLength)
        {
            Check.NotNull(address, "address");
            if (address.AddressFamily != AddressFamily.InterNetworkV6)
                throw new ArgumentException("Address Family must be InterNetworkV6.");

            // Layout is the 16 address bytes in network order followed by one prefix length byte.
            var bytes = new byte[17];
            Buffer.BlockCopy(address.GetAddressBytes(), 0, bytes, 0, 16);
            bytes[16] = prefixLength;

            return new WfpIndirectValue(UnsafeNativeMethods.FWP_DATA_TYPE.FWP_V6_ADDR_MASK, MemoryReference.Create(bytes));
        }

        /// <summary>
        /// Subclasses fill only the type tag and payload; for indirect values the payload is an
        /// address into memory the value object still holds.
        /// </summary>
        internal abstract void GetValue(ref UnsafeNativeMethods.FWP_VALUE0 value);
    }
}
