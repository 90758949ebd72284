// Shared by the stand-in servers under stubs/ and compiled into each: an HttpListener on a free port of
// 127.0.0.1 that hands every request to the server's answer, one at a time on a background thread.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    internal sealed class Loopback : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Action<HttpListenerContext> answer;

        public Loopback(Action<HttpListenerContext> answer)
        {
            this.answer = answer;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>http://127.0.0.1:port</summary>
        public string BaseUrl { get; }

        public void Dispose() => listener.Close();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try { answer(context); }
                catch (Exception ex) { Send(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
            }
        }

        /// <summary>Writes the body with its status and type, and closes the response.</summary>
        public static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
