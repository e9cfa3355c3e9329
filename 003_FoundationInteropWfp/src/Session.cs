using System;
using System.Diagnostics;
using System.Globalization;
using Foundation.Common.Interop;
using Foundation.Annotations;
using Foundation.Extensions;
using Foundation.Interop.Memory;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Represents the connection to the base filter engine.
    /// ALL FUNCTIONS (except @FwpmEngineOpen and @FwpmEngineOpen) REQUIRE ACTIVE SESSIONS!
    /// IF YOU ARE HAVING PROBLEMS LOADING/UNLOADING FILTERS YOUR SESSION MIGHT BE CLOSED!
    /// </summary>
    [DebuggerDisplay("Session {Key}")]
    public sealed class Session : WfpObject, IDisposable
    {
        /// <summary>
        /// A new random session key is generated unless one is set before Open.
        /// </summary>
        private Guid _key = Guid.NewGuid();
        /// <summary>
        /// The session counts as sealed only once this handle has been assigned.
        /// </summary>
        private FwpmEngineHandle _handle;

        /// <summary>
        /// Gets or sets the session GUID.
        /// You may supply an arbitrary GUID or the session will generate a random one by default.
        /// </summary>
        /// <value>The session GUID.</value>
        public Guid Key
        {
            get { return _key; }
            set
            {
                if (IsSealed())
                {
                    throw new InvalidOperationException("You can't modify session key after it has been opened.");
                }
                _key = value;
            }
        }

        /// <summary>
        /// Only Block and Permit map to native action types. Every other value throws.
        /// </summary>
        private static uint GetActionType(FilterAction action)
        {
            switch (action)
            {
                case FilterAction.Block:
                    return UnsafeNativeMethods.FWP_ACTION_BLOCK;

                case FilterAction.Permit:
                    return UnsafeNativeMethods.FWP_ACTION_PERMIT;

                default:
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Filter action {0:G} is not supported.", action));
            }
        }

        /// <summary>
        /// Opens a session to the base filter engine as a dynamic session.
        /// </summary>
        public void Open()
        {
            Open(true);
        }

        /// <summary>
        /// Opens a new session to the base filter engine.
        /// </summary>
        /// <param name="dynamic">
        /// if set to <c>true</c> all dynamic objects added to the session will be removed when the session is closed.
        /// Your session might be closed by the base filter engine if a critical error occurs. All non dynamic filters
        /// added to the base filter engine by this session will be intact if the session is closed/disposed or
        /// the handle is lost due to a critical failure. If you want to push filters that will stay active persistently, 
        /// while your application runs you <b>need</b> to use non-dynamic sessions.
        /// </param>
        public void Open(bool dynamic)
        {
            // When no display data is set, the assembly's product name is used as the session
            // name.
            if (DisplayData == null)
            {
                Name = GetType().Assembly.GetProductName();
            }

            Open(DisplayData, dynamic);
        }

        /// <summary>
        /// Opens a new session to the base filter engine.
        /// </summary>
        /// <param name="displayData">The display data.</param>
        /// <param name="dynamic">
        /// if set to <c>true</c> all dynamic objects added to the session will be removed when the session is closed.
        /// Your session might be closed by the base filter engine if a critical error occurs. All not dynamic filters
        /// added to the base filter engine by this session will be intact if the session is closed/disposed or
        /// the handle is lost due to a critical failure. If you want to push filters that will stay active persistently, 
        /// while your application runs, you <b>need</b> to use non-dynamic sessions.
        /// </param>
        internal void Open(DisplayData displayData, bool dynamic)
        {
            Check.NotNull(displayData, nameof(displayData));
            // An already opened session cannot be opened again.
            ThrowIfSealed();

            UnsafeNativeMethods.FWPM_SESSION0 session0 = new UnsafeNativeMethods.FWPM_SESSION0();

            // Without the dynamic flag, objects added through this session remain after it closes.
            if (dynamic)
            {
                session0.flags = UnsafeNativeMethods.FWPM_SESSION_FLAG_DYNAMIC;
            }

            session0.displayData.name = displayData.Name;
            session0.displayData.description = displayData.Description;
            // The key must be in place before the open call, because the Key setter is blocked
            // afterwards.
            session0.sessionKey = Key;

            // Failures are converted to an HRESULT and thrown, before the handle is kept, so a
            // failed open leaves the session unsealed.
            UnsafeNativeMethods.FwpmEngineOpen0(null, UnsafeNativeMethods.RPC_C_AUTHN_DEFAULT, null, ref session0, out FwpmEngineHandle handle).ToHRESULT().ThrowIfFailed();
            _handle = handle;
        }

        /// <summary>
        /// Registers a new provider with this session.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public void RegisterProvider(WfpProvider provider)
        {
            // The session must be open, and the provider must not already be registered.
            Check.NotNull(provider, nameof(provider));
            ThrowIfNotSealed();
            provider.ThrowIfSealed();

            if (provider.Name == null)
            {
                provider.Name = GetType().Assembly.GetProductName() + " WfpProvider";
            }

            UnsafeNativeMethods.FWPM_PROVIDER0 provider0 = new UnsafeNativeMethods.FWPM_PROVIDER0();

            provider0.providerKey = provider.Key;
            provider0.displayData.name = provider.Name;
            provider0.displayData.description = provider.Description;

            // The provider is sealed only after the add succeeds, so after a failure it can be
            // registered again.
            UnsafeNativeMethods.FwpmProviderAdd0(_handle, ref provider0, null).ToHRESULT().ThrowIfFailed();
            provider.Seal(this);
        }

        internal void AddSubLayer(WfpProvider provider, SubLayer subLayer)
        {
            ThrowIfNotSealed();
            provider.ThrowIfNotSealed();
            subLayer.ThrowIfSealed();

            if (subLayer.Name == null)
            {
                subLayer.Name = GetType().Assembly.GetProductName() + " SubLayer";
            }

            // The native sublayer takes a pointer to the provider GUID. The bytes stay pinned only
            // for the duration of the native call.
            using (PinnedPrimitiveArray<byte> key = MemoryReference.Create(provider.Key.ToByteArray()))
            {
                UnsafeNativeMethods.FWPM_SUBLAYER0 layer0 = new UnsafeNativeMethods.FWPM_SUBLAYER0();

                layer0.subLayerKey = subLayer.Key;
                layer0.displayData.name = subLayer.Name;
                layer0.displayData.description = subLayer.Description;
                layer0.providerKey = key;
                // Sublayer weights are 16-bit in the native struct.
                layer0.weight = (ushort)subLayer.Weight;

                UnsafeNativeMethods.FwpmSubLayerAdd0(_handle, ref layer0, null).ToHRESULT().ThrowIfFailed();
            }

            subLayer.Seal(this, provider);
        }

        internal void AddFilter(SubLayer subLayer, Filter filter)
        {
            ThrowIfNotSealed();
            subLayer.ThrowIfNotSealed();
            // A filter can be added only once.
            filter.ThrowIfSealed();

            if (filter.Name == null)
            {
                filter.Name = GetType().Assembly.GetProductName() + " Filter";
            }

            // The filter's provider key is a pointer to the provider GUID. It is pinned only while
            // FwpmFilterAdd0 runs.
            using (PinnedPrimitiveArray<byte> key = MemoryReference.Create(subLayer.Provider.Key.ToByteArray()))
            {
                UnsafeNativeMethods.FWPM_FILTER0 filter0 = new UnsafeNativeMethods.FWPM_FILTER0();
                filter0.filterKey = filter.Key;
                filter0.displayData.name = filter.Name;
                filter0.displayData.description = filter.Description;
                filter0.providerKey = key;
                filter0.layerKey = UnsafeNativeMethods.GetLayerGuid(filter.Layer);
                filter0.subLayerKey = subLayer.Key;
                // An Empty weight leaves the engine to assign the weight.
                filter.Weight.GetValue(ref filter0.weight);

                FwpmConditionPtr conditionsPtr = null;

                try
                {
                    // Without a condition, the count stays zero and the condition pointer stays
                    // null, so the filter matches with no conditions.
                    if (filter.Condition != null)
                    {
                        conditionsPtr = filter.Condition.CreateConditionPtr();
                        filter0.numFilterConditions = (uint)conditionsPtr.Count;
                        filter0.filterCondition = conditionsPtr.Address;
                    }

                    filter0.action = new UnsafeNativeMethods.FWPM_ACTION0 { type = GetActionType(filter.Action) };
                    // The runtime filter id is discarded. Deletion uses the filter key instead.
                    UnsafeNativeMethods.FwpmFilterAdd0(_handle, ref filter0, null, out ulong _).ToHRESULT().ThrowIfFailed();
                    // The filter is sealed only after success, so a failed add leaves it editable.
                    filter.Seal(this);
                }
                finally
                {
                    // The condition buffer is needed only during FwpmFilterAdd0. It is freed on
                    // success and on failure.
                    conditionsPtr?.Dispose();
                }
            }
        }

        internal void DeleteFilter(Filter filter)
        {
            ThrowIfNotSealed();
            filter.ThrowIfNotSealed();

            // Copied into a local because a property cannot be passed by ref.
            Guid filterKey = filter.Key;
            UnsafeNativeMethods.FwpmFilterDeleteByKey0(_handle, ref filterKey).ToHRESULT().ThrowIfFailed();
        }

        /// <summary>
        /// Determines whether this instance is sealed.
        /// When an object is sealed any change to the object will cause an exception to be thrown.
        /// </summary>
        /// <returns><c>true</c> if this instance is sealed; otherwise, <c>false</c>.</returns>
        protected override bool IsSealed()
        {
            // A disposed session still has a non-null handle, so it stays sealed and cannot be
            // opened again.
            return _handle != null;
        }

        public void Dispose()
        {
            // Closing the engine handle ends the session. Disposing a session that was never
            // opened does nothing.
            _handle?.Dispose();
        }
    }
}
