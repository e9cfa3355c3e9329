/*
 * Tests drive sessions, providers, sub-layers and filters through the filter engine. The order is
 * fixed: open a session, register a provider, add a sub-layer to that registered provider, then
 * add filters to the sub-layer. Each step freezes its object, so its setters and a second add
 * throw InvalidOperationException. Errors from the engine itself come back as exceptions whose
 * HResult is the engine's code. OpenSubLayer and RegisterProviderAndClose set up that chain for
 * the tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

namespace Foundation.Interop.Wfp.Tests
{
    /// <summary>
    /// Sessions, providers, sub-layers and filters through the filter engine, here the stand-in of stubs/fwpuclnt.c.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// These are the engine's HRESULTs, compared with the HResult of the exceptions it causes.
        /// </summary>
        private const int FWP_E_FILTER_NOT_FOUND = unchecked((int)0x80320003);
        private const int FWP_E_LAYER_NOT_FOUND = unchecked((int)0x80320004);
        private const int FWP_E_ALREADY_EXISTS = unchecked((int)0x80320009);

        /// <summary>
        /// This is the test assembly's own file, an existing path for the app id conditions.
        /// </summary>
        private static readonly string AppPath = typeof(SessionTests).Assembly.Location;

        /// <summary>
        /// Runs the required order of open, register and add. AddSubLayer fails on a provider that
        /// is not yet registered. The session stays open; the caller disposes it.
        /// </summary>
        private static SubLayer OpenSubLayer(Session session)
        {
            session.Open();
            WfpProvider provider = new WfpProvider();
            session.RegisterProvider(provider);
            SubLayer subLayer = new SubLayer();
            provider.AddSubLayer(subLayer);
            return subLayer;
        }

        /// <summary>
        /// Returns the key of the registered provider after the session is disposed, so a later
        /// session can check whether the provider outlived it.
        /// </summary>
        private static Guid RegisterProviderAndClose(bool dynamic)
        {
            using (Session session = new Session())
            {
                session.Open(dynamic);
                WfpProvider provider = new WfpProvider();
                session.RegisterProvider(provider);
                return provider.Key;
            }
        }

        [Fact]
        public void OpenNamesTheSessionAfterTheProductAndDisposeClosesIt()
        {
            Session session = new Session();
            session.Open();

            Assert.Equal("Foundation.Interop.Wfp", session.Name);
            // After Open, the key can no longer change and a second Open throws; after Dispose,
            // every call throws ObjectDisposedException.
            Assert.Throws<InvalidOperationException>(() => session.Key = Guid.NewGuid());
            Assert.Throws<InvalidOperationException>(() => session.Open());

            session.Dispose();
            Assert.Throws<ObjectDisposedException>(() => session.RegisterProvider(new WfpProvider()));
        }

        [Fact]
        public void ADynamicSessionRemovesItsObjectsWhenClosedAndAPersistentOneKeepsThem()
        {
            Guid dynamicKey = RegisterProviderAndClose(true);
            Guid persistentKey = RegisterProviderAndClose(false);

            using (Session session = new Session())
            {
                session.Open();
                // The key from the dynamic session can be registered again because closing that
                // session removed the provider. The persistent key still exists, so the engine
                // refuses it.
                session.RegisterProvider(new WfpProvider { Key = dynamicKey });
                Exception error = Assert.ThrowsAny<Exception>(() => session.RegisterProvider(new WfpProvider { Key = persistentKey }));
                Assert.Equal(FWP_E_ALREADY_EXISTS, error.HResult);
            }
        }

        [Fact]
        public void RegisterProviderFreezesTheProvider()
        {
            using (Session session = new Session())
            {
                session.Open();
                WfpProvider provider = new WfpProvider();
                session.RegisterProvider(provider);

                // Registering names the provider with the product name and type name. A second
                // register of the same object is refused by the library; a new object with the
                // same key is refused by the engine.
                Assert.Equal("Foundation.Interop.Wfp WfpProvider", provider.Name);
                Assert.Throws<InvalidOperationException>(() => provider.Key = Guid.NewGuid());
                Assert.Throws<InvalidOperationException>(() => provider.Description = "other");
                Assert.Throws<InvalidOperationException>(() => session.RegisterProvider(provider));
                Exception error = Assert.ThrowsAny<Exception>(() => session.RegisterProvider(new WfpProvider { Key = provider.Key }));
                Assert.Equal(FWP_E_ALREADY_EXISTS, error.HResult);
            }
        }

        [Fact]
        public void AddSubLayerNeedsARegisteredProviderAndFreezesTheSubLayer()
        {
            // The weight must fit a ushort, 0..65535, so 65536 and -1 are refused at once.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SubLayer { Weight = ushort.MaxValue + 1 });
            Assert.Throws<ArgumentOutOfRangeException>(() => new SubLayer { Weight = -1 });

            using (Session session = new Session())
            {
                session.Open();
                WfpProvider provider = new WfpProvider();
                SubLayer subLayer = new SubLayer { Weight = ushort.MaxValue };
                Assert.Throws<InvalidOperationException>(() => provider.AddSubLayer(subLayer));

                session.RegisterProvider(provider);
                provider.AddSubLayer(subLayer);

                Assert.Equal("Foundation.Interop.Wfp SubLayer", subLayer.Name);
                Assert.Throws<InvalidOperationException>(() => subLayer.Key = Guid.NewGuid());
                Assert.Throws<InvalidOperationException>(() => subLayer.Weight = 1);
                Assert.Throws<InvalidOperationException>(() => provider.AddSubLayer(subLayer));
            }
        }

        [Fact]
        public void FilterBuilderBuildsAFilterWithEveryConditionThatASubLayerAdds()
        {
            Guid key = Guid.NewGuid();
            Filter filter = FilterBuilder.Create("name", "description")
                .WithKey(key)
                .WithLayer(Layer.AleAuthConnectV4)
                .WithPolicy(FilterAction.Permit)
                .WithWeight(15)
                .WithAppCondition(AppPath)
                .WithLocalAddressCondition(IPAddress.Parse("127.0.0.1"))
                .WithRemoteAddressCondition(IPAddress.Parse("10.0.0.1"))
                .WithLocalAddressRangeCondition(IPAddress.Parse("192.168.0.0"), 16)
                .WithRemoteAddressRangeCondition(IPAddress.IPv6Loopback, 128)
                .WithNetworkInterfaceCondition(3)
                .WithProtocolCondition(ProtocolType.Udp)
                .WithLocalPortCondition(53)
                .WithRemotePortCondition(5353)
                .Build();

            UnsafeNativeMethods.FWPM_FILTER_CONDITION0[] slots = ConditionTests.Slots(filter.Condition);
            // Slots follow the order of the builder calls. The IPv6 range uses the same
            // RemoteIPAddress key as the IPv4 address. The cast makes Field the element type of
            // the array.
            Assert.Equal(
                new[] { Field.AleAppId, Field.LocalIPAddress, Field.RemoteIPAddress, Field.LocalIPAddress, Field.RemoteIPAddress, (Field)Field.InterfaceIndex, Field.IPProtocol, Field.LocalPort, Field.RemotePort }.Select(field => field.FieldKey),
                slots.Select(slot => slot.fieldKey));
            // From slot 6 on, the values are inline: UDP as 17 and the two ports.
            Assert.Equal(new[] { 17, 53, 5353 }, slots.Skip(6).Select(slot => slot.conditionValue.any.ToInt32()));

            using (Session session = new Session())
            {
                SubLayer subLayer = OpenSubLayer(session);
                subLayer.AddFilter(filter);

                // Adding keeps the builder's key, name and action, then freezes the filter against
                // edits and a second add.
                Assert.Equal(key, filter.Key);
                Assert.Equal("name", filter.Name);
                Assert.Equal(FilterAction.Permit, filter.Action);
                Assert.Throws<InvalidOperationException>(() => filter.Key = Guid.NewGuid());
                Assert.Throws<InvalidOperationException>(() => filter.Layer = Layer.StreamV4);
                Assert.Throws<InvalidOperationException>(() => filter.Action = FilterAction.Block);
                Assert.Throws<InvalidOperationException>(() => subLayer.AddFilter(filter));
            }
        }

        [Fact]
        public void DeleteRemovesTheFilterAndASecondDeleteFailsWithTheEnginesError()
        {
            using (Session session = new Session())
            {
                Filter filter = FilterBuilder.Create().WithLayer(Layer.InboundIPPacketV6).WithLocalPortCondition(80).Build();
                OpenSubLayer(session).AddFilter(filter);

                filter.Delete();

                // The second Delete reaches the engine, which reports that no such filter exists.
                Exception error = Assert.ThrowsAny<Exception>(() => filter.Delete());
                Assert.Equal(FWP_E_FILTER_NOT_FOUND, error.HResult);
            }
        }

        [Fact]
        public void AFilterWithoutALayerFailsWithTheEnginesErrorAndStaysEditable()
        {
            using (Session session = new Session())
            {
                SubLayer subLayer = OpenSubLayer(session);
                Filter filter = FilterBuilder.Create().WithCondition(Field.Direction == Direction.Inbound).Build();

                // The engine refuses a filter without a layer. The filter is not frozen, so its
                // layer can be set and the add tried again.
                Exception error = Assert.ThrowsAny<Exception>(() => subLayer.AddFilter(filter));
                Assert.Equal(FWP_E_LAYER_NOT_FOUND, error.HResult);

                filter.Layer = Layer.AleFlowEstablishedV4;
                subLayer.AddFilter(filter);
            }
        }

        [Fact]
        public void AppIdIsComputedFromAnExistingFileName()
        {
            using (FwpmMemory appId = WfpObject.GetAppId(AppPath))
            {
                // The blob's data points to UTF-16 text, which is read up to its first null and
                // must be the lower-cased path.
                UnsafeNativeMethods.FWP_BYTE_BLOB blob = Marshal.PtrToStructure<UnsafeNativeMethods.FWP_BYTE_BLOB>(appId.Address);
                Assert.Equal(AppPath.ToLowerInvariant(), Marshal.PtrToStringUni(blob.data));
            }

            // A path to a missing file is refused with FileNotFoundException, and an empty app id
            // with ArgumentException.
            Assert.Throws<FileNotFoundException>(() => WfpObject.GetAppId(AppPath + ".missing"));
            Assert.Throws<ArgumentException>(() => Field.AleAppId == string.Empty);
        }
    }
}
