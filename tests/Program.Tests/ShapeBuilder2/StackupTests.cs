using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Charting;
using Geometry;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.ShapeBuilder2Tests
{
    /// <summary>The override ("stackup") store, kept as JSON files in the storage folder.</summary>
    public class StackupTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "stackups-" + Guid.NewGuid().ToString("N"));
        private readonly ComponentType bend = ShapeBuilder2.FindItemByName(S.bqC());

        /// <summary>
        /// CurrentFamilyName is the storage folder the store reads and writes.
        /// </summary>
        public StackupTests() { ShapeBuilder2.CurrentFamilyName = folder; }

        public void Dispose()
        {
            // The folder is static state; it is reset to null so no later test writes into the
            // deleted folder.
            ShapeBuilder2.CurrentFamilyName = null;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private string Key => ShapeBuilder2.BuildKey(bend, S.bQq(), 0);

        private static Sheet Sheet(double thickness, double? value, string label = null)
        {
            var sheet = new Sheet { Thickness = thickness };
            sheet.Overrides[S.bqe()] = value;
            if (label != null) sheet.Labels[S.bqe()] = label;
            return sheet;
        }

        [Fact]
        public void OverrideIsSavedAndReadBack()
        {
            // SaveRecord returns the path of the file it wrote.
            string path = ShapeBuilder2.SaveRecord(Key, Sheet(100, 300, "site"), "c1");
            Assert.True(File.Exists(path));
            EvaluationContext context = ShapeBuilder2.CreateEvaluationWithBonus(bend, 100);
            Assert.Equal(300, context.Variables[S.bqe()]);
            Assert.Equal(S.EmptyText() + S.OverrideNotePrefix() + "site", context.Messages[S.bqe()]);
            // Another size has no sheet, so it keeps the computed value.
            Assert.Equal(140, ShapeBuilder2.CreateEvaluationWithBonus(bend, 50).Variables[S.bqe()]);
        }

        [Fact]
        public void SavingReplacesTheSheetOfTheSameSizeAndKeepsThemInOrder()
        {
            ShapeBuilder2.SaveRecord(Key, Sheet(100, 300), "c1");
            ShapeBuilder2.SaveRecord(Key, Sheet(50, 150), "c2");
            // A sheet with the same thickness replaces the earlier one. The code stays "c1" from
            // the first save, and sheets come back sorted by thickness, not in save order.
            ShapeBuilder2.SaveRecord(Key, Sheet(100, 310), "c3");
            Stackup stackup = ShapeBuilder2.LoadStackup(Key);
            Assert.Equal("c1", stackup.Code);
            Assert.Equal(new[] { 50.0, 100.0 }, stackup.Sheets.Select(s => s.Thickness));
            Assert.Equal(310, stackup.FindByThickness(100).Overrides[S.bqe()]);
        }

        [Fact]
        public void SavingOverAnUnreadableFileKeepsIt()
        {
            string path = ShapeBuilder2.SaveRecord(Key, Sheet(100, 300), "c1");
            File.WriteAllText(path, "{ not json");
            // A file that cannot be read makes the save throw, and the file is left exactly as it
            // was.
            Assert.ThrowsAny<Exception>(() => ShapeBuilder2.SaveRecord(Key, Sheet(50, 150), "c2"));
            Assert.Equal("{ not json", File.ReadAllText(path));
        }

        [Fact]
        public void OnlyPositiveOverridesApply()
        {
            var context = new EvaluationContext();
            context.Variables[S.bqe()] = 240;
            // Null, zero and negative overrides all leave the computed 240 in place.
            foreach (double? value in new double?[] { null, 0, -5 })
                ShapeBuilder2.ApplyBonuses(context, Sheet(100, value), null);
            Assert.Equal(240, context.Variables[S.bqe()]);
            // A symmetric stackup puts a different prefix on the message.
            ShapeBuilder2.ApplyBonuses(context, Sheet(100, 260), new Stackup { IsSymmetric = true });
            Assert.Equal(260, context.Variables[S.bqe()]);
            Assert.StartsWith(S.SymmetricPrefix(), context.Messages[S.bqe()]);
        }

        [Fact]
        public void BadFilesReadAsNothing()
        {
            Stackup stackup = new Stackup { Name = Key };
            stackup.Sheets.Add(Sheet(0, 1));
            stackup.Sheets.Add(Sheet(80, null));
            // WriteSaveData returns the path it wrote, which is reused below to corrupt the file.
            ShapeBuilder2.WriteSaveData(stackup);
            // A sheet without a positive size is dropped; a null override is kept as null.
            Sheet read = ShapeBuilder2.LoadStackup(Key).Sheets.Single();
            Assert.Null(read.Overrides[S.bqe()]);
            File.WriteAllText(ShapeBuilder2.WriteSaveData(stackup), "{ not json");
            // Loading a corrupt file gives null instead of throwing, while saving over one throws.
            Assert.Null(ShapeBuilder2.LoadStackup(Key));
            // Valid JSON that is not an object also reads as null.
            Assert.Null(ShapeBuilder2.ParseStackup("[1, 2]"));
            Assert.Null(ShapeBuilder2.LoadStackup("missing"));
        }
    }
}
