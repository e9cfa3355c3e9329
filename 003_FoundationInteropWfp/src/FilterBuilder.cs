using System;
using System.Net;
using Foundation.Annotations;
using System.Net.Sockets;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Represents a WFP filter builder.
    /// Use this object to build individual filters.
    /// </summary>
    public sealed class FilterBuilder
    {
        /// <summary>
        /// Each builder starts with a random key. Name and description start as empty strings, not
        /// null. Session.AddFilter only supplies a default name when the name is null.
        /// </summary>
        private Guid _key = Guid.NewGuid();
        private string _name = string.Empty;
        private string _description = string.Empty;
        private Layer _layer;
        /// <summary>
        /// Empty weight means the engine computes the weight automatically.
        /// </summary>
        private WfpValue _weight = FilterWeight.Automatic();
        private Condition _condition;
        private FilterAction _action;

        /// <summary>
        /// The constructors are private; instances come from the Create overloads.
        /// </summary>
        private FilterBuilder()
        {
        }

        private FilterBuilder(string name)
        {
            _name = name;
        }

        private FilterBuilder(string name, string description)
        {
            _name = name;
            _description = description;
        }

        /// <summary>
        /// Creates this instance.
        /// </summary>
        /// <returns>FilterBuilder.</returns>
        public static FilterBuilder Create()
        {
            return new FilterBuilder();
        }

        /// <summary>
        /// Creates the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>FilterBuilder.</returns>
        public static FilterBuilder Create(string name)
        {
            Check.NotNull(name, nameof(name));
            return new FilterBuilder(name);
        }

        /// <summary>
        /// Creates the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="description">The description.</param>
        /// <returns>FilterBuilder.</returns>
        public static FilterBuilder Create(string name, string description)
        {
            Check.NotNull(name, nameof(name));
            Check.NotNull(description, nameof(description));
            return new FilterBuilder(name, description);
        }

        /// <summary>
        /// Add a key for this filter.
        /// </summary>
        /// <param name="key">The filter key.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithKey(Guid key)
        {
            // This replaces the random key. Every later Build call reuses the same key.
            _key = key;
            return this;
        }

        /// <summary>
        /// Adds a display name for this filter.
        /// </summary>
        /// <param name="name">The display name.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithName(string name)
        {
            _name = Check.NotNull(name, nameof(name));
            return this;
        }

        /// <summary>
        /// Adds a description for this filter.
        /// </summary>
        /// <param name="description">The description.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithDescription(string description)
        {
            _description = Check.NotNull(description, nameof(description));
            return this;
        }

        /// <summary>
        /// Attaches the given weight WFP value to the filter.
        /// Please use FilterWeight class to create and pass WfpValue objects.
        /// </summary>
        /// <param name="weight">The weight.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithWeight(WfpValue weight)
        {
            // The weight is not checked here. Filter.Weight verifies it during Build, so a weight
            // not made by FilterWeight fails there.
            _weight = weight;
            return this;
        }

        /// <summary>
        /// Withes the weight.
        /// </summary>
        /// <param name="weight">The weight.</param>
        public FilterBuilder WithWeight(byte weight)
        {
            // Values above 15 throw right away, inside FilterWeight.Range.
            _weight = FilterWeight.Range(weight);
            return this;
        }

        /// <summary>
        /// Sets the WFP™ filter layer this filter should be installed under.
        /// Please use the predefined filter layers available in the Layer enum. 
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithLayer(Layer layer)
        {
            _layer = layer;
            return this;
        }

        /// <summary>
        /// Withes the filter policy, either permit or block packets.
        /// </summary>
        /// <param name="action">The filter action.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithPolicy(FilterAction action)
        {
            // If this is never called, the filter keeps default(FilterAction). Session.AddFilter
            // accepts only Block and Permit and throws NotSupportedException for anything else.
            _action = action;
            return this;
        }

        /// <summary>
        /// Adds the given filter condition to the filter being constructed.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithCondition(Condition condition)
        {
            // The first condition is stored as is, and later ones are joined with &, which
            // flattens them. Three calls give one conjunction of three conditions.
            Check.NotNull(condition, nameof(condition));
            if (_condition == null)
            {
                _condition = condition;
            }
            else
            {
                _condition &= condition;
            }
            return this;
        }

        /// <summary>
        /// Adds a ALE app ID condition.
        /// This conditional field contains the fully qualified device path name of the application that is sending or receiving network data.
        /// Fully qualified device path names are vital to calculate valid ALE App ID blobs. Using NT style device path or mapped drive paths will not yield in valid ALE App ID.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithAppCondition(string path)
        {
            // The path must be non-empty. The app id is computed immediately from it.
            return WithCondition(Field.AleAppId == path);
        }

        /// <summary>
        /// Adds a local IP address condition.
        /// </summary>
        /// <param name="address">The IP address</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithLocalAddressCondition(IPAddress address)
        {
            return WithCondition(Field.LocalIPAddress == address);
        }

        /// <summary>
        /// Adds a IP address subnet condition to the filter.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="mask">The address mask.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithLocalAddressRangeCondition(IPAddress address, byte mask)
        {
            // The mask is passed as the prefix to In. Addresses that are neither IPv4 nor IPv6
            // throw.
            return WithCondition(Field.LocalIPAddress.In(address, mask));
        }

        /// <summary>
        /// Adds a remote IP address condition to the filter.
        /// </summary>
        /// <param name="address">The IP address.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithRemoteAddressCondition(IPAddress address)
        {
            return WithCondition(Field.RemoteIPAddress == address);
        }

        /// <summary>
        /// Adds a IP address subnet condition to the filter.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="mask">The address mask.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithRemoteAddressRangeCondition(IPAddress address, byte mask)
        {
            return WithCondition(Field.RemoteIPAddress.In(address, mask));
        }

        /// <summary>
        /// Adds a network interface index condition to this filter.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithNetworkInterfaceCondition(int index)
        {
            return WithCondition(Field.InterfaceIndex == (uint)index);
        }

        /// <summary>
        /// Adds a protocol condition to this filter.
        /// </summary>
        /// <param name="protocolType">The protocol type.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithProtocolCondition(ProtocolType protocolType)
        {
            // A ProtocolType value that is not defined throws ArgumentOutOfRangeException.
            return WithCondition(Field.IPProtocol == protocolType);
        }

        /// <summary>
        /// Adds a local port condition to the filter.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithLocalPortCondition(int port)
        {
            return WithCondition(Field.LocalPort == (ushort)port);
        }

        /// <summary>
        /// Adds a remote port condition to the filter.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns>FilterBuilder.</returns>
        public FilterBuilder WithRemotePortCondition(int port)
        {
            return WithCondition(Field.RemotePort == (ushort)port);
        }

        /// <summary>
        /// Builds a filter ready to be added to a WFP™ session.
        /// </summary>
        /// <returns>Filter.</returns>
        public Filter Build()
        {
            // Each call returns a new, unsealed Filter. The condition and weight objects are
            // shared with earlier results, not copied, so disposing one filter's condition affects
            // the others.
            return new Filter
            {
                Key = _key,
                Name = _name,
                Description = _description,
                Action = _action,
                Condition = _condition,
                Layer = _layer,
                Weight = _weight
            };
        }
    }
}
