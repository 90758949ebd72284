// Stand-in for the update-notice server that the add-in's Geometry.UpdateService calls: an HttpListener on
// 127.0.0.1 with a free port, started in-process by the tests and by the example. It serves
// <base>/v1/updates/prilavel-hid-2026.json with the notice text the caller gives it, and each package file the
// caller gives it under its path; anything else is 404.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace UpdateServer
{
    public sealed class UpdateServer : IDisposable
    {
        public const string NoticePath = "/v1/updates/prilavel-hid-2026.json";

        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private readonly Stubs.Loopback loopback;

        /// <param name="notice">The notice's JSON text.</param>
        /// <param name="packages">Package files by path, e.g. "/packages/addin.dll".</param>
        public UpdateServer(string notice, IDictionary<string, byte[]> packages = null)
        {
            files[NoticePath] = Encoding.UTF8.GetBytes(notice);
            foreach (KeyValuePair<string, byte[]> package in packages ?? new Dictionary<string, byte[]>())
                files["/" + package.Key.TrimStart('/')] = package.Value;
            loopback = new Stubs.Loopback(Answer);
        }

        /// <summary>The address to give the add-in as its server.</summary>
        public string BaseUrl => loopback.BaseUrl;

        public void Dispose() => loopback.Dispose();

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            bool found = files.TryGetValue(path, out byte[] bytes) && context.Request.HttpMethod == "GET";
            Stubs.Loopback.Send(context.Response, found ? 200 : 404, path == NoticePath ? "application/json" : "application/octet-stream",
                found ? bytes : Encoding.UTF8.GetBytes("not found"));
        }
    }
}
