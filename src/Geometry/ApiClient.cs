using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Catalog;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// Cliente HTTP do servidor de contas: entrada, sessão (com o token de licença) e nova
    /// confirmação da senha. O endereço base é AppConfig.ProductName; o token de acesso fica
    /// guardado protegido em AppConfig. Respostas fora de 2xx viram CodedException com o código
    /// HTTP, o contexto e o corpo do erro.
    /// </summary>
    internal static class ApiClient
    {
        // The server's certificate passes through the same pin check that SessionManager resets
        // and reads after each call.
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = global::Calculator.CertificateValidator.ValidateServerCertificate
        })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private static readonly JsonSerializer Serializer = new JsonSerializer();

        private static string accessToken;

        /// <summary>The token in memory, else the one stored by an earlier sign-in.</summary>
        private static string Token => accessToken ?? (accessToken = AppConfig.ReadProtectedToken());

        /// <summary>
        /// Signs the user in. The token the server gives is kept and stored with the e-mail, so
        /// SessionManager.HasAccount holds from then on. The body is returned for its status.
        /// </summary>
        public static async Task<Dictionary<string, object>> LoginAsync(string user, string password)
        {
            Dictionary<string, object> body = await SendAsync("/v1/auth/login", new Dictionary<string, object>
            {
                { "email", user },
                { "password", password },
                { "device", SessionManager.DeviceId }
            }, false).ConfigureAwait(false);
            string token = body.TryGetValue("token", out object value) && value != null ? Convert.ToString(value) : null;
            if (!string.IsNullOrEmpty(token))
            {
                accessToken = token;
                AppConfig.UserEmail = user;
                AppConfig.WriteProtectedToken(token);
            }
            return body;
        }

        /// <summary>
        /// The session of the stored token. The nonce and this machine's fingerprint go with it,
        /// because a licence token must name both.
        /// </summary>
        public static Task<Dictionary<string, object>> FetchSessionAsync(string nonce)
        {
            return SendAsync("/v1/session", new Dictionary<string, object>
            {
                { "nonce", nonce },
                { "hardware_id", global::Calculator.HardwareFingerprint.GetFingerprint() },
                { "device", SessionManager.DeviceId }
            }, true);
        }

        /// <summary>Confirms the password of the signed-in user; a wrong one gives a 401.</summary>
        public static Task<Dictionary<string, object>> ValidateTokenAsync(string password)
        {
            return SendAsync("/v1/auth/validate", new Dictionary<string, object> { { "password", password } }, true);
        }

        /// <summary>Forgets the token in memory and the stored one.</summary>
        public static void ClearTokens()
        {
            accessToken = null;
            AppConfig.WriteProtectedToken(null);
        }

        private static async Task<Dictionary<string, object>> SendAsync(string path, Dictionary<string, object> payload, bool authorized)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, AppConfig.ProductName.TrimEnd('/') + path))
            {
                request.Content = new StringContent(Serializer.Serialize(payload), Encoding.UTF8, "application/json");
                // Without a stored token the server answers 401, as for an expired one.
                if (authorized && !string.IsNullOrEmpty(Token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                using (HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> body = null;
                    try { body = string.IsNullOrWhiteSpace(text) ? null : Serializer.Deserialize(text) as Dictionary<string, object>; }
                    catch { }
                    if (!response.IsSuccessStatusCode)
                    {
                        string context = body != null && body.TryGetValue("context", out object ctx) ? ctx as string : null;
                        string message = body != null && body.TryGetValue("message", out object msg) && msg != null ? Convert.ToString(msg) : response.ReasonPhrase;
                        throw new CodedException((int)response.StatusCode, message, context, body);
                    }
                    return body ?? new Dictionary<string, object>();
                }
            }
        }
    }
}
