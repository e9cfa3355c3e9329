/*
 * Tests how the library writes values, conditions, filter weights and layer keys into the native
 * structures that the filter engine reads. Slots turns a Condition into its array of native
 * condition slots. Native has a WfpValue fill a fresh FWP_VALUE0. Read copies the bytes that a
 * value points to. Each test then compares type tags, inline numbers and pointed-to bytes with
 * expected values. SessionTests also uses Slots to check filters built by FilterBuilder.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;
using DataType = Foundation.Interop.Wfp.UnsafeNativeMethods.FWP_DATA_TYPE;
using NativeMatch = Foundation.Interop.Wfp.UnsafeNativeMethods.FWP_MATCH_TYPE;

namespace Foundation.Interop.Wfp.Tests
{
    /// <summary>
    /// What the library writes for the engine: values, conditions, weights and layer keys.
    /// </summary>
    public class ConditionTests
    {
        /// <summary>
        /// The slots lie end to end from conditions.Address, so slot i is read at Address + i *
        /// size. Each slot is copied into a managed struct while the block is still alive, before
        /// the using disposes it.
        /// </summary>
        internal static UnsafeNativeMethods.FWPM_FILTER_CONDITION0[] Slots(Condition condition)
        {
            // This is the marshalled size of one slot, which is the stride between slots; for
            // example, index 2 starts at 2 * size.
            int size = Marshal.SizeOf(typeof(UnsafeNativeMethods.FWPM_FILTER_CONDITION0));
            using (FwpmConditionPtr conditions = condition.CreateConditionPtr())
            {
                return Enumerable.Range(0, conditions.Count)
                    .Select(index => Marshal.PtrToStructure<UnsafeNativeMethods.FWPM_FILTER_CONDITION0>(IntPtr.Add(conditions.Address, size * index)))
                    .ToArray();
            }
        }

        /// <summary>
        /// The value fills a zero-initialised struct through ref. Small values are held in any
        /// itself; for other types, any holds a pointer that the tests follow with Read or
        /// Marshal.ReadInt64.
        /// </summary>
        private static UnsafeNativeMethods.FWP_VALUE0 Native(WfpValue value)
        {
            UnsafeNativeMethods.FWP_VALUE0 native = new UnsafeNativeMethods.FWP_VALUE0();
            value.GetValue(ref native);
            return native;
        }

        /// <summary>
        /// Copies count raw bytes from unmanaged memory so they can be compared with a managed
        /// array.
        /// </summary>
        private static byte[] Read(IntPtr address, int count)
        {
            byte[] bytes = new byte[count];
            Marshal.Copy(address, bytes, 0, count);
            return bytes;
        }

        [Fact]
        public void AddressesAreWrittenAsTheEngineReadsThem()
        {
            UnsafeNativeMethods.FWP_VALUE0 v4 = Native(WfpValue.Create(IPAddress.Parse("192.168.1.2")));
            Assert.Equal(DataType.FWP_UINT32, v4.type);
            Assert.Equal(0xC0A80102u, (uint)v4.any.ToInt64());

            IPAddress address = IPAddress.Parse("2001:db8::1");
            UnsafeNativeMethods.FWP_VALUE0 v6 = Native(WfpValue.Create(address));
            Assert.Equal(DataType.FWP_BYTE_ARRAY16_TYPE, v6.type);
            // IPv6 is written behind a pointer as the 16 bytes in network order, the same as
            // GetAddressBytes.
            Assert.Equal(address.GetAddressBytes(), Read(v6.any, 16));

            UnsafeNativeMethods.FWP_VALUE0 v6Range = Native(WfpValue.CreateIPRangeV6(address, 48));
            Assert.Equal(DataType.FWP_V6_ADDR_MASK, v6Range.type);
            // An IPv6 range is written as 17 bytes: the 16 address bytes followed by one byte
            // holding the prefix length, here 48.
            Assert.Equal(address.GetAddressBytes().Concat(new byte[] { 48 }), Read(v6Range.any, 17));
        }

        /// <summary>
        /// The mask has the top prefix bits set: 24 gives 0xFFFFFF00, 0 gives no bits and 32 gives
        /// all bits, which covers both ends of the range.
        /// </summary>
        [Theory]
        [InlineData(0, 0x00000000u)]
        [InlineData(24, 0xFFFFFF00u)]
        [InlineData(32, 0xFFFFFFFFu)]
        public void AnIPv4RangeIsWrittenAsTheAddressAndTheMaskOfItsPrefix(byte prefix, uint mask)
        {
            UnsafeNativeMethods.FWP_VALUE0 range = Native(WfpValue.CreateIPRangeV4(IPAddress.Parse("192.168.1.0"), prefix));

            Assert.Equal(DataType.FWP_V4_ADDR_MASK, range.type);
            // The range points to two uints: the address at offset 0 and the mask at offset 4,
            // both as host-order integers.
            Assert.Equal(0xC0A80100u, (uint)Marshal.ReadInt32(range.any));
            Assert.Equal(mask, (uint)Marshal.ReadInt32(range.any, 4));
        }

        [Fact]
        public void BadAddressesProtocolsAndArraysAreRefused()
        {
            // A prefix of 33 is above the 32 bits of IPv4, and it is refused both by Field.In and
            // by the builder.
            Assert.Throws<ArgumentOutOfRangeException>(() => Field.RemoteIPAddress.In(IPAddress.Parse("10.0.0.0"), 33));
            Assert.Throws<ArgumentOutOfRangeException>(() => FilterBuilder.Create().WithLocalAddressRangeCondition(IPAddress.Loopback, 33));
            // An IPv6 address passed to the IPv4 range is refused as an argument error, not as a
            // range error.
            Assert.Throws<ArgumentException>(() => WfpValue.CreateIPRangeV4(IPAddress.IPv6Loopback, 8));
            Assert.Throws<ArgumentOutOfRangeException>(() => Field.IPProtocol == (ProtocolType)200);
            Assert.Throws<ArgumentOutOfRangeException>(() => FilterBuilder.Create().WithProtocolCondition((ProtocolType)200));
            // A 16-byte array type takes exactly 16 bytes, so 15 bytes are refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => WfpValue.CreateByteArray16(new byte[15]));
        }

        [Fact]
        public void SixtyFourBitValuesAndSixteenByteArraysAreWrittenBehindAPointer()
        {
            UnsafeNativeMethods.FWP_VALUE0 unsigned = Native(WfpValue.Create(0x0102030405060708UL));
            Assert.Equal(DataType.FWP_UINT64, unsigned.type);
            // A 64-bit value does not sit in any; it is read through the pointer, and the signed
            // case checks that -2 keeps its sign.
            Assert.Equal(0x0102030405060708L, Marshal.ReadInt64(unsigned.any));

            UnsafeNativeMethods.FWP_VALUE0 signed = Native(WfpValue.Create(-2L));
            Assert.Equal(DataType.FWP_INT64, signed.type);
            Assert.Equal(-2L, Marshal.ReadInt64(signed.any));

            byte[] array = Enumerable.Range(1, 16).Select(value => (byte)value).ToArray();
            UnsafeNativeMethods.FWP_VALUE0 array16 = Native(WfpValue.CreateByteArray16(array));
            Assert.Equal(DataType.FWP_BYTE_ARRAY16_TYPE, array16.type);
            Assert.Equal(array, Read(array16.any, 16));
        }

        [Fact]
        public void FieldOperatorsWriteTheirFieldMatchTypeAndValue()
        {
            // Every operand joined by & becomes one slot, in the order written. The three Flags
            // tests share one field key, and so do the two Direction tests.
            Condition condition = (Field.SourceIPAddress != IPAddress.Parse("1.2.3.4"))
                & (Field.DestinationIPAddress.In(IPAddress.Parse("10.0.0.0"), 8))
                & (Field.SourcePort != 80)
                & (Field.DestinationPort == 443)
                & (Field.SourceInterfaceIndex == 2u)
                & (Field.DestinationInterfaceIndex != 3u)
                & Field.Flags.HasFlag(ConditionFlag.Loopback)
                & Field.Flags.AllFlags(ConditionFlag.Fragment | ConditionFlag.Reassembled)
                & Field.Flags.NoFlags(ConditionFlag.IPSecSecured)
                & (Field.Direction == Direction.Inbound)
                & (Field.Direction != Direction.Outbound)
                & (Field.IPProtocol != ProtocolType.Icmp);

            UnsafeNativeMethods.FWPM_FILTER_CONDITION0[] slots = Slots(condition);

            // These are the engine's field keys, one per operand; repeated keys belong to the
            // shared Flags and Direction fields.
            Assert.Equal(new[]
            {
                "ae96897e-2e94-4bc9-b313-b27ee80e574d", "2d79133b-b390-45c6-8699-acaceaafed33",
                "a6afef91-3df4-4730-a214-f5426aebf821", "ce6def45-60fb-4a7b-a304-af30a117000e",
                "2311334d-c92d-45bf-9496-edf447820e2d", "35cf6522-4139-45ee-a0d5-67b80949d879",
                "632ce23b-5167-435c-86d7-e903684aa80c", "632ce23b-5167-435c-86d7-e903684aa80c",
                "632ce23b-5167-435c-86d7-e903684aa80c", "8784c146-ca97-44d6-9fd1-19fb1840cbf7",
                "8784c146-ca97-44d6-9fd1-19fb1840cbf7", "3971ef2b-623e-4f9a-8cb1-6e79b806b9a7",
            }.Select(key => new Guid(key)), slots.Select(slot => slot.fieldKey));
            // HasFlag, AllFlags and NoFlags map to FLAGS_ANY_SET, FLAGS_ALL_SET and
            // FLAGS_NONE_SET; In writes EQUAL with an address-and-mask value.
            Assert.Equal(new[]
            {
                NativeMatch.FWP_MATCH_NOT_EQUAL, NativeMatch.FWP_MATCH_EQUAL, NativeMatch.FWP_MATCH_NOT_EQUAL,
                NativeMatch.FWP_MATCH_EQUAL, NativeMatch.FWP_MATCH_EQUAL, NativeMatch.FWP_MATCH_NOT_EQUAL,
                NativeMatch.FWP_MATCH_FLAGS_ANY_SET, NativeMatch.FWP_MATCH_FLAGS_ALL_SET, NativeMatch.FWP_MATCH_FLAGS_NONE_SET,
                NativeMatch.FWP_MATCH_EQUAL, NativeMatch.FWP_MATCH_NOT_EQUAL, NativeMatch.FWP_MATCH_NOT_EQUAL,
            }, slots.Select(slot => slot.matchType).ToArray());
            // Ports are written as UINT16, the protocol as UINT8, and the interface indexes, flags
            // and direction as UINT32; only the In range uses V4_ADDR_MASK.
            Assert.Equal(new[]
            {
                DataType.FWP_UINT32, DataType.FWP_V4_ADDR_MASK, DataType.FWP_UINT16, DataType.FWP_UINT16,
                DataType.FWP_UINT32, DataType.FWP_UINT32, DataType.FWP_UINT32, DataType.FWP_UINT32,
                DataType.FWP_UINT32, DataType.FWP_UINT32, DataType.FWP_UINT32, DataType.FWP_UINT8,
            }, slots.Select(slot => slot.conditionValue.type).ToArray());
            Assert.Equal(new long[] { 0x01020304, 80, 443, 2, 3, 0x1, 0x420, 0x2, 1, 0, 1 },
                slots.Where((slot, index) => index != 1).Select(slot => slot.conditionValue.any.ToInt64()));
        }

        [Fact]
        public void AConjunctionOfConjunctionsWritesOneSlotPerMemberInOrder()
        {
            Condition first = Field.LocalPort == 1;
            Condition second = Field.RemotePort == 2;
            Condition third = Field.InterfaceIndex == 3u;
            Condition fourth = Field.Direction == Direction.Inbound;

            // Nested conjunctions are flattened, so (a & b) & (c & d) gives four slots a, b, c, d
            // rather than nested groups.
            UnsafeNativeMethods.FWPM_FILTER_CONDITION0[] slots = Slots((first & second) & (third & fourth));

            Assert.Equal(new long[] { 1, 2, 3, 1 }, slots.Select(slot => slot.conditionValue.any.ToInt64()));
            Assert.Equal(new[] { Field.LocalPort.FieldKey, Field.RemotePort.FieldKey, Field.InterfaceIndex.FieldKey, Field.Direction.FieldKey },
                slots.Select(slot => slot.fieldKey));
        }

        [Fact]
        public void FilterWeightTakesOnlyTheValuesThatItMakes()
        {
            // Range refuses 16, so a range weight must lie within 0..15. The builder and the
            // Filter.Weight setter refuse the same value given as a byte.
            Assert.Throws<ArgumentOutOfRangeException>(() => FilterWeight.Range(16));
            Assert.Throws<ArgumentOutOfRangeException>(() => FilterBuilder.Create().WithWeight((byte)16));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Filter { Weight = WfpValue.Create((byte)16) });
            // A UINT32 weight is refused whatever its value, and an INT64 weight is refused within
            // the builder chain.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Filter { Weight = WfpValue.Create(5u) });
            Assert.Throws<ArgumentOutOfRangeException>(() => FilterBuilder.Create().WithRemotePortCondition(1).WithWeight(WfpValue.Create(-1L)).Build());

            // Each maker gives its own type: Automatic writes EMPTY, Range writes UINT8 and
            // Effective writes UINT64.
            Assert.Equal(DataType.FWP_EMPTY, Native(new Filter { Weight = FilterWeight.Automatic() }.Weight).type);
            Assert.Equal(DataType.FWP_UINT8, Native(new Filter { Weight = FilterWeight.Range(15) }.Weight).type);
            Assert.Equal(DataType.FWP_UINT64, Native(new Filter { Weight = FilterWeight.Effective(1L << 40) }.Weight).type);
        }

        [Fact]
        public void LayersMapToTheEnginesLayerKeysByPosition()
        {
            // Layer members map by position to the engine's layer keys; Layer.None maps to
            // Guid.Empty.
            Assert.Equal(Guid.Empty, UnsafeNativeMethods.GetLayerGuid(Layer.None));
            Assert.Equal(new Guid("c86fd1bf-21cd-497e-a0bb-17425c885c58"), UnsafeNativeMethods.GetLayerGuid(Layer.InboundIPPacketV4));
            Assert.Equal(new Guid("af52d8ec-cb2d-44e5-ad92-f8dc38d2eb29"), UnsafeNativeMethods.GetLayerGuid(Layer.StreamPacketV4));
            Assert.Equal(new Guid("f52032cb-991c-46e7-971d-2601459a91ca"), UnsafeNativeMethods.GetLayerGuid(Layer.InboundIPPacketV6));
            Assert.Equal(new Guid("4aa226e9-9020-45fb-956a-c0249d841195"), UnsafeNativeMethods.GetLayerGuid(Layer.KmAuthorization));
        }
    }
}
