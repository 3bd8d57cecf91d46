/*
 * Serves in-memory byte contents over HTTP on a loopback port. The constructor finds a port,
 * starts the listener and starts one background thread. That thread answers requests one at a time
 * from Files, which tests may change between requests. Dispose closes the listener, and that stops
 * the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Brimerel.Agent.CheckForUpdates.Logic.Tests
{
    // The release server in tests: serves the bytes set for each file name on a free 127.0.0.1 port, else 404.
    public sealed class ReleaseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        public string Url { get; }

        public ReleaseServer()
        {
            // Port 0 lets the OS choose a free port; the probe is stopped so that HttpListener can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener, which ends this thread.
                    return;
                }

                // The key is the path without its leading slash, e.g. /manifest.txt looks up
                // "manifest.txt".
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Close sends the response; a 404 goes out with an empty body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
