// Stand-in for the sign-in and licence server that the add-in's Geometry.ApiClient calls: an HttpListener on
// 127.0.0.1 with a free port, started in-process by the tests and by the example. It signs in the accounts the
// caller gives it (e-mail -> password) and keeps their sessions in memory, one bearer token each. Its licence part
// always refuses: a session never carries a licence token and is never marked active, so no licensed command passes.
// The session keys that the add-in reads through its hidden string table are written as those names (BgP, afS, Bgp, cOP).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SignInServer
{
    public sealed class SignInServer : IDisposable
    {
        private readonly Stubs.Loopback loopback;
        private readonly Dictionary<string, string> accounts;
        private readonly ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public SignInServer(IDictionary<string, string> accounts)
        {
            this.accounts = new Dictionary<string, string>(accounts, StringComparer.OrdinalIgnoreCase);
            loopback = new Stubs.Loopback(Answer);
        }

        /// <summary>The address to give the add-in as its server.</summary>
        public string BaseUrl => loopback.BaseUrl;

        public void Dispose() => loopback.Dispose();

        private void Answer(HttpListenerContext context)
        {
            Dictionary<string, object> body = Read(context.Request);
            string path = context.Request.Url.AbsolutePath;
            string authorization = context.Request.Headers["Authorization"] ?? "";
            string token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : "";
            sessions.TryGetValue(token, out string email);

            if (path == "/v1/auth/login")
            {
                string user = Text(body, "email") ?? "";
                if (accounts.TryGetValue(user, out string password) && password == Text(body, "password"))
                {
                    string newToken = Guid.NewGuid().ToString("N");
                    sessions[newToken] = user;
                    Write(context, 200, new Dictionary<string, object> { { "token", newToken } });
                }
                else Write(context, 401, Error("wrong e-mail or password"));
            }
            else if (path != "/v1/session" && path != "/v1/auth/validate") Write(context, 404, Error("no such path"));
            else if (email == null) Write(context, 401, Error("not signed in"));
            else if (path == "/v1/session")
            {
                // The session lasts a day from now; there is no licence token and the licence is not active.
                var session = new Dictionary<string, object>
                {
                    { "afS", email },
                    { "Bgp", DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ") },
                    { "cOP", false }
                };
                Write(context, 200, new Dictionary<string, object> { { "BgP", session } });
            }
            else if (accounts[email] == Text(body, "password")) Write(context, 200, new Dictionary<string, object>());
            else Write(context, 401, Error("wrong password"));
        }

        private Dictionary<string, object> Read(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return (string.IsNullOrWhiteSpace(text) ? null : json.DeserializeObject(text) as Dictionary<string, object>) ?? new Dictionary<string, object>();
            }
        }

        private static string Text(Dictionary<string, object> body, string key) =>
            body.TryGetValue(key, out object value) ? value as string : null;

        private static Dictionary<string, object> Error(string message) => new Dictionary<string, object> { { "message", message } };

        private void Write(HttpListenerContext context, int status, Dictionary<string, object> body) =>
            Stubs.Loopback.Send(context.Response, status, "application/json", Encoding.UTF8.GetBytes(json.Serialize(body)));
    }
}
