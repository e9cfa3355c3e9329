/*
 * Holds the P/Invoke layer between the managed WFP wrapper and fwpuclnt.dll: constants, condition
 * and layer keys, the enums and structures in their native layouts, and the entry points. Managed
 * code fills FWPM_SESSION0, FWPM_PROVIDER0, FWPM_SUBLAYER0 and FWPM_FILTER0 values and passes them
 * by reference to the matching open or add call, the add calls taking the engine handle that
 * FwpmEngineOpen0 returns. Each structure's field order and types must match the SDK, since the
 * engine reads fields by offset and one wrong field shifts all that follow. Layer values reach the
 * engine as keys through GetLayerGuid.
 */
using System;
using System.Runtime.InteropServices;
using Foundation.Common.Interop;
using Foundation.Interop.Memory;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Declarations of the Windows Filtering Platform management API (fwpuclnt.dll), with the layouts, values and
    /// keys of the Windows SDK (fwpmu.h, fwpmtypes.h, fwptypes.h).
    /// </summary>
    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// Every import below loads from this library, the WFP management client of Windows.
        /// </summary>
        private const string Fwpuclnt = "fwpuclnt.dll";

        /// <summary>
        /// Values for FWPM_ACTION0.type; both set the 0x1000 bit that the SDK defines as
        /// FWP_ACTION_FLAG_TERMINATING.
        /// </summary>
        internal const uint FWP_ACTION_BLOCK = 0x00001001;
        internal const uint FWP_ACTION_PERMIT = 0x00001002;
        /// <summary>
        /// Session flag: WFP deletes the objects added through a dynamic session when that session
        /// ends.
        /// </summary>
        internal const uint FWPM_SESSION_FLAG_DYNAMIC = 0x00000001;
        /// <summary>
        /// Passed as the authentication service so the RPC runtime uses its default.
        /// </summary>
        internal const uint RPC_C_AUTHN_DEFAULT = 0xFFFFFFFF;

        /// <summary>
        /// Field keys for FWPM_FILTER_CONDITION0.fieldKey, each the value of the SDK constant of
        /// the same name.
        /// </summary>
        internal static readonly Guid FWPM_CONDITION_IP_LOCAL_ADDRESS = new Guid("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
        internal static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        internal static readonly Guid FWPM_CONDITION_IP_SOURCE_ADDRESS = new Guid("ae96897e-2e94-4bc9-b313-b27ee80e574d");
        internal static readonly Guid FWPM_CONDITION_IP_DESTINATION_ADDRESS = new Guid("2d79133b-b390-45c6-8699-acaceaafed33");
        internal static readonly Guid FWPM_CONDITION_IP_LOCAL_PORT = new Guid("0c1ba1af-5765-453f-af22-a8f791ac775b");
        internal static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new Guid("c35a604d-d22b-4e1a-91b4-68f674ee674b");
        internal static readonly Guid FWPM_CONDITION_IP_SOURCE_PORT = new Guid("a6afef91-3df4-4730-a214-f5426aebf821");
        internal static readonly Guid FWPM_CONDITION_IP_DESTINATION_PORT = new Guid("ce6def45-60fb-4a7b-a304-af30a117000e");
        internal static readonly Guid FWPM_CONDITION_INTERFACE_INDEX = new Guid("667fd755-d695-434a-8af5-d3835a1259bc");
        internal static readonly Guid FWPM_CONDITION_SOURCE_INTERFACE_INDEX = new Guid("2311334d-c92d-45bf-9496-edf447820e2d");
        internal static readonly Guid FWPM_CONDITION_DESTINATION_INTERFACE_INDEX = new Guid("35cf6522-4139-45ee-a0d5-67b80949d879");
        /// <summary>
        /// Holds a set of flag bits, which the FWP_MATCH_FLAGS_* match types test.
        /// </summary>
        internal static readonly Guid FWPM_CONDITION_FLAGS = new Guid("632ce23b-5167-435c-86d7-e903684aa80c");
        internal static readonly Guid FWPM_CONDITION_DIRECTION = new Guid("8784c146-ca97-44d6-9fd1-19fb1840cbf7");
        internal static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new Guid("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
        /// <summary>
        /// Matched against the byte blob that FwpmGetAppIdFromFileName0 produces for an executable
        /// path, not against the path string itself.
        /// </summary>
        internal static readonly Guid FWPM_CONDITION_ALE_APP_ID = new Guid("d78e1e87-8644-4ea5-9437-d809ecefc971");

        /// <summary>
        /// The layer keys, in the order of the <see cref="Layer"/> values; None is the empty key.
        /// </summary>
        private static readonly Guid[] LayerKeys =
        {
            Guid.Empty,
            new Guid("c86fd1bf-21cd-497e-a0bb-17425c885c58"), // FWPM_LAYER_INBOUND_IPPACKET_V4
            new Guid("b5a230d0-a8c0-44f2-916e-991b53ded1f7"), // FWPM_LAYER_INBOUND_IPPACKET_V4_DISCARD
            new Guid("1e5c9fae-8a84-4135-a331-950b54229ecd"), // FWPM_LAYER_OUTBOUND_IPPACKET_V4
            new Guid("08e4bcb5-b647-48f3-953c-e5ddbd03937e"), // FWPM_LAYER_OUTBOUND_IPPACKET_V4_DISCARD
            new Guid("a82acc24-4ee1-4ee1-b465-fd1d25cb10a4"), // FWPM_LAYER_IPFORWARD_V4
            new Guid("9e9ea773-2fae-4210-8f17-34129ef369eb"), // FWPM_LAYER_IPFORWARD_V4_DISCARD
            new Guid("5926dfc8-e3cf-4426-a283-dc393f5d0f9d"), // FWPM_LAYER_INBOUND_TRANSPORT_V4
            new Guid("ac4a9833-f69d-4648-b261-6dc84835ef39"), // FWPM_LAYER_INBOUND_TRANSPORT_V4_DISCARD
            new Guid("09e61aea-d214-46e2-9b21-b26b0b2f28c8"), // FWPM_LAYER_OUTBOUND_TRANSPORT_V4
            new Guid("c5f10551-bdb0-43d7-a313-50e211f4d68a"), // FWPM_LAYER_OUTBOUND_TRANSPORT_V4_DISCARD
            new Guid("3b89653c-c170-49e4-b1cd-e0eeeee19a3e"), // FWPM_LAYER_STREAM_V4
            new Guid("25c4c2c2-25ff-4352-82f9-c54a4a4726dc"), // FWPM_LAYER_STREAM_V4_DISCARD
            new Guid("3d08bf4e-45f6-4930-a922-417098e20027"), // FWPM_LAYER_DATAGRAM_DATA_V4
            new Guid("18e330c6-7248-4e52-aaab-472ed67704fd"), // FWPM_LAYER_DATAGRAM_DATA_V4_DISCARD
            new Guid("61499990-3cb6-4e84-b950-53b94b6964f3"), // FWPM_LAYER_INBOUND_ICMP_ERROR_V4
            new Guid("a6b17075-ebaf-4053-a4e7-213c8121ede5"), // FWPM_LAYER_INBOUND_ICMP_ERROR_V4_DISCARD
            new Guid("41390100-564c-4b32-bc1d-718048354d7c"), // FWPM_LAYER_OUTBOUND_ICMP_ERROR_V4
            new Guid("b3598d36-0561-4588-a6bf-e955e3f6264b"), // FWPM_LAYER_OUTBOUND_ICMP_ERROR_V4_DISCARD
            new Guid("1247d66d-0b60-4a15-8d44-7155d0f53a0c"), // FWPM_LAYER_ALE_RESOURCE_ASSIGNMENT_V4
            new Guid("0b5812a2-c3ff-4eca-b88d-c79e20ac6322"), // FWPM_LAYER_ALE_RESOURCE_ASSIGNMENT_V4_DISCARD
            new Guid("88bb5dad-76d7-4227-9c71-df0a3ed7be7e"), // FWPM_LAYER_ALE_AUTH_LISTEN_V4
            new Guid("371dfada-9f26-45fd-b4eb-c29eb212893f"), // FWPM_LAYER_ALE_AUTH_LISTEN_V4_DISCARD
            new Guid("e1cd9fe7-f4b5-4273-96c0-592e487b8650"), // FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4
            new Guid("9eeaa99b-bd22-4227-919f-0073c63357b1"), // FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4_DISCARD
            new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82"), // FWPM_LAYER_ALE_AUTH_CONNECT_V4
            new Guid("d632a801-f5ba-4ad6-96e3-607017d9836a"), // FWPM_LAYER_ALE_AUTH_CONNECT_V4_DISCARD
            new Guid("af80470a-5596-4c13-9992-539e6fe57967"), // FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4
            new Guid("146ae4a9-a1d2-4d43-a31a-4c42682b8e4f"), // FWPM_LAYER_ALE_FLOW_ESTABLISHED_V4_DISCARD
            new Guid("0c2aa681-905b-4ccd-a467-4dd811d07b7b"), // FWPM_LAYER_NAME_RESOLUTION_CACHE_V4
            new Guid("74365cce-ccb0-401a-bfc1-b89934ad7e15"), // FWPM_LAYER_ALE_RESOURCE_RELEASE_V4
            new Guid("b4766427-e2a2-467a-bd7e-dbcd1bd85a09"), // FWPM_LAYER_ALE_ENDPOINT_CLOSURE_V4
            new Guid("c6e63c8c-b784-4562-aa7d-0a67cfcaf9a3"), // FWPM_LAYER_ALE_CONNECT_REDIRECT_V4
            new Guid("66978cad-c704-42ac-86ac-7c1a231bd253"), // FWPM_LAYER_ALE_BIND_REDIRECT_V4
            new Guid("af52d8ec-cb2d-44e5-ad92-f8dc38d2eb29"), // FWPM_LAYER_STREAM_PACKET_V4
            new Guid("f52032cb-991c-46e7-971d-2601459a91ca"), // FWPM_LAYER_INBOUND_IPPACKET_V6
            new Guid("bb24c279-93b4-47a2-83ad-ae1698b50885"), // FWPM_LAYER_INBOUND_IPPACKET_V6_DISCARD
            new Guid("a3b3ab6b-3564-488c-9117-f34e82142763"), // FWPM_LAYER_OUTBOUND_IPPACKET_V6
            new Guid("9513d7c4-a934-49dc-91a7-6ccb80cc02e3"), // FWPM_LAYER_OUTBOUND_IPPACKET_V6_DISCARD
            new Guid("7b964818-19c7-493a-b71f-832c3684d28c"), // FWPM_LAYER_IPFORWARD_V6
            new Guid("31524a5d-1dfe-472f-bb93-518ee945d8a2"), // FWPM_LAYER_IPFORWARD_V6_DISCARD
            new Guid("634a869f-fc23-4b90-b0c1-bf620a36ae6f"), // FWPM_LAYER_INBOUND_TRANSPORT_V6
            new Guid("2a6ff955-3b2b-49d2-9848-ad9d72dcaab7"), // FWPM_LAYER_INBOUND_TRANSPORT_V6_DISCARD
            new Guid("e1735bde-013f-4655-b351-a49e15762df0"), // FWPM_LAYER_OUTBOUND_TRANSPORT_V6
            new Guid("f433df69-ccbd-482e-b9b2-57165658c3b3"), // FWPM_LAYER_OUTBOUND_TRANSPORT_V6_DISCARD
            new Guid("47c9137a-7ec4-46b3-b6e4-48e926b1eda4"), // FWPM_LAYER_STREAM_V6
            new Guid("10a59fc7-b628-4c41-9eb8-cf37d55103cf"), // FWPM_LAYER_STREAM_V6_DISCARD
            new Guid("fa45fe2f-3cba-4427-87fc-57b9a4b10d00"), // FWPM_LAYER_DATAGRAM_DATA_V6
            new Guid("09d1dfe1-9b86-4a42-be9d-8c315b92a5d0"), // FWPM_LAYER_DATAGRAM_DATA_V6_DISCARD
            new Guid("65f9bdff-3b2d-4e5d-b8c6-c720651fe898"), // FWPM_LAYER_INBOUND_ICMP_ERROR_V6
            new Guid("a6e7ccc0-08fb-468d-a472-9771d5595e09"), // FWPM_LAYER_INBOUND_ICMP_ERROR_V6_DISCARD
            new Guid("7fb03b60-7b8d-4dfa-badd-980176fc4e12"), // FWPM_LAYER_OUTBOUND_ICMP_ERROR_V6
            new Guid("65f2e647-8d0c-4f47-b19b-33a4d3f1357c"), // FWPM_LAYER_OUTBOUND_ICMP_ERROR_V6_DISCARD
            new Guid("55a650e1-5f0a-4eca-a653-88f53b26aa8c"), // FWPM_LAYER_ALE_RESOURCE_ASSIGNMENT_V6
            new Guid("cbc998bb-c51f-4c1a-bb4f-9775fcacab2f"), // FWPM_LAYER_ALE_RESOURCE_ASSIGNMENT_V6_DISCARD
            new Guid("7ac9de24-17dd-4814-b4bd-a9fbc95a321b"), // FWPM_LAYER_ALE_AUTH_LISTEN_V6
            new Guid("60703b07-63c8-48e9-ada3-12b1af40a617"), // FWPM_LAYER_ALE_AUTH_LISTEN_V6_DISCARD
            new Guid("a3b42c97-9f04-4672-b87e-cee9c483257f"), // FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
            new Guid("89455b97-dbe1-453f-a224-13da895af396"), // FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6_DISCARD
            new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"), // FWPM_LAYER_ALE_AUTH_CONNECT_V6
            new Guid("c97bc3b8-c9a3-4e33-8695-8e17aad4de09"), // FWPM_LAYER_ALE_AUTH_CONNECT_V6_DISCARD
            new Guid("7021d2b3-dfa4-406e-afeb-6afaf7e70efd"), // FWPM_LAYER_ALE_FLOW_ESTABLISHED_V6
            new Guid("46928636-bbca-4b76-941d-0fa7f5d7d372"), // FWPM_LAYER_ALE_FLOW_ESTABLISHED_V6_DISCARD
            new Guid("92d592fa-6b01-434a-9dea-d1e96ea97da9"), // FWPM_LAYER_NAME_RESOLUTION_CACHE_V6
            new Guid("f4e5ce80-edcc-4e13-8a2f-b91454bb057b"), // FWPM_LAYER_ALE_RESOURCE_RELEASE_V6
            new Guid("bb536ccd-4755-4ba9-9ff7-f9edf8699c7b"), // FWPM_LAYER_ALE_ENDPOINT_CLOSURE_V6
            new Guid("587e54a7-8046-42ba-a0aa-b716250fc7fd"), // FWPM_LAYER_ALE_CONNECT_REDIRECT_V6
            new Guid("bef02c9c-606b-4536-8c26-1c2fc7b631d4"), // FWPM_LAYER_ALE_BIND_REDIRECT_V6
            new Guid("779a8ca3-f099-468f-b5d4-83535c461c02"), // FWPM_LAYER_STREAM_PACKET_V6
            new Guid("4aa226e9-9020-45fb-956a-c0249d841195"), // FWPM_LAYER_KM_AUTHORIZATION
        };

        /// <summary>
        /// Indexes LayerKeys with the enum's integer value, so the Layer enum must list its members
        /// in the array's exact order: a Layer whose value is 25 gets the key commented
        /// FWPM_LAYER_ALE_AUTH_CONNECT_V4. The array has 70 entries, so a value outside 0 to 69
        /// throws IndexOutOfRangeException.
        /// </summary>
        internal static Guid GetLayerGuid(Layer layer)
        {
            return LayerKeys[(int)layer];
        }

        /// <summary>
        /// Tags which union member of an FWP_VALUE0 is in use; the numbers follow the SDK's
        /// FWP_DATA_TYPE.
        /// </summary>
        internal enum FWP_DATA_TYPE
        {
            FWP_EMPTY = 0,
            FWP_UINT8 = 1,
            FWP_UINT16 = 2,
            FWP_UINT32 = 3,
            FWP_UINT64 = 4,
            FWP_INT8 = 5,
            FWP_INT16 = 6,
            FWP_INT32 = 7,
            FWP_INT64 = 8,
            FWP_FLOAT = 9,
            FWP_DOUBLE = 10,
            FWP_BYTE_ARRAY16_TYPE = 11,
            FWP_BYTE_BLOB_TYPE = 12,
            FWP_SID = 13,
            FWP_SECURITY_DESCRIPTOR_TYPE = 14,
            FWP_TOKEN_INFORMATION_TYPE = 15,
            FWP_TOKEN_ACCESS_INFORMATION_TYPE = 16,
            FWP_UNICODE_STRING_TYPE = 17,
            FWP_BYTE_ARRAY6_TYPE = 18,
            FWP_BITMAP_INDEX_TYPE = 19,
            FWP_BITMAP_ARRAY64_TYPE = 20,
            FWP_SINGLE_DATA_TYPE_MAX = 255,
            FWP_V4_ADDR_MASK = 256,
            FWP_V6_ADDR_MASK = 257,
            FWP_RANGE_TYPE = 258,
            FWP_DATA_TYPE_MAX = 259,
        }

        /// <summary>
        /// How a condition compares the traffic's field with its value; the numbers follow the SDK,
        /// and FWP_MATCH_TYPE_MAX is a bound, not a usable match.
        /// </summary>
        internal enum FWP_MATCH_TYPE
        {
            FWP_MATCH_EQUAL = 0,
            FWP_MATCH_GREATER = 1,
            FWP_MATCH_LESS = 2,
            FWP_MATCH_GREATER_OR_EQUAL = 3,
            FWP_MATCH_LESS_OR_EQUAL = 4,
            FWP_MATCH_RANGE = 5,
            FWP_MATCH_FLAGS_ALL_SET = 6,
            FWP_MATCH_FLAGS_ANY_SET = 7,
            FWP_MATCH_FLAGS_NONE_SET = 8,
            FWP_MATCH_EQUAL_CASE_INSENSITIVE = 9,
            FWP_MATCH_NOT_EQUAL = 10,
            FWP_MATCH_PREFIX = 11,
            FWP_MATCH_NOT_PREFIX = 12,
            FWP_MATCH_TYPE_MAX = 13,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct FWPM_DISPLAY_DATA0
        {
            /// <summary>
            /// With CharSet.Unicode these strings marshal as pointers to null-terminated UTF-16
            /// text, the wchar_t* fields of the native struct.
            /// </summary>
            public string name;
            public string description;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FWP_BYTE_BLOB
        {
            /// <summary>
            /// Byte count of the buffer that data points at.
            /// </summary>
            public uint size;
            public IntPtr data;
        }

        /// <summary>
        /// The union holds values of up to 32 bits itself and points at larger ones; both forms are the pointer-sized
        /// <see cref="any"/>.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FWP_VALUE0
        {
            /// <summary>
            /// On 64-bit the 4-byte type is followed by 4 bytes of padding so that any starts on an
            /// 8-byte boundary, making the struct 16 bytes as in the SDK.
            /// </summary>
            public FWP_DATA_TYPE type;
            public IntPtr any;
        }

        /// <summary>
        /// A class rather than a struct, so passing a null reference to FwpmEngineOpen0 sends a
        /// null pointer for authIdentity.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal sealed class SEC_WINNT_AUTH_IDENTITY_W
        {
            public string User;
            /// <summary>
            /// Each length counts the characters of the string before it; Flags tells the RPC layer
            /// which character set the strings use.
            /// </summary>
            public uint UserLength;
            public string Domain;
            public uint DomainLength;
            public string Password;
            public uint PasswordLength;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct FWPM_SESSION0
        {
            public Guid sessionKey;
            public FWPM_DISPLAY_DATA0 displayData;
            /// <summary>
            /// A bit set; FWPM_SESSION_FLAG_DYNAMIC above is one of its bits.
            /// </summary>
            public uint flags;
            /// <summary>
            /// Milliseconds a transaction waits for the engine; zero asks for the engine's default.
            /// </summary>
            public uint txnWaitTimeoutInMSec;
            public uint processId;
            public IntPtr sid;
            public string username;
            /// <summary>
            /// A native BOOL: 4 bytes, nonzero for true.
            /// </summary>
            public int kernelMode;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct FWPM_PROVIDER0
        {
            /// <summary>
            /// Unlike the sub-layer and filter structs, which point at their provider's key, the
            /// provider's own key sits inline here.
            /// </summary>
            public Guid providerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public FWP_BYTE_BLOB providerData;
            public string serviceName;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FWPM_SUBLAYER0
        {
            public Guid subLayerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            /// <summary>
            /// Fills the slot where the native struct has a pointer to the owning provider's GUID;
            /// pinning keeps the bytes it points at from moving while the engine reads them.
            /// </summary>
            public PinnedPrimitiveArray<byte> providerKey;
            public FWP_BYTE_BLOB providerData;
            /// <summary>
            /// Orders sub-layers within a layer: one with a higher weight is evaluated first.
            /// </summary>
            public ushort weight;
        }

        /// <summary>
        /// The action's filter type and callout key share one union.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FWPM_ACTION0
        {
            /// <summary>
            /// FWP_ACTION_BLOCK or FWP_ACTION_PERMIT from above.
            /// </summary>
            public uint type;
            /// <summary>
            /// The 16-byte union makes the struct 20 bytes, 4 for type plus the GUID, which matters
            /// for the alignment of the context after it in FWPM_FILTER0.
            /// </summary>
            public Guid filterType;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FWPM_FILTER_CONDITION0
        {
            /// <summary>
            /// One of the FWPM_CONDITION_* keys above.
            /// </summary>
            public Guid fieldKey;
            public FWP_MATCH_TYPE matchType;
            /// <summary>
            /// For FWP_RANGE_TYPE the any member points at a low and high pair, and for
            /// FWP_V4_ADDR_MASK at an address and mask.
            /// </summary>
            public FWP_VALUE0 conditionValue;
        }

        /// <summary>
        /// The union of a 64-bit raw context and a provider context key, aligned as the UINT64.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct FWPM_FILTER0_CONTEXT
        {
            /// <summary>
            /// Both members start at offset 0, so the union is 16 bytes; the ulong gives it 8-byte
            /// alignment, so after the 20-byte FWPM_ACTION0 the marshaler pads where needed so that
            /// context starts on an 8-byte boundary, as the native compiler does.
            /// </summary>
            [FieldOffset(0)] public ulong rawContext;
            [FieldOffset(0)] public Guid providerContextKey;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FWPM_FILTER0
        {
            public Guid filterKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public PinnedPrimitiveArray<byte> providerKey;
            public FWP_BYTE_BLOB providerData;
            public Guid layerKey;
            public Guid subLayerKey;
            /// <summary>
            /// A typed weight: FWP_EMPTY lets the engine choose, FWP_UINT8 names a weight range,
            /// and FWP_UINT64, reached through the pointer, gives an exact weight.
            /// </summary>
            public FWP_VALUE0 weight;
            /// <summary>
            /// Number of FWPM_FILTER_CONDITION0 elements laid out back to back at filterCondition;
            /// with zero conditions the filter matches all traffic at its layer.
            /// </summary>
            public uint numFilterConditions;
            public IntPtr filterCondition;
            public FWPM_ACTION0 action;
            public FWPM_FILTER0_CONTEXT context;
            public IntPtr reserved;
            /// <summary>
            /// filterId and effectiveWeight are set by the engine; on add the new id comes back
            /// through FwpmFilterAdd0's out parameter.
            /// </summary>
            public ulong filterId;
            public FWP_VALUE0 effectiveWeight;
        }

        /// <summary>
        /// A null serverName and a null authIdentity open the local engine with default
        /// credentials; RPC_C_AUTHN_DEFAULT goes in authnService.
        /// </summary>
        [DllImport(Fwpuclnt, CharSet = CharSet.Unicode)]
        internal static extern Win32Error FwpmEngineOpen0(string serverName, uint authnService, SEC_WINNT_AUTH_IDENTITY_W authIdentity, [In] ref FWPM_SESSION0 session, out FwpmEngineHandle engineHandle);

        /// <summary>
        /// Takes a raw IntPtr rather than an FwpmEngineHandle, so it can be called with a handle's
        /// underlying value.
        /// </summary>
        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmEngineClose0(IntPtr engineHandle);

        /// <summary>
        /// sd is an optional security descriptor; a null array passes a null pointer and the engine
        /// applies its default, as in the sub-layer and filter add calls below.
        /// </summary>
        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmProviderAdd0(FwpmEngineHandle engineHandle, [In] ref FWPM_PROVIDER0 provider, byte[] sd);

        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmSubLayerAdd0(FwpmEngineHandle engineHandle, [In] ref FWPM_SUBLAYER0 subLayer, byte[] sd);

        /// <summary>
        /// The engine's runtime id for the new filter comes back in id.
        /// </summary>
        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmFilterAdd0(FwpmEngineHandle engineHandle, [In] ref FWPM_FILTER0 filter, byte[] sd, out ulong id);

        /// <summary>
        /// The ref Guid passes a pointer to the key, matching the native const GUID* parameter.
        /// </summary>
        [DllImport(Fwpuclnt)]
        internal static extern Win32Error FwpmFilterDeleteByKey0(FwpmEngineHandle engineHandle, [In] ref Guid key);

        /// <summary>
        /// The engine allocates the app id blob and returns it through FwpmMemory; that allocation
        /// is released with FwpmFreeMemory0.
        /// </summary>
        [DllImport(Fwpuclnt, CharSet = CharSet.Unicode)]
        internal static extern Win32Error FwpmGetAppIdFromFileName0(string fileName, out FwpmMemory appId);

        /// <summary>
        /// Takes the address of the pointer: it frees the engine allocation and sets the caller's
        /// pointer to null.
        /// </summary>
        [DllImport(Fwpuclnt)]
        internal static extern void FwpmFreeMemory0(ref IntPtr p);
    }
}
