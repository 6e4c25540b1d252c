/*
 * Serves the Files dictionary over HTTP on a loopback port for update tests. The constructor finds
 * a free port by briefly binding a TcpListener to port 0. It then starts an HttpListener on /game/
 * at that port and a background thread that answers requests one at a time. Paths in Short get a
 * Content-Length 100 bytes longer than the body, and the connection is aborted, so clients see a
 * truncated download. Requests counts every request received, 404s included.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AutoUpdate.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that serves Files by path, counts the requests, and sends the
    /// paths in Short with a Content-Length longer than the body it writes.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly HashSet<string> Short = new HashSet<string>();
        public readonly string Url;
        public int Requests;
        private readonly HttpListener listener = new HttpListener();

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The port is released before HttpListener takes it.
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/game/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is closed, which ends the thread.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                Interlocked.Increment(ref Requests);
                // Drops the six characters of "/game/", so the key is the rest of the path, such
                // as "data/maps.pak".
                string path = context.Request.Url.AbsolutePath.Substring(6);
                byte[] body;
                if (!Files.TryGetValue(path, out body)) { context.Response.StatusCode = 404; context.Response.Close(); continue; }
                if (Short.Contains(path))
                {
                    context.Response.ContentLength64 = body.Length + 100;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.OutputStream.Flush();
                    // Abort drops the connection without sending the rest of the declared length,
                    // whereas Close would end the response normally.
                    context.Response.Abort();
                    continue;
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Close();
        }
    }
}
