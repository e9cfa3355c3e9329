/*
 * Enumerations describing Windows Filtering Platform filter settings from the managed side: the
 * layer a filter attaches to, condition flag bits, traffic direction, how a condition value is
 * compared, and whether a matching filter blocks or permits. They carry no behavior. Layer,
 * Direction, MatchType and FilterAction each have a member equal to zero, so an unset field of
 * those types reads as None, Outbound, Equal or Block.
 */
using System;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Values run without gaps: IPv4 layers take 1 to 34 and their IPv6 counterparts take 35 to 68
    /// in the same order, so a V6 member equals its V4 member plus 34, for example
    /// InboundIPPacketV4 1 and InboundIPPacketV6 35.
    /// </summary>
    public enum Layer
    {
        None = 0,

        InboundIPPacketV4 = 1,
        InboundIPPacketV4Discard = 2,
        OutboundIPPacketV4 = 3,
        OutboundIPPacketV4Discard = 4,
        IPForwardV4 = 5,
        IPForwardV4Discard = 6,
        InboundTransportV4 = 7,
        InboundTransportV4Discard = 8,
        OutboundTransportV4 = 9,
        OutboundTransportV4Discard = 10,
        StreamV4 = 11,
        StreamV4Discard = 12,
        DatagramDataV4 = 13,
        DatagramDataV4Discard = 14,
        InboundICMPErrorV4 = 15,
        InboundICMPErrorV4Discard = 16,
        OutboundICMPErrorV4 = 17,
        OutboundICMPErrorV4Discard = 18,
        AleResourceAssignmentV4 = 19,
        AleResourceAssignmentV4Discard = 20,
        AleAuthListenV4 = 21,
        AleAuthListenV4Discard = 22,
        AleAuthRecvAcceptV4 = 23,
        AleAuthRecvAcceptV4Discard = 24,
        AleAuthConnectV4 = 25,
        AleAuthConnectV4Discard = 26,
        AleFlowEstablishedV4 = 27,
        AleFlowEstablishedV4Discard = 28,
        NameResolutionCacheV4 = 29,
        AleResourceReleaseV4 = 30,
        AleEndpointClosureV4 = 31,
        AleConnectRedirectV4 = 32,
        AleBindRedirectV4 = 33,
        StreamPacketV4 = 34,

        InboundIPPacketV6 = 35,
        InboundIPPacketV6Discard = 36,
        OutboundIPPacketV6 = 37,
        OutboundIPPacketV6Discard = 38,
        IPForwardV6 = 39,
        IPForwardV6Discard = 40,
        InboundTransportV6 = 41,
        InboundTransportV6Discard = 42,
        OutboundTransportV6 = 43,
        OutboundTransportV6Discard = 44,
        StreamV6 = 45,
        StreamV6Discard = 46,
        DatagramDataV6 = 47,
        DatagramDataV6Discard = 48,
        InboundICMPErrorV6 = 49,
        InboundICMPErrorV6Discard = 50,
        OutboundICMPErrorV6 = 51,
        OutboundICMPErrorV6Discard = 52,
        AleResourceAssignmentV6 = 53,
        AleResourceAssignmentV6Discard = 54,
        AleAuthListenV6 = 55,
        AleAuthListenV6Discard = 56,
        AleAuthRecvAcceptV6 = 57,
        AleAuthRecvAcceptV6Discard = 58,
        AleAuthConnectV6 = 59,
        AleAuthConnectV6Discard = 60,
        AleFlowEstablishedV6 = 61,
        AleFlowEstablishedV6Discard = 62,
        NameResolutionCacheV6 = 63,
        AleResourceReleaseV6 = 64,
        AleEndpointClosureV6 = 65,
        AleConnectRedirectV6 = 66,
        AleBindRedirectV6 = 67,
        StreamPacketV6 = 68,

        /// <summary>
        /// KmAuthorization follows both address-family blocks and has no V4 or V6 form.
        /// </summary>
        KmAuthorization = 69
    }

    /// <summary>
    /// Members combine with bitwise OR, so Loopback | Fragment gives 0x21; bits 0x800 through
    /// 0x2000 have no member, and there is no zero member.
    /// </summary>
    [Flags]
    public enum ConditionFlag
    {
        Loopback = 0x00000001,
        IPSecSecured = 0x00000002,
        Reauthorize = 0x00000004,
        WildcardBind = 0x00000008,
        RawEndpoint = 0x00000010,
        Fragment = 0x00000020,
        FragmentGroup = 0x00000040,
        IPSecNattReclassify = 0x00000080,
        RequiresAleClassify = 0x00000100,
        ImplicitBind = 0x00000200,
        Reassembled = 0x00000400,
        NameAppSpecified = 0x00004000,
        Promiscuous = 0x00008000,
        AuthFw = 0x00010000,
        Reclassify = 0x00020000,
        OutboundPassThru = 0x00040000,
        InboundPassThru = 0x00080000,
        ConnectionRedirected = 0x00100000,
    }

    public enum Direction
    {
        Outbound = 0,
        Inbound = 1,
    }

    public enum MatchType
    {
        Equal = 0,
        /// <summary>
        /// Members after Equal take implicit consecutive values, so Range is 5 and NotEqual is 10;
        /// inserting a member in the middle shifts every later value.
        /// </summary>
        Greater,
        Less,
        GreaterOrEqual,
        LessOrEqual,
        Range,
        AllFlags,
        AnyFlag,
        NoFlags,
        EqualCaseInsensitive,
        NotEqual,
    }

    /// <summary>
    /// Filter action types.
    /// </summary>
    public enum FilterAction
    {
        /// <summary>
        /// Block is zero, so a FilterAction left at its default blocks.
        /// </summary>
        Block = 0,
        Permit,
    }
}
