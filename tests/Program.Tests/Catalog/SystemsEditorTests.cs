/*
 * Tests the systems editor's change model: rows built from model systems followed by the standard
 * catalogue, the status of each row, and the rename plan with its order and conflicts. Rows()
 * builds two systems, given in reverse order, and returns the full row list together with the rows
 * for ids 1 and 2, so each test can change those rows and then call BuildEntries. The last test
 * covers colour parsing and classification labels in TextHelpers.
 */
using System.Collections.Generic;
using System.Linq;
using Catalog;
using Xunit;
using Strings = Resources.Strings;

namespace Program.Tests.CatalogTests
{
    public class SystemsEditorTests
    {
        /// <summary>
        /// Every system built here gets the classification Strings.aSu(), which is the key the last
        /// test maps to the first classification label.
        /// </summary>
        private static TextHelpers.ModelSystemType System(long id, string name, string code) =>
            new TextHelpers.ModelSystemType { Id = id, Name = name, Abbreviation = code, Classification = Strings.aSu() };

        private static (List<ChangeReport.ChangeItem>, ChangeReport.ChangeItem, ChangeReport.ChangeItem) Rows()
        {
            List<ChangeReport.ChangeItem> rows = ChangeReport.BuildChanges(new[] { System(2, "Pluvio", "PL"), System(1, "Lodo", "LD") });
            // Catalogue rows have no Source, so the null-conditional keeps them out of these
            // lookups.
            return (rows, rows.Single(r => r.Source?.Id == 1), rows.Single(r => r.Source?.Id == 2));
        }

        [Fact]
        public void The_editor_lists_the_systems_then_the_catalogue_and_orders_renames_so_names_are_freed_first()
        {
            var (rows, lodo, pluvio) = Rows();
            // The systems are passed in as Pluvio and then Lodo, but the rows come out as Lodo and
            // then Pluvio.
            Assert.Equal(new[] { "Lodo", "Pluvio" }, rows.Take(2).Select(r => r.Name));
            // Both systems come first, followed by every standard catalogue entry, starting with
            // entry 0 at index 2.
            Assert.Equal(2 + TextHelpers.StandardCatalog.Count, rows.Count);
            Assert.Same(TextHelpers.StandardCatalog[0], rows[2].Target);
            Assert.All(rows, r => Assert.Equal(Strings.BeO(), ChangeReport.GetStatus(r)));
            // A system read without a classification is unchanged too.
            var unclassified = System(3, "Gas", "GS");
            // Clearing the classification checks that a missing value still counts as unchanged
            // rather than as edited.
            unclassified.Classification = null;
            Assert.Equal(Strings.BeO(), ChangeReport.GetStatus(ChangeReport.BuildChanges(new[] { unclassified })[0]));

            lodo.Name = "Pluvio";
            pluvio.Name = "Fluido";
            List<ChangeReport.ChangeEntry> plan = ChangeReport.BuildEntries(rows, false);
            // The rename away from "Pluvio" comes before Lodo takes that name, so neither step
            // finds the name already in use.
            Assert.Equal(new[] { "Pluvio", "Lodo" }, plan.Select(e => e.DisplayName()));
            Assert.All(plan, e => Assert.Null(e.Conflict));
            Assert.Equal(Strings.Bep(), plan[0].Status);
        }

        [Fact]
        public void Swapped_names_wait_on_each_other_and_are_both_blocked()
        {
            var (rows, lodo, pluvio) = Rows();
            lodo.Name = "Pluvio";
            // A straight swap has no safe order: each rename needs the other name freed first.
            pluvio.Name = "Lodo";
            List<ChangeReport.ChangeEntry> plan = ChangeReport.BuildEntries(rows, false);
            Assert.Equal(2, plan.Count);
            // Both entries stay in the plan, and each is marked with the same kind of conflict
            // instead of one being dropped.
            Assert.All(plan, e => Assert.StartsWith(Strings.Bez(), e.Conflict));
        }

        [Fact]
        public void A_name_taken_by_an_unchanged_system_and_a_locked_row_are_reported()
        {
            var (rows, lodo, pluvio) = Rows();
            lodo.Name = "Pluvio";
            pluvio.IsLocked = true;
            pluvio.Priority = 3;
            List<ChangeReport.ChangeEntry> plan = ChangeReport.BuildEntries(rows, false);
            // A locked row's conflict text includes its priority, here "3", between the two
            // resource strings.
            Assert.Equal(Strings.Bex() + "3" + Strings.BeY(), plan.Single(e => e.Change == pluvio).Conflict);
            // Pluvio is locked and keeps its name, so Lodo's rename to "Pluvio" is reported as a
            // name already in use.
            Assert.StartsWith(Strings.Ber() + "Pluvio", plan.Single(e => e.Change == lodo).Conflict);
        }

        [Fact]
        public void Colours_compare_by_value_and_unknown_classifications_fall_back_to_their_key()
        {
            // Spaces around the components are tolerated.
            Assert.True(TextHelpers.TryParseColor(" 0, 128 ,255", out byte r, out byte g, out byte b));
            Assert.Equal((0, 128, 255), (r, g, b));
            // 256 is outside the byte range, so parsing fails.
            Assert.False(TextHelpers.TryParseColor("256,0,0", out _, out _, out _));
            var row = ChangeReport.CreateNew();
            Assert.Equal(Strings.BDj(), ChangeReport.GetStatus(row));
            // A classification key with no known label is returned unchanged.
            Assert.Equal("xyz", TextHelpers.GetClassificationLabel("xyz"));
            Assert.Equal(TextHelpers.SystemClassifications[0].Label, TextHelpers.GetClassificationLabel(Strings.aSu()));
        }
    }
}
