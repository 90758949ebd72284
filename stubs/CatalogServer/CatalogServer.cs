// Stand-in for the family catalogue server that the family pane and the assistant reach through the
// server address setting. It serves a catalogue folder (<folder>\<category>\<family>.rfa, with an
// optional <family>.png card image beside it) over HTTP on 127.0.0.1 at a free port:
//   GET /familias/catalogo                     the catalogue JSON built from the folder
//   GET /familias/imagem/<id>                  the card image of a family
//   GET /familias/arquivo/<id>/<version>       the .rfa file of a family in that version
// Every request needs an "Authorization: Bearer <token>" header; without one it answers 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CatalogServer
{
    public sealed class FamilyCatalogServer : IDisposable
    {
        private readonly string folder;
        private readonly Stubs.Loopback loopback;

        private FamilyCatalogServer(string folder)
        {
            this.folder = folder;
            loopback = new Stubs.Loopback(Answer);
        }

        /// <summary>http://127.0.0.1:port, the value for the server address setting.</summary>
        public string BaseAddress => loopback.BaseUrl;

        /// <summary>Starts serving the folder on a free port of 127.0.0.1.</summary>
        public static FamilyCatalogServer Start(string folder) => new FamilyCatalogServer(Path.GetFullPath(folder));

        public void Dispose() => loopback.Dispose();

        private void Answer(HttpListenerContext context)
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Substring(7).Trim().Length == 0)
            {
                Stubs.Loopback.Send(context.Response, 401, "text/plain", Encoding.UTF8.GetBytes("token ausente"));
                return;
            }
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            List<Family> families = Scan();
            if (parts.Length == 2 && parts[0] == "familias" && parts[1] == "catalogo")
            {
                var catalogue = new Dictionary<string, object>
                {
                    ["categories"] = families.Select(f => f.Category).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToArray(),
                    ["families"] = families.Select(f => f.Describe()).ToArray()
                };
                Stubs.Loopback.Send(context.Response, 200, "application/json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(catalogue)));
                return;
            }
            Family family = parts.Length >= 3 && parts[0] == "familias" ? families.FirstOrDefault(f => f.Id == parts[2]) : null;
            if (family != null && parts.Length == 3 && parts[1] == "imagem" && File.Exists(Path.ChangeExtension(family.Path, ".png")))
            {
                Stubs.Loopback.Send(context.Response, 200, "image/png", File.ReadAllBytes(Path.ChangeExtension(family.Path, ".png")));
                return;
            }
            if (family != null && parts.Length == 4 && parts[1] == "arquivo" && parts[3] == family.Version)
            {
                Stubs.Loopback.Send(context.Response, 200, "application/octet-stream", File.ReadAllBytes(family.Path));
                return;
            }
            Stubs.Loopback.Send(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("não encontrado"));
        }

        private List<Family> Scan()
        {
            var families = new List<Family>();
            foreach (string directory in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
                foreach (string file in Directory.GetFiles(directory, "*.rfa").OrderBy(f => f, StringComparer.Ordinal))
                    families.Add(new Family(file, Path.GetFileName(directory)));
            return families;
        }

        private sealed class Family
        {
            public Family(string path, string category)
            {
                Path = path;
                Category = category;
                Id = System.IO.Path.GetFileNameWithoutExtension(path);
                Bytes = File.ReadAllBytes(path);
                using (var sha = SHA256.Create())
                    Sha256 = BitConverter.ToString(sha.ComputeHash(Bytes)).Replace("-", "").ToLowerInvariant();
                // The version follows the content, so a changed file gets a new version.
                Version = Sha256.Substring(0, 8);
            }

            public string Path { get; }
            public string Category { get; }
            public string Id { get; }
            public byte[] Bytes { get; }
            public string Sha256 { get; }
            public string Version { get; }

            public Dictionary<string, object> Describe() => new Dictionary<string, object>
            {
                ["id"] = Id,
                ["name"] = Id,
                ["category"] = Category,
                ["manufacturer"] = "",
                ["version"] = Version,
                ["size"] = Bytes.LongLength,
                ["file_name"] = System.IO.Path.GetFileName(Path),
                ["sha256"] = Sha256
            };
        }
    }
}
