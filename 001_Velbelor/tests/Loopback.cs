using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Velbelor.Windows.Updater.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers every request with one status and body.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackServer(int status, string body)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context = await _listener.GetContextAsync();
                    context.Response.StatusCode = status;
                    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                    {
                        await writer.WriteAsync(body);
                    }
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Writes Quirks.json beside the program for the time of a test; tests that use it share the collection
    /// "Quirks", which runs them one at a time.
    /// </summary>
    internal sealed class QuirksFile : IDisposable
    {
        private static readonly string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quirks.json");

        public QuirksFile(string json) => File.WriteAllText(Path, json);

        public void Dispose() => File.Delete(Path);
    }
}
