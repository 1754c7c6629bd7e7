// Stand-in for the Discord webhook: an HTTP listener on 127.0.0.1 that records each body posted to it (host stand-in, not Discord's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIn
{
    public sealed class WebhookReceiver : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _bodies = new List<string>();

        /// <summary>The address to put in DiscordWebhookUrl.</summary>
        public string Url { get; }

        public WebhookReceiver()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/hook/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>Every body posted so far, in arrival order.</summary>
        public List<string> Bodies { get { lock (_bodies) return new List<string>(_bodies); } }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.EndGetContext(ar); }
            catch (Exception) { return; } // stopped
            _listener.BeginGetContext(OnRequest, null);
            if (ctx.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
                string body = reader.ReadToEnd();
                lock (_bodies) _bodies.Add(body);
                ctx.Response.StatusCode = 204; // what a webhook answers
            }
            else ctx.Response.StatusCode = 405;
            ctx.Response.Close();
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch (ObjectDisposedException) { }
            _listener.Close();
        }
    }
}
