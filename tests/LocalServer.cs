/*
 * A loopback HTTP server for tests that handles one request at a time. The constructor picks a
 * free port, starts the listener and runs Serve in the background. Serve records each request's
 * URL, headers and body in Requests, then replies with the oldest entry in Answers, or with the
 * default answer once Answers is empty. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Program.Tests
{
    /// <summary>
    /// A small HTTP listener on 127.0.0.1 at a free port: it answers each request with the next
    /// queued answer, or the default one, and keeps what it was sent.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly (int Status, string Body) _defaultAnswer;

        public LocalServer(int defaultStatus, string defaultBody = "")
        {
            _defaultAnswer = (defaultStatus, defaultBody);
            // Port 0 makes the OS choose a free port. The probe is stopped so that HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Endpoint = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Endpoint + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string Endpoint { get; }

        public ConcurrentQueue<(int Status, string Body)> Answers { get; } = new ConcurrentQueue<(int, string)>();

        public ConcurrentQueue<(Uri Url, NameValueCollection Headers, byte[] Body)> Requests { get; } =
            new ConcurrentQueue<(Uri, NameValueCollection, byte[])>();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                using var body = new MemoryStream();
                // The whole body is read before replying, so Requests holds complete bytes.
                await context.Request.InputStream.CopyToAsync(body);
                Requests.Enqueue((context.Request.Url, context.Request.Headers, body.ToArray()));
                // Answers are used first in, first out. After enqueuing (500, "") and then (200,
                // "ok"), the first request gets 500, the second gets 200, and later requests get
                // the default.
                var (status, text) = Answers.TryDequeue(out var answer) ? answer : _defaultAnswer;
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
