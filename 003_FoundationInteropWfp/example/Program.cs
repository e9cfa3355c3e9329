/*
 * Command-line demonstration of the WFP wrapper: it opens a session, registers a provider, adds a
 * sub-layer under it and puts a block filter and a permit filter into that sub-layer, each object
 * added through the one before it. Its three arguments are the application path, a remote address
 * with an optional prefix length, and a remote port. Any exception from parsing or from the engine
 * ends the run with exit code 1.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Foundation.Interop.Wfp.Example
{
    /// <summary>
    /// Blocks an application's TCP connections to a remote address (or address range) and port, and permits its
    /// loopback connections to that port; then deletes the permit filter and closes the session.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Foundation.Interop.Wfp.Example.exe <application path> <remote address>[/<prefix>] <remote port>");
                return 2;
            }

            try
            {
                string[] address = args[1].Split('/');
                IPAddress remoteAddress = IPAddress.Parse(address[0]);
                int port = int.Parse(args[2]);
                // An IPv6 address selects the V6 connect-authorization layer and anything else the
                // V4 one; both filters go on the chosen layer.
                Layer layer = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6 ? Layer.AleAuthConnectV6 : Layer.AleAuthConnectV4;

                using (Session session = new Session())
                {
                    session.Open();
                    Console.WriteLine($"Opened a dynamic session {session.Key} named \"{session.Name}\".");

                    WfpProvider provider = new WfpProvider { Name = "Example provider" };
                    session.RegisterProvider(provider);
                    Console.WriteLine($"Registered provider {provider.Key}.");

                    SubLayer subLayer = new SubLayer { Name = "Example sub-layer", Weight = 0x100 };
                    provider.AddSubLayer(subLayer);
                    Console.WriteLine($"Added sub-layer {subLayer.Key} with weight {subLayer.Weight}.");

                    FilterBuilder blockBuilder = FilterBuilder.Create("Block remote", "Blocks the application's connections to the remote port")
                        .WithLayer(layer)
                        .WithPolicy(FilterAction.Block)
                        .WithWeight(10)
                        .WithAppCondition(args[0])
                        .WithProtocolCondition(ProtocolType.Tcp)
                        .WithRemotePortCondition(port);
                    blockBuilder = address.Length > 1
                        ? blockBuilder.WithRemoteAddressRangeCondition(remoteAddress, byte.Parse(address[1]))
                        : blockBuilder.WithRemoteAddressCondition(remoteAddress);
                    Filter block = blockBuilder.Build();
                    subLayer.AddFilter(block);
                    Console.WriteLine($"Added block filter {block.Key} on {block.Layer}.");

                    // The permit filter states its conditions as one expression joined with &,
                    // instead of the builder's separate With...Condition calls, and takes its
                    // weight from FilterWeight.Range rather than a plain number.
                    Filter permit = FilterBuilder.Create("Permit loopback")
                        .WithLayer(layer)
                        .WithPolicy(FilterAction.Permit)
                        .WithWeight(FilterWeight.Range(12))
                        .WithCondition(Field.AleAppId == args[0] & Field.Flags.HasFlag(ConditionFlag.Loopback) & Field.RemotePort == (ushort)port)
                        .Build();
                    subLayer.AddFilter(permit);
                    Console.WriteLine($"Added permit filter {permit.Key} on {permit.Layer}.");

                    // Only the permit filter is deleted here; the block filter is left in place
                    // when the session is disposed.
                    permit.Delete();
                    Console.WriteLine($"Deleted permit filter {permit.Key}.");
                }

                Console.WriteLine("Closed the session.");
                return 0;
            }
            catch (Exception exception)
            {
                // The HRESULT is printed as eight hex digits; exit code 1 keeps runtime failures
                // apart from the usage error's 2.
                Console.Error.WriteLine($"error: {exception.Message} (0x{exception.HResult:X8})");
                return 1;
            }
        }
    }
}
