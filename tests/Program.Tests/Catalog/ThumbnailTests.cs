using System;
using System.IO;
using Autodesk.Revit.DB;
using Catalog;
using Program.Tests.Common;
using Xunit;
using Strings = Resources.Strings;

namespace Program.Tests.CatalogTests
{
    public class ThumbnailTests
    {
        // The export itself formats its work folder's GUID with a hidden format string, which the
        // string-table stand-in cannot supply; the refusals before it are what runs here.
        [Fact]
        public void An_existing_thumbnail_is_kept_and_a_temporary_family_is_refused_before_any_work()
        {
            var host = new Host();
            Document family = new Document(host.Application, "Registro", true);
            string png = Path.Combine(Path.GetTempPath(), "Registro-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(png, new byte[] { 1 });

            Assert.Equal(Strings.BLk(), ThumbnailExporter.ExportThumbnail(family, png, false, 128));
            Assert.Equal(Strings.BLL(), ThumbnailExporter.ExportThumbnail(family, png, true, 128, null, Strings.BlH() + "Registro.rfa"));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(png));
        }
    }
}
