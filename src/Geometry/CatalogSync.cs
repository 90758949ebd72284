using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Catalog;

namespace Geometry
{
    /// <summary>
    /// Synchronisation with the corporate family browser on the server (AppConfig.ProductName): reads
    /// its published catalogue, falling back to the local family cache when the server cannot be
    /// reached, and uploads the chosen families.
    /// </summary>
    internal static class CatalogSync
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        private static Uri Address(string path) => new Uri(AppConfig.ProductName.TrimEnd('/') + "/navegador/" + path);

        private static HttpRequestMessage Request(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, Address(path));
            string token = AppConfig.ReadProtectedToken();
            if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        /// <summary>
        /// The server's catalogue. A refused request (401/403) throws CodedException2; when the
        /// server cannot be reached, the local cache is scanned and its result carries the reason.
        /// </summary>
        internal static async Task<CatalogCache.CatalogResult> ScanAsync(CancellationToken cancellation)
        {
            string host = Address(string.Empty).Host;
            int status;
            try
            {
                using (HttpResponseMessage response = await Http.SendAsync(Request(HttpMethod.Get, "catalogo"), cancellation).ConfigureAwait(false))
                {
                    status = (int)response.StatusCode;
                    if (response.IsSuccessStatusCode)
                        return CatalogCache.LoadCatalog(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
            catch (HttpRequestException)
            {
                status = 0;
            }
            if (status == 401 || status == 403) throw new CodedException2(status, null);
            cancellation.ThrowIfCancellationRequested();
            CatalogCache.CatalogResult local = CatalogCache.ScanCatalogFolder(AppConfig.DataFolder());
            local.Message = CatalogCache.ErrorMessage(status, null, host);
            return local;
        }

        /// <summary>
        /// Uploads the product's family file with its guide; returns the SHA-256 of the file sent.
        /// A refusal throws CodedException2 with the HTTP status.
        /// </summary>
        internal static async Task<string> UploadAsync(CatalogCache.ProductRecord product, IProgress<string> progress, CancellationToken cancellation)
        {
            string file = File.Exists(product.SourcePath) ? product.SourcePath : Path.Combine(AppConfig.DataFolder(), CatalogCache.BuildCacheFileName(product.Code, product.Revision));
            byte[] data = File.ReadAllBytes(file);
            string sha = CatalogCache.ComputeSha256(data);
            progress?.Report(product.DisplayName + " (" + CatalogCache.FormatSize(data.LongLength) + ")");
            HttpRequestMessage request = Request(HttpMethod.Put, "produtos/" + Uri.EscapeDataString(product.Code) + "/" + Uri.EscapeDataString(product.Revision));
            var content = new MultipartFormDataContent();
            content.Add(new StringContent(new Hydraulics.JsonSerializer().Serialize(product), Encoding.UTF8, "application/json"), "guia");
            content.Add(new ByteArrayContent(data), "arquivo", Path.GetFileName(file));
            content.Add(new StringContent(sha), "sha256");
            request.Content = content;
            using (HttpResponseMessage response = await Http.SendAsync(request, cancellation).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new CodedException2((int)response.StatusCode, null);
            }
            return sha;
        }
    }
}
