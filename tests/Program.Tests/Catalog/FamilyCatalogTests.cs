using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALVARIX.Norralin.Familias;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Catalog;
using CatalogServer;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.CatalogTests
{
    public class FamilyCatalogTests : IDisposable
    {
        // The server address and the token are the user's settings: they are put back afterwards.
        private readonly string address = AppConfig.ProductName;
        private readonly string token = AppConfig.ReadProtectedToken();

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so every test's
        /// changes to these settings are undone.
        /// </summary>
        public void Dispose()
        {
            AppConfig.ProductName = address;
            AppConfig.WriteProtectedToken(token);
        }

        private static string CatalogueFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "catalogo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Registros"));
            // The GUID makes every catalogue file's contents unique.
            File.WriteAllText(Path.Combine(folder, "Registros", "Registro de gaveta.rfa"), "familia " + Guid.NewGuid());
            // The card image is these four bytes, and the image request must return exactly them.
            File.WriteAllBytes(Path.Combine(folder, "Registros", "Registro de gaveta.png"), new byte[] { 137, 80, 78, 71 });
            return folder;
        }

        [Fact]
        public async Task The_catalogue_is_listed_downloaded_and_the_family_loaded_into_the_project()
        {
            using (var server = FamilyCatalogServer.Start(CatalogueFolder()))
            {
                // The client reads the server address from AppConfig.ProductName.
                AppConfig.ProductName = server.BaseAddress;
                AppConfig.WriteProtectedToken("sessao-de-teste");

                Catalogo catalogo = await ALVARIXApi.CatalogoAsync();
                FamiliaInfo familia = catalogo.families.Single();
                Assert.Equal(new[] { "Registros" }, catalogo.categories);
                Assert.Equal("Registro de gaveta", familia.name);
                Assert.Equal(4, (await ALVARIXApi.ImagemCardAsync(familia)).Length);

                string caminho = await ALVARIXApi.BaixarFamiliaAsync(familia);
                Assert.True(familia.EmCache);
                Assert.Equal(familia.ArquivoCache, caminho);

                // The pane hands the path to its handler and raises the external event.
                var host = new Host();
                bool? ok = null;
                var handler = new FamilyPlacementHandler { FamilyPath = caminho, FamilyName = familia.name, ResultCallback = (sucesso, _) => ok = sucesso };
                // Raise runs the handler before it returns, so ok is already set when it is
                // checked.
                Assert.Equal(ExternalEventRequest.Accepted, ExternalEvent.Create(handler).Raise());
                Assert.True(ok);
                Assert.Contains(new FilteredElementCollector(host.Document).OfClass(typeof(Family)).ToElements(), f => f.Name == familia.name);
                // Loading also queues one placement request named after the family.
                Assert.Equal(familia.name, host.UIDocument.PlacementRequests.Single().Name);
            }
        }

        [Fact]
        public async Task Without_a_token_the_server_refuses_and_a_tampered_file_is_not_cached()
        {
            using (var server = FamilyCatalogServer.Start(CatalogueFolder()))
            {
                AppConfig.ProductName = server.BaseAddress;
                AppConfig.WriteProtectedToken(null);
                // With no token stored, the catalogue request fails with code 401.
                Assert.Equal(401, (await Assert.ThrowsAsync<CodedException>(() => ALVARIXApi.CatalogoAsync())).ErrorCode);

                AppConfig.WriteProtectedToken("sessao-de-teste");
                FamiliaInfo familia = (await ALVARIXApi.CatalogoAsync()).families.Single();
                // Once the listed hash no longer matches the file, the download throws and nothing
                // is cached.
                familia.sha256 = new string('0', 64);
                await Assert.ThrowsAsync<InvalidDataException>(() => ALVARIXApi.BaixarFamiliaAsync(familia));
                Assert.False(familia.EmCache);
                // An id the server does not know gives a null image instead of an exception.
                familia.id = "outra";
                Assert.Null(await ALVARIXApi.ImagemCardAsync(familia));
            }
        }

        [Fact]
        public void Placement_reports_a_missing_project()
        {
            var host = new Host();
            // With no open project, placement reports failure, and the message names the family.
            host.UIApplication.ActiveUIDocument = null;
            string mensagem = null;
            bool? ok = null;
            new FamilyPlacementHandler { FamilyPath = "x.rfa", FamilyName = "Registro", ResultCallback = (sucesso, texto) => { ok = sucesso; mensagem = texto; } }.Execute(host.UIApplication);
            Assert.False(ok);
            Assert.Contains("Registro", mensagem);
        }
    }
}
