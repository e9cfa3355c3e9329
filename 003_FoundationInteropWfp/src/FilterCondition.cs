/*
 * Turns typed condition fields into WFP filter conditions and lays them out as native
 * FWPM_FILTER_CONDITION0 arrays. Each Field subclass holds a condition GUID and offers operators
 * or methods that pair a MatchType with a WfpValue in a MatchCondition. The & operator merges
 * conditions into one flat ConjunctionCondition. When a filter is added, CreateConditionPtr
 * allocates a native buffer with one slot per condition, and each MatchCondition fills its slot
 * through CreateCondition. The caller must dispose the returned buffer, as Session.AddFilter does
 * in a finally block. Disposing a condition passes disposal on to the WfpValue objects it holds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// The Field class represents a filter condition field, such as remote IP address, local port, ALE application id.
    /// Use static properties of Field class, combined with MatchCondition construction, to define the Condition to be used in filters.
    /// In addition, you can also use &amp; operator to join multiple conditions to a complex condition.
    /// </summary>
    public abstract class Field
    {
        protected Field(Guid fieldKey)
        {
            FieldKey = fieldKey;
        }

        /// <summary>
        /// MatchCondition.CreateCondition copies this GUID into the native fieldKey. It is what
        /// tells WFP which packet property the condition tests.
        /// </summary>
        internal Guid FieldKey { get; }

        /// <summary>
        /// Each static field object is created once during type initialization, and every access
        /// returns that same instance. All conditions built on, say, LocalIPAddress therefore carry
        /// the same condition key.
        /// </summary>
        public static IPAddr LocalIPAddress { get; } = new IPAddr(UnsafeNativeMethods.FWPM_CONDITION_IP_LOCAL_ADDRESS);
        public static IPAddr RemoteIPAddress { get; } = new IPAddr(UnsafeNativeMethods.FWPM_CONDITION_IP_REMOTE_ADDRESS);
        public static IPAddr SourceIPAddress { get; } = new IPAddr(UnsafeNativeMethods.FWPM_CONDITION_IP_SOURCE_ADDRESS);
        public static IPAddr DestinationIPAddress { get; } = new IPAddr(UnsafeNativeMethods.FWPM_CONDITION_IP_DESTINATION_ADDRESS);

        public static PortField LocalPort { get; } = new PortField(UnsafeNativeMethods.FWPM_CONDITION_IP_LOCAL_PORT);
        public static PortField RemotePort { get; } = new PortField(UnsafeNativeMethods.FWPM_CONDITION_IP_REMOTE_PORT);
        public static PortField SourcePort { get; } = new PortField(UnsafeNativeMethods.FWPM_CONDITION_IP_SOURCE_PORT);
        public static PortField DestinationPort { get; } = new PortField(UnsafeNativeMethods.FWPM_CONDITION_IP_DESTINATION_PORT);

        public static InterfaceIndexField InterfaceIndex { get; } = new InterfaceIndexField(UnsafeNativeMethods.FWPM_CONDITION_INTERFACE_INDEX);
        public static InterfaceIndexField SourceInterfaceIndex { get; } = new InterfaceIndexField(UnsafeNativeMethods.FWPM_CONDITION_SOURCE_INTERFACE_INDEX);
        public static InterfaceIndexField DestinationInterfaceIndex { get; } = new InterfaceIndexField(UnsafeNativeMethods.FWPM_CONDITION_DESTINATION_INTERFACE_INDEX);

        public static FlagsField Flags { get; } = new FlagsField(UnsafeNativeMethods.FWPM_CONDITION_FLAGS);
        public static DirectionField Direction { get; } = new DirectionField(UnsafeNativeMethods.FWPM_CONDITION_DIRECTION);
        public static IPProtocolField IPProtocol { get; } = new IPProtocolField(UnsafeNativeMethods.FWPM_CONDITION_IP_PROTOCOL);

        public static AppIdField AleAppId { get; } = new AppIdField(UnsafeNativeMethods.FWPM_CONDITION_ALE_APP_ID);
    }

    /// <summary>
    /// Represents a filter condition.
    /// Conditions can be joined with the &amp; operator to build a conjunction of conditions.
    /// </summary>
    public abstract class Condition
    {
        /// <summary>
        /// Fills a single native condition struct. Only single conditions can do this.
        /// ConjunctionCondition throws here because it needs several slots.
        /// </summary>
        internal abstract void CreateCondition(ref UnsafeNativeMethods.FWPM_FILTER_CONDITION0 condition0);

        /// <summary>
        /// Returns a newly allocated native buffer holding every condition this object represents.
        /// Its Count is at least one, because FwpmConditionPtr rejects zero.
        /// </summary>
        internal abstract FwpmConditionPtr CreateConditionPtr();

        /// <summary>
        /// Always builds a new ConjunctionCondition, whose constructor flattens nested
        /// conjunctions. For example, (a &amp; b) &amp; c yields one conjunction with the three
        /// entries [a, b, c] rather than a nested tree.
        /// </summary>
        public static Condition operator &(Condition left, Condition right)
        {
            Annotations.Check.NotNull(left, nameof(left));
            Annotations.Check.NotNull(right, nameof(right));
            return new ConjunctionCondition(left, right);
        }
    }

    /// <summary>
    /// Represents a set of filter conditions that must all be met.
    /// </summary>
    public sealed class ConjunctionCondition : Condition, IDisposable
    {
        /// <summary>
        /// Because only this constructor sets Conditions and it unpacks conjunctions on either
        /// side, the array never holds a ConjunctionCondition. This matters because
        /// CreateConditionPtr calls CreateCondition on each entry, and that would throw for a
        /// conjunction. The order is the left operand's entries followed by the right operand's.
        /// </summary>
        public ConjunctionCondition(Condition left, Condition right)
        {
            List<Condition> conditions = new List<Condition>();

            ConjunctionCondition leftConjunction = left as ConjunctionCondition;
            if (leftConjunction != null)
            {
                conditions.AddRange(leftConjunction.Conditions);
            }
            else
            {
                conditions.Add(left);
            }

            ConjunctionCondition rightConjunction = right as ConjunctionCondition;
            if (rightConjunction != null)
            {
                conditions.AddRange(rightConjunction.Conditions);
            }
            else
            {
                conditions.Add(right);
            }

            Conditions = conditions.ToArray();
        }

        private Condition[] Conditions { get; }

        /// <summary>
        /// A conjunction maps to several native structs, so it cannot fill one. Callers go through
        /// CreateConditionPtr instead.
        /// </summary>
        internal override void CreateCondition(ref UnsafeNativeMethods.FWPM_FILTER_CONDITION0 condition0)
        {
            throw new InvalidOperationException();
        }

        internal override FwpmConditionPtr CreateConditionPtr()
        {
            // Slot i is written at Address + conditionSize * i. With three conditions, the buffer
            // holds 3 * conditionSize bytes and the third struct starts at offset 2 *
            // conditionSize. fDeleteOld is false because the freshly allocated memory holds no
            // earlier structure to release.
            int conditionSize = Marshal.SizeOf(typeof(UnsafeNativeMethods.FWPM_FILTER_CONDITION0));
            FwpmConditionPtr conditions = new FwpmConditionPtr(Conditions.Length);

            for (int index = 0; index < Conditions.Length; index++)
            {
                UnsafeNativeMethods.FWPM_FILTER_CONDITION0 condition0 = new UnsafeNativeMethods.FWPM_FILTER_CONDITION0();
                Conditions[index].CreateCondition(ref condition0);
                Marshal.StructureToPtr(condition0, IntPtr.Add(conditions.Address, conditionSize * index), false);
            }

            return conditions;
        }

        /// <summary>
        /// Each entry is disposed through TryDispose. For a MatchCondition, that disposes its
        /// WfpValue.
        /// </summary>
        public void Dispose()
        {
            foreach (Condition condition in Conditions)
            {
                Common.Disposable.TryDispose(condition);
            }
        }
    }

    /// <summary>
    /// Represents the IP address field for filter conditions.
    /// </summary>
    public sealed class IPAddr : Field
    {
        internal IPAddr(Guid key)
            : base(key)
        {
        }

        /// <summary>
        /// These operators return a Condition, not a bool. So Field.RemoteIPAddress == address
        /// builds a filter rule rather than comparing objects.
        /// </summary>
        public static Condition operator ==(IPAddr field, IPAddress address)
        {
            return new MatchCondition(field, MatchType.Equal, WfpValue.Create(address));
        }

        public static Condition operator !=(IPAddr field, IPAddress address)
        {
            return new MatchCondition(field, MatchType.NotEqual, WfpValue.Create(address));
        }

        public Condition In(IPAddress address, byte prefix)
        {
            Annotations.Check.NotNull(address, nameof(address));

            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return new MatchCondition(this, MatchType.Equal, WfpValue.CreateIPRangeV4(address, prefix));
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return new MatchCondition(this, MatchType.Equal, WfpValue.CreateIPRangeV6(address, prefix));
            }

            throw new ArgumentOutOfRangeException(nameof(address), address, "Address Family is not supported.");
        }
    }

    /// <summary>
    /// Represents the port field for filter conditions.
    /// </summary>
    public sealed class PortField : Field
    {
        internal PortField(Guid key)
            : base(key)
        {
        }

        /// <summary>
        /// The port is a ushort. FilterBuilder casts its int argument to ushort before reaching
        /// here.
        /// </summary>
        public static Condition operator ==(PortField field, ushort value)
        {
            return new MatchCondition(field, MatchType.Equal, WfpValue.Create(value));
        }

        public static Condition operator !=(PortField field, ushort value)
        {
            return new MatchCondition(field, MatchType.NotEqual, WfpValue.Create(value));
        }
    }

    /// <summary>
    /// Represents the interface index field for filter conditions.
    /// </summary>
    public sealed class InterfaceIndexField : Field
    {
        internal InterfaceIndexField(Guid key)
            : base(key)
        {
        }

        public static Condition operator ==(InterfaceIndexField field, uint value)
        {
            return new MatchCondition(field, MatchType.Equal, WfpValue.Create(value));
        }

        public static Condition operator !=(InterfaceIndexField field, uint value)
        {
            return new MatchCondition(field, MatchType.NotEqual, WfpValue.Create(value));
        }
    }

    /// <summary>
    /// Represents a simple filter condition for a field, such as local IP address, remote port.
    /// </summary>
    public sealed class MatchCondition : Condition, IDisposable
    {
        /// <summary>
        /// Value may be null, in which case CreateCondition substitutes WfpValue.Empty. Field is
        /// not checked here; a null field fails later when its FieldKey is read.
        /// </summary>
        public MatchCondition(Field field, MatchType matchType, WfpValue value)
        {
            Field = field;
            MatchType = matchType;
            Value = value;
        }

        private Field Field { get; }
        private MatchType MatchType { get; }
        private WfpValue Value { get; }

        /// <summary>
        /// This is a plain numeric cast, so each MatchType member must have the same number as the
        /// corresponding FWP_MATCH_TYPE member.
        /// </summary>
        internal static UnsafeNativeMethods.FWP_MATCH_TYPE GetMatchType(MatchType matchType)
        {
            return (UnsafeNativeMethods.FWP_MATCH_TYPE)matchType;
        }

        /// <summary>
        /// Fills the caller's struct in place: the field GUID, the translated match type, then the
        /// value. The value writes into conditionValue, the struct's nested FWP_CONDITION_VALUE0.
        /// </summary>
        internal override void CreateCondition(ref UnsafeNativeMethods.FWPM_FILTER_CONDITION0 condition0)
        {
            condition0.fieldKey = Field.FieldKey;
            condition0.matchType = GetMatchType(MatchType);
            (Value ?? WfpValue.Empty).GetValue(ref condition0.conditionValue);
        }

        /// <summary>
        /// This is the single-condition case, a buffer of exactly one slot. Its layout matches what
        /// ConjunctionCondition produces for its first entry.
        /// </summary>
        internal override FwpmConditionPtr CreateConditionPtr()
        {
            FwpmConditionPtr conditions = new FwpmConditionPtr(1);
            UnsafeNativeMethods.FWPM_FILTER_CONDITION0 condition0 = new UnsafeNativeMethods.FWPM_FILTER_CONDITION0();
            CreateCondition(ref condition0);
            System.Runtime.InteropServices.Marshal.StructureToPtr(condition0, conditions.Address, false);
            return conditions;
        }

        /// <summary>
        /// Only the WfpValue is disposed. The Field objects are shared static instances and stay
        /// untouched.
        /// </summary>
        public void Dispose()
        {
            Common.Disposable.TryDispose(Value);
        }
    }

    /// <summary>
    /// Represents the direction field for filter conditions.
    /// </summary>
    public sealed class DirectionField : Field
    {
        internal DirectionField(Guid key)
            : base(key)
        {
        }

        /// <summary>
        /// The Direction enum value is widened to uint and stored as a 32-bit WFP value.
        /// </summary>
        public static Condition operator ==(DirectionField field, Direction value)
        {
            return new MatchCondition(field, MatchType.Equal, WfpValue.Create((uint)value));
        }

        public static Condition operator !=(DirectionField field, Direction value)
        {
            return new MatchCondition(field, MatchType.NotEqual, WfpValue.Create((uint)value));
        }
    }

    /// <summary>
    /// Represents the ALE application ID field for filter conditions.
    /// </summary>
    public sealed class AppIdField : Field
    {
        internal AppIdField(Guid key)
            : base(key)
        {
        }

        /// <summary>
        /// The path must be non-empty. WfpObject.GetAppId turns it into the ALE application ID
        /// bytes, which are wrapped as a byte blob value.
        /// </summary>
        public static Condition operator ==(AppIdField field, string path)
        {
            Annotations.Check.NotEmpty(path, nameof(path));
            return new MatchCondition(field, MatchType.Equal, WfpValue.CreateByteBlob(WfpObject.GetAppId(path)));
        }

        public static Condition operator !=(AppIdField field, string path)
        {
            Annotations.Check.NotEmpty(path, nameof(path));
            return new MatchCondition(field, MatchType.NotEqual, WfpValue.CreateByteBlob(WfpObject.GetAppId(path)));
        }
    }

    /// <summary>
    /// Represents the IP protocol field for filter conditions.
    /// </summary>
    public sealed class IPProtocolField : Field
    {
        internal IPProtocolField(Guid key)
            : base(key)
        {
        }

        /// <summary>
        /// VerifyValue runs before the cast, so the (byte) conversion never drops bits. Any
        /// protocol that passes fits in one byte.
        /// </summary>
        public static Condition operator ==(IPProtocolField field, ProtocolType value)
        {
            VerifyValue(value);
            return new MatchCondition(field, MatchType.Equal, WfpValue.Create((byte)value));
        }

        public static Condition operator !=(IPProtocolField field, ProtocolType value)
        {
            VerifyValue(value);
            return new MatchCondition(field, MatchType.NotEqual, WfpValue.Create((byte)value));
        }

        /// <summary>
        /// Only named ProtocolType members that fit in a byte pass. For example, (ProtocolType)200
        /// and ProtocolType.Ipx (1000) throw ArgumentOutOfRangeException.
        /// </summary>
        private static void VerifyValue(ProtocolType value)
        {
            if (!Enum.IsDefined(typeof(ProtocolType), value) || value < 0 || (int)value > byte.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Protocol Type must be a valid known protocol type.");
            }
        }
    }

    /// <summary>
    /// Represents the flags field for filter conditions.
    /// </summary>
    public sealed class FlagsField : Field
    {
        internal FlagsField(Guid key)
            : base(key)
        {
        }

        /// <summary>
        /// The three flag methods differ only in the MatchType they pass. In each, the
        /// ConditionFlag bits are widened to uint and stored unchanged.
        /// </summary>
        public Condition HasFlag(ConditionFlag value)
        {
            return new MatchCondition(this, MatchType.AnyFlag, WfpValue.Create((uint)value));
        }

        public Condition AllFlags(ConditionFlag value)
        {
            return new MatchCondition(this, MatchType.AllFlags, WfpValue.Create((uint)value));
        }

        public Condition NoFlags(ConditionFlag value)
        {
            return new MatchCondition(this, MatchType.NoFlags, WfpValue.Create((uint)value));
        }
    }
}
