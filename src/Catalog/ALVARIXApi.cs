using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ALVARIX.Norralin.Familias;
using Geometry;
using Hydraulics;

namespace Catalog
{
    /// <summary>
    /// Cliente do catálogo de famílias no servidor (endereço em AppConfig.ProductName): o catálogo,
    /// a imagem de cada card e o download do .rfa para a cache local.
    /// </summary>
    internal static class ALVARIXApi
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private static Uri Endereco(string caminho)
        {
            return new Uri(AppConfig.ProductName.TrimEnd('/') + "/familias/" + caminho);
        }

        private static async Task<byte[]> GetAsync(string caminho)
        {
            var pedido = new HttpRequestMessage(HttpMethod.Get, Endereco(caminho));
            string token = AppConfig.ReadProtectedToken();
            if (!string.IsNullOrEmpty(token))
                pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using (HttpResponseMessage resposta = await Http.SendAsync(pedido).ConfigureAwait(false))
            {
                int status = (int)resposta.StatusCode;
                if (!resposta.IsSuccessStatusCode)
                {
                    // The server's own text explains the refusal; without one the status text is shown.
                    string texto = (await resposta.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                    throw new CodedException(status, texto.Length > 0 ? texto : resposta.ReasonPhrase);
                }
                return await resposta.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        private static string Parte(string texto)
        {
            return Uri.EscapeDataString(texto ?? string.Empty);
        }

        /// <summary>O catálogo (categorias, famílias e licença).</summary>
        public static async Task<Catalogo> CatalogoAsync()
        {
            byte[] corpo = await GetAsync("catalogo").ConfigureAwait(false);
            return new JsonSerializer().DeserializeAs<Catalogo>(System.Text.Encoding.UTF8.GetString(corpo));
        }

        /// <summary>A imagem do card; null quando a família não tem imagem ou ela não pôde ser obtida.</summary>
        public static async Task<byte[]> ImagemCardAsync(FamiliaInfo familia)
        {
            try
            {
                return await GetAsync("imagem/" + Parte(familia.id)).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// O caminho local do .rfa: o da cache quando já está lá; senão baixa, confere o SHA-256
        /// publicado e grava na cache.
        /// </summary>
        public static async Task<string> BaixarFamiliaAsync(FamiliaInfo familia)
        {
            string arquivo = familia.ArquivoCache;
            if (File.Exists(arquivo))
                return arquivo;
            byte[] dados = await GetAsync("arquivo/" + Parte(familia.id) + "/" + Parte(familia.version)).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(familia.sha256) && !string.Equals(familia.sha256, Sha256(dados), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(familia.file_name);
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            File.WriteAllBytes(arquivo, dados);
            return arquivo;
        }

        private static string Sha256(byte[] dados)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(dados)).Replace("-", string.Empty);
        }

        /// <summary>Sai da conta: o token guardado é apagado e a sessão é encerrada.</summary>
        public static void Logout()
        {
            SessionManager.SignOut();
        }
    }
}
