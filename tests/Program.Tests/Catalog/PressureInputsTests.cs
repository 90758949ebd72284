using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ALVARIX.Norralin.Pressao;
using Catalog;
using Xunit;

namespace Program.Tests.CatalogTests
{
    public class PressureInputsTests
    {
        /// <summary>
        /// Walks every nested control depth-first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private static Button ButtonWithText(Form form, string text) => All(form).OfType<Button>().First(b => b.Text == text);

        [Fact]
        public void Select_closes_with_Retry_for_the_pick_and_OK_keeps_the_typed_values()
        {
            var selection = new PointSelection { ProjectName = "Projeto" };
            selection.Assign(CampoSelecao.Passagem, new SelectionEntry { Identifier = "7", Quantity = 2, Note = "Registro" });
            using (var dialog = new SelectionDialog(new SettingsStore(), selection, false))
            {
                dialog.Show();
                // The first pick button belongs to input 2 (Origem), on the same row as its box.
                Button select = ButtonWithText(dialog, Resources.Strings.BAS());
                // The box on a row sits one unit lower than its button.
                select.Parent.Controls.OfType<TextBox>().First(t => t.Top == select.Top + 1).Text = "12";
                select.PerformClick();
                // A pick closes the dialog with Retry. The typed value survives in the defaults,
                // but GetValues stays null because the dialog did not close with OK.
                Assert.Equal(DialogResult.Retry, dialog.DialogResult);
                Assert.Equal(CampoSelecao.Origem, dialog.GetSelectedField());
                Assert.Equal("12", dialog.GetDefaultValues().Values[2]);
                Assert.Null(dialog.GetValues());
            }

            using (var dialog = new SelectionDialog(new SettingsStore(), selection, true))
            {
                dialog.Show();
                // Every box that shows "Não" is set to 40. Slots 6 and 18 are among them.
                foreach (TextBox box in All(dialog).OfType<TextBox>().Where(t => t.Text == "Não")) box.Text = "40";
                ButtonWithText(dialog, Resources.Strings.FN()).PerformClick();
                dialog.Close();
                Assert.Equal("40", dialog.GetValues().Values[6]);
                Assert.Equal("40", dialog.GetValues().Values[18]);
                // The catalogue entry assigned before the dialog opened is kept.
                Assert.Equal("Registro", dialog.GetCatalog()[CampoSelecao.Passagem].Note);
            }
        }

        [Fact]
        public void Settings_file_keeps_typed_numbers_and_ignores_read_only_and_bad_values()
        {
            // This is the user's real settings file, so its bytes are kept and put back
            // afterwards.
            string path = SettingsStore.SettingsFilePath();
            byte[] before = System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
            try
            {
                var store = new SettingsStore();
                // The comma is kept as typed, and the value reads back unchanged.
                store.Values[5] = "1,5";
                store.Values[3] = "99";
                store.Values[11] = "abc";
                store.SetEnabled(true);
                store.Save();
                // Keys count from 1 and ignore case, so A3 lands in slot 2. a4 and a12 hit slots 3
                // and 11, which keep their definition names whether written by Save or appended.
                // a99 has no slot and is skipped.
                System.IO.File.AppendAllLines(SettingsStore.SettingsFilePath(), new[] { "a12=abc", "a4=99", "A3=Origem 5", "a99=1" });

                SettingsStore loaded = SettingsStore.Load();
                Assert.Equal("1,5", loaded.Values[5]);
                Assert.Equal(SettingsStore.Definitions[3].Name, loaded.Values[3]);
                Assert.Equal(SettingsStore.Definitions[11].Name, loaded.Values[11]);
                Assert.Equal("Origem 5", loaded.Values[2]);
                Assert.True(loaded.IsEnabled());
                List<object> values = loaded.GetValues();
                // GetValues gives slot 11 as 0.2.
                Assert.Equal(0.2, values[11]);
                Assert.Equal(true, values[28]);
            }
            finally
            {
                // The file is the user's: it is put back as it was.
                if (before == null) System.IO.File.Delete(path); else System.IO.File.WriteAllBytes(path, before);
            }
        }

        [Fact]
        public void A_picked_element_occupies_only_one_slot()
        {
            var selection = new PointSelection();
            selection.Assign(CampoSelecao.Origem, new SelectionEntry { Identifier = "5" });
            // Assigning an identifier that is already in use moves it to the new field and clears
            // the old one.
            selection.Assign(CampoSelecao.Boiler, new SelectionEntry { Identifier = "5" });
            Assert.Null(selection[CampoSelecao.Origem]);
            Assert.Equal("5", selection[CampoSelecao.Boiler].Identifier);
            // Assigning null removes the last entry, which leaves the selection empty.
            selection.Assign(CampoSelecao.Boiler, null);
            Assert.True(selection.IsEmpty);
        }
    }
}
