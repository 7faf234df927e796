/*
 * Loopback HTTP server for the tests. A background thread takes one request at a time, reads its
 * whole body, records the request with that body, and writes the handler's bytes as the reply with
 * their length. Tests read Requests after their calls return, to check methods, headers and
 * bodies. Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Welletec.Tests
{
    /// <summary>
    /// A loopback update server: each request is recorded, with its body, and answered by the test's handler.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Address;
        public readonly List<(HttpListenerRequest Request, string Body)> Requests = new List<(HttpListenerRequest, string)>();

        public UpdateServer(Func<HttpListenerRequest, string, HttpListenerResponse, byte[]> handler)
        {
            // Port 0 makes the system pick a free port; the probe is stopped at once so
            // HttpListener can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, which ends the thread.
                    try { context = listener.GetContext(); } catch { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Requests) Requests.Add((context.Request, body));
                    byte[] answer = handler(context.Request, body, context.Response);
                    // Set after the handler, so the handler can still change the status code
                    // before any bytes are sent.
                    context.Response.ContentLength64 = answer.Length;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();
    }
}
