// Stand-in for the update-notice server that the add-in's Geometry.UpdateService calls: an HttpListener on
// 127.0.0.1 with a free port, started in-process by the tests and by the example. It serves
// <base>/v1/updates/prilavel-hid-2026.json with the notice text the caller gives it, and each package file the
// caller gives it under its path; anything else is 404.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace UpdateServer
{
    public sealed class UpdateServer : IDisposable
    {
        public const string NoticePath = "/v1/updates/prilavel-hid-2026.json";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <param name="notice">The notice's JSON text.</param>
        /// <param name="packages">Package files by path, e.g. "/packages/addin.dll".</param>
        public UpdateServer(string notice, IDictionary<string, byte[]> packages = null)
        {
            files[NoticePath] = Encoding.UTF8.GetBytes(notice);
            foreach (KeyValuePair<string, byte[]> package in packages ?? new Dictionary<string, byte[]>())
                files["/" + package.Key.TrimStart('/')] = package.Value;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The address to give the add-in as its server.</summary>
        public string BaseUrl { get; }

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                string path = context.Request.Url.AbsolutePath;
                bool found = files.TryGetValue(path, out byte[] bytes) && context.Request.HttpMethod == "GET";
                if (!found) bytes = Encoding.UTF8.GetBytes("not found");
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.ContentType = path == NoticePath ? "application/json" : "application/octet-stream";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
