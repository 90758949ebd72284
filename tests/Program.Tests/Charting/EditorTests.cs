using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Catalog;
using Autodesk.Revit.UI;
using DB = Autodesk.Revit.DB;
using Charting;
using Geometry;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.Charting
{
    /// <summary>The family generator and editor, driven through its own controls.</summary>
    [Collection("Charting")]
    public class EditorTests
    {
        /// <summary>
        /// Private fields are read by name. A renamed field breaks the test only at run time.
        /// </summary>
        internal static T Get<T>(object owner, string field)
            => (T)PastLicence.Get(owner, field);

        /// <summary>Shows the editor and picks a component type and its size.</summary>
        internal static MainForm Open(string type, string size)
        {
            var form = new MainForm();
            form.Show();
            Pick(form, type, size);
            return form;
        }

        /// <summary>
        /// Direct children are searched first, then each child depth-first. The result is null when
        /// no button has that text.
        /// </summary>
        internal static Button Button(Control parent, string text)
            => parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
               ?? parent.Controls.Cast<Control>().Select(c => Button(c, text)).FirstOrDefault(b => b != null);

        /// <summary>Runs an action on the next modal dialog of type T once it is open.</summary>
        internal static void OnDialog<T>(Action<T> action) where T : Form
        {
            // A Windows Forms timer ticks on the UI thread while the modal dialog pumps messages.
            // That lets the action run inside the dialog's loop. If the dialog never opens, the
            // timer keeps polling.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (dialog == null) return;
                // The timer is disposed before the action so the action runs once even if it pumps
                // messages.
                timer.Dispose();
                action(dialog);
            };
            timer.Start();
        }

        /// <summary>Picks a component type of the catalogue and its size, as a user does.</summary>
        internal static void Pick(MainForm form, string type, string size)
        {
            ComponentType component = ShapeBuilder2.FindItemByName(type);
            CatalogNode kind = ProviderCatalog.FindByOption(component);
            Get<ComboBox>(form, "kindCombo").SelectedItem = kind;
            // The category list has one entry ahead of the children, so the child's index is
            // shifted by one.
            Get<ComboBox>(form, "categoryBox").SelectedIndex = kind.GetMatchingChildren().IndexOf(component) + 1;
            Get<TextBox>(form, "amountBox").Text = size;
        }

        [Fact]
        public void The_command_opens_the_editor_where_a_sized_component_is_drawn_and_accepted_and_becomes_a_family_in_the_project()
        {
            var host = new Host();
            // The template folder is new and empty, so only the template written below exists.
            host.Application.FamilyTemplatePath = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "modelos-" + Guid.NewGuid().ToString("N"))).FullName;
            string file = System.IO.Path.Combine(AppConfig.DataFolder(), "Curva 1.rfa");
            // Values are captured inside the Shown handler and asserted after the command returns.
            // A failed assert inside the handler would not end the test cleanly.
            int solids = 0, rows = 0, inked = 0;
            string outOfRange = null, message = null, report = null;
            ChartSettings definition = null;
            // The result dialog is closed as soon as it opens so the command can finish. Its
            // labels are joined with "|".
            Host.WhenShown<ResultDialog>(dialog => { report = string.Join("|", dialog.Controls[0].Controls.OfType<Label>().Select(l => l.Text)); dialog.Close(); });
            try
            {
                Result result = Host.BehindLicence(() => FamilyEditorCommand.ShowEditorWithOptions(host.UIApplication, null, null, null, editor => editor.Shown += (sender, e) =>
                {
                    // A size of 5000 is out of range. Its error text is kept before the valid 100
                    // replaces it.
                    Pick(editor, "bqC", "5000");
                    outOfRange = Get<Label>(editor, "errorLabel").Text;
                    Get<TextBox>(editor, "amountBox").Text = "100";
                    definition = Get<ChartSettings>(editor, "definition");
                    solids = definition.Sectors.Count;
                    rows = Get<DataGridView>(editor, "primaryGrid").Rows.Count;
                    Panel preview = Get<Panel>(editor, "chartPanel");
                    using (var image = new Bitmap(preview.Width, preview.Height))
                    {
                        preview.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
                        // Every fourth pixel in each direction is sampled. Any non-white pixel
                        // shows the preview drew something.
                        for (int x = 0; x < image.Width; x += 4)
                            for (int y = 0; y < image.Height; y += 4)
                                if (image.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) inked++;
                    }
                    Get<TextBox>(editor, "fileNameBox").Text = "Curva 1";
                    // The host has a template for the definition's category.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(host.Application.FamilyTemplatePath, definition.CurrencyCode + ".rft"), "");
                    // Accepting from inside the Shown handler lets the whole command run to
                    // completion in this call.
                    Get<Button>(editor, "actionButton").PerformClick();
                }, null, null, out message));

                Assert.Equal(Result.Succeeded, result);
                Assert.Equal("Curva 1", message);
                // The family file is written, the family is loaded into the project and the dialog reports it.
                Assert.True(System.IO.File.Exists(file));
                Assert.StartsWith("1 família criada.|", report);
                DB.Family family = new DB.FilteredElementCollector(host.Document).OfClass(typeof(DB.Family)).Cast<DB.Family>().Single(f => f.Name == "Curva 1");
                DB.Document content = host.Document.EditFamily(family);
                Model model = ShapeBuilder.BuildModelCore(definition);
                List<DB.GenericForm> forms = content.Elements.OfType<DB.GenericForm>().ToList();
                // Locked panels make no form, and void panels become non-solid forms.
                Assert.Equal(model.Panels.Count(p => !p.IsLocked), forms.Count);
                Assert.Equal(model.Panels.Count(p => !p.IsLocked && p.IsVoid), forms.Count(f => !f.IsSolid));
                Assert.Equal(definition.Series.Where(s => s.IsShown).Select(s => s.MinLimit.Value),
                    content.Elements.OfType<DB.ConnectorElement>().Select(c => Math.Round(c.get_Parameter(DB.BuiltInParameter.CONNECTOR_DIAMETER).AsDouble() * 304.8, 6)));
                // Family parameters are created in the same order as the definition's units.
                Assert.Equal(definition.Units.Select(u => u.Prefix), content.FamilyManager.Parameters.Cast<DB.FamilyParameter>().Select(p => p.Definition.Name));

                // A definition whose category has no template is refused by the host; the others are still made.
                FamilyCounts counts = FamilyWriter.CreateFamilies(host.UIApplication, null, new[] { new ChartSettings { DefaultName = "Sem modelo", CurrencyCode = "outra" }, definition }, null);
                // Only the definition that has a template is counted.
                Assert.Equal(1, counts.count);
                Assert.StartsWith("Sem modelo" + S.eg(), Assert.Single(counts.errors));
            }
            finally
            {
                // The family file sits in the real data folder, so it is removed even on failure.
                System.IO.File.Delete(file);
                System.IO.Directory.Delete(host.Application.FamilyTemplatePath, true);
            }
            // The ribbon command itself is refused without a licence.
            string refusal = null;
            // Outside BehindLicence the same command is cancelled.
            Assert.Equal(Result.Cancelled, new ALVARIX.Norralin.Licenca.P_CriarEditarFamiliasCommand().Execute(host.CommandData, ref refusal, new DB.ElementSet()));
            Assert.StartsWith(S.Bqr(), outOfRange);
            Assert.True(solids > 0);
            Assert.Equal(solids, rows);
            Assert.True(inked > 0);
        }

        /// <summary>Removes every family parameter with the parameter grid's own button.</summary>
        internal static void RemoveParameters(MainForm form)
        {
            DataGridView parameters = Get<DataGridView>(form, "tertiaryGrid");
            // PerformClick does nothing on a button the user cannot select, so the tab that holds
            // it is shown first.
            Get<TabControl>(form, "tabs").SelectedTab = Get<TabPage>(form, "detailTab");
            // The loop runs once per starting row. A click that removed nothing would then end the
            // loop instead of spinning forever.
            for (int left = parameters.Rows.Count; left > 0; left--)
            {
                parameters.CurrentCell = parameters.Rows[0].Cells[0];
                Button(form, S.BPa()).PerformClick();
            }
        }

        [Fact]
        public void Edits_in_the_grids_reach_the_definition_and_bad_cells_are_flagged()
        {
            using (MainForm form = Open("bqC", "100"))
            {
                ChartSettings definition = Get<ChartSettings>(form, "definition");
                DataGridViewRow solid = Get<DataGridView>(form, "primaryGrid").Rows[0];
                // The cell takes name=value text and writes the value into the sector's Values.
                solid.Cells[S.BPe()].Value = "folga=7";
                Assert.Equal(7, definition.Sectors[0].Values["folga"]);
                // Text the cell cannot read is flagged on the row's first cell.
                solid.Cells[S.BPf()].Value = "1;2";
                Assert.Equal(S.Bpi(), solid.Cells[0].ToolTipText);

                // Read-only connector rows are skipped. The first editable one is used.
                DataGridViewRow connector = Get<DataGridView>(form, "secondaryGrid").Rows.Cast<DataGridViewRow>().First(r => !r.Cells[S.Zc()].ReadOnly);
                connector.Cells[S.Zc()].Value = "5000";
                // An out-of-range size clears the limit rather than keeping the old one.
                Assert.Null(((SeriesConfig)connector.Tag).MinLimit);
                connector.Cells[S.Zc()].Value = "75";
                Assert.Equal(75, ((SeriesConfig)connector.Tag).MinLimit);

                DataGridViewRow parameter = Get<DataGridView>(form, "tertiaryGrid").Rows[0];
                // An empty name still reaches the definition but is flagged on the row.
                parameter.Cells[S.akK()].Value = "";
                Assert.Equal("", definition.Units[0].Prefix);
                Assert.Equal(S.BpO(), parameter.Cells[0].ToolTipText);
            }
        }

        [Fact]
        public void A_definition_is_read_from_JSON_and_copied_out()
        {
            using (MainForm form = Open("bqC", "100"))
            {
                form.LoadText("lixo");
                Assert.StartsWith(S.BgO(), Get<Label>(form, "statusLabel2").Text);

                form.LoadText(DefinitionTests.DefinitionJson());

                Assert.True(form.IsFlagged());
                Assert.Equal(S.BPX(), Get<Label>(form, "statusLabel2").Text);
                Assert.Equal("Curva teste", Get<ChartSettings>(form, "definition").DefaultName);
                // The entry that is not a sector gives no grid row.
                Assert.Single(Get<DataGridView>(form, "primaryGrid").Rows.Cast<DataGridViewRow>());
                // A loaded definition is not accepted until it is named.
                Assert.Contains(S.BQq(), form.CollectWarnings());

                Get<TextBox>(form, "fileNameBox").Text = "Curva 2";
                Button(form, "Copiar JSON").PerformClick();
                // The copy carries the name typed in the file box, not the loaded one. Clipboard
                // access needs an STA thread.
                Assert.Contains("\"Curva 2\"", Clipboard.GetText());
            }
        }

        [Fact]
        public void A_component_given_by_its_opener_is_checked_before_it_is_handed_on()
        {
            using (var form = new MainForm(true, new Layer { Name = "bqC", MinValue = 100 }))
            {
                form.Show();
                // The layer selects its type and writes its size in the invariant format of the string table.
                Assert.Equal("bqC", form.SelectedCategory().Identifier);
                Assert.Equal(100d.ToString(S.KP(), System.Globalization.CultureInfo.InvariantCulture), Get<TextBox>(form, "amountBox").Text);
                Get<TextBox>(form, "amountBox").Text = "100";
                Assert.Contains(S.BQR(), form.CollectWarnings());
                Assert.False(Get<Button>(form, "actionButton").Enabled);

                // A slash is not allowed in the family file name.
                Get<TextBox>(form, "fileNameBox").Text = "Curva/1";
                Assert.Contains(S.BQr(), form.CollectWarnings());
                Get<TextBox>(form, "fileNameBox").Text = "Curva 1";
                // With the parameters removed (the stand-in table flags their defaults) nothing is left to check.
                RemoveParameters(form);
                Assert.Empty(form.CollectWarnings());
                Get<CheckBox>(form, "includeDetailsBox").Checked = true;

                Get<Button>(form, "actionButton").PerformClick();

                // Accepting closes the form with OK and hands the report and the chosen options to
                // the opener.
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("Curva 1", form.GetReports().Single().DefaultName);
                Assert.True(form.GetReportOptions().IncludeViews);
                Assert.True(form.GetReportOptions().confirm);
            }
        }

        [Fact]
        public void A_lookup_lists_what_it_cannot_match_and_applies_confirmed_values()
        {
            using (MainForm form = Open("bqC", "100"))
            {
                ComponentType type = form.SelectedCategory();
                Get<TextBox>(form, "logBox").Text = "zzz";
                Get<Button>(form, "runButton").PerformClick();
                // A term the lookup cannot match is named in the count label.
                Assert.StartsWith(S.cNv() + "zzz" + S.cNW(), Get<Label>(form, "countLabel").Text);

                // A formula other than the type's key one is chosen.
                ColumnFormula formula = type.GetApplicable(form.GetCurrentReport()).First(f => f.Id != ShapeBuilder2.FindByKey(type)?.Label);
                string shown = null;
                // The handler is set up before RunQuery because the confirmation dialog is modal
                // and blocks until it closes.
                OnDialog<MessageDialog>(dialog => { shown = dialog.Text; dialog.AcceptButton.PerformClick(); });

                var group = form.RunQuery(new List<ValueRecord> { new ValueRecord { Name = formula.Id, MinValue = 42 } }, "pedido", true);

                Assert.Equal(S.BRg(), shown);
                Assert.Single(group.Items);
                Assert.Equal(42, form.GetCurrentReport().GetVariable(formula.Id));
                // A value applied from the lookup is marked with its own message.
                Assert.Equal(S.Bmx(), form.GetCurrentReport().Messages[formula.Id]);
            }
        }

        /// <summary>
        /// Posted callbacks are queued rather than run. The reply's continuations then run only on
        /// this thread when the test loop drains the queue.
        /// </summary>
        private sealed class QueuedContext : System.Threading.SynchronizationContext
        {
            private readonly System.Collections.Concurrent.ConcurrentQueue<Action> pending = new System.Collections.Concurrent.ConcurrentQueue<Action>();
            public override void Post(System.Threading.SendOrPostCallback d, object state) => pending.Enqueue(() => d(state));
            /// <summary>
            /// Work queued while draining is run in the same pass.
            /// </summary>
            public void RunPending() { while (pending.TryDequeue(out Action next)) next(); }
        }

        [Fact]
        public void A_generation_asks_the_chosen_provider_and_reports_its_answer()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "charting-ai-" + Guid.NewGuid().ToString("N"));
            AssistantService.DataFolderOverride = folder;
            // The provider chosen for a generation is remembered in the user's data folder.
            string choice = System.IO.Path.Combine(AssistantService.DefaultDataFolder, S.BoH());
            // The choice file lives in the default data folder, which the override does not
            // redirect. The user's copy is saved and put back afterwards.
            string savedChoice = System.IO.File.Exists(choice) ? System.IO.File.ReadAllText(choice) : null;
            System.Threading.SynchronizationContext previous = System.Threading.SynchronizationContext.Current;
            try
            {
                using (var server = AiServer.LocalModelServer.Start("modelo"))
                using (MainForm form = Open("bqC", "100"))
                {
                    ComboBox providers = Get<ComboBox>(form, "providerCombo");
                    // The local server's entry, its chat address joined from the endpoint setting as the list joins it.
                    providers.Items.Add(new ProviderOption { Provider = ALVARIX.Norralin.Assistente.Provedor.Ollama, DisplayName = "local", ModelName = "modelo", BaseUrl = server.BaseAddress + "/" + S.BoK() });
                    providers.SelectedIndex = providers.Items.Count - 1;
                    Assert.Equal("modelo", Get<ComboBox>(form, "modelCombo").Text);
                    // The server's reply is built from the prompt, so a prompt holding the answer's JSON gets it back.
                    string prompt = "{\"" + S.agB() + "\": \"" + S.bkV() + "\"}";
                    Get<TextBox>(form, "logBox").Text = prompt;
                    ProgressBar progress = Get<ProgressBar>(form, "progressBar");

                    // The reply comes back through the synchronization context of this thread, which the loop below runs.
                    var context = new QueuedContext();
                    System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                    Button(form, "Gerar com IA").PerformClick();
                    Assert.True(progress.Visible);
                    var wait = System.Diagnostics.Stopwatch.StartNew();
                    // DoEvents pumps the form's messages and RunPending runs the queued
                    // continuations. The 60 s cap makes a hung reply fail the test instead of
                    // blocking it.
                    while (progress.Visible && wait.Elapsed.TotalSeconds < 60) { Application.DoEvents(); context.RunPending(); }

                    // The type the reply named is selected, and the prompt is taken.
                    Assert.False(progress.Visible);
                    Assert.Same(ProviderCatalog.FindByOption(ShapeBuilder2.FindItemByName(S.bkV())), Get<ComboBox>(form, "kindCombo").SelectedItem);
                    Assert.Equal("", Get<TextBox>(form, "logBox").Text);
                    Assert.Equal(prompt, form.GetTitle());
                    Assert.Contains("modelo", System.IO.File.ReadAllText(AssistantService.CallLogFile));
                    Assert.StartsWith("4" + S.Lz() + "modelo", System.IO.File.ReadAllText(choice));
                }
            }
            finally
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(previous);
                // A choice file that did not exist before is removed. Otherwise the saved content
                // is written back.
                if (savedChoice == null) System.IO.File.Delete(choice); else System.IO.File.WriteAllText(choice, savedChoice);
                AssistantService.DataFolderOverride = null;
                if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void The_material_presets_are_listed_and_edited_in_their_own_window()
        {
            using (MainForm form = Open("bqC", "100"))
            {
                ComboBox presets = Get<ComboBox>(form, "scopeCombo");
                Assert.Equal(S.BRe(), presets.Items[0]);
                string status = null;
                OnDialog<LibraryEditorForm>(editor =>
                {
                    status = Get<Label>(editor, "statusLabel").Text;
                    editor.Close();
                });

                // This button opens the preset editor window, handled by the dialog hook above.
                Get<Button>(form, "refreshButton").PerformClick();

                // With no stored preset the window opens on a new one, and the list is read again after it.
                Assert.Equal("Neuer Typsatz — Werte eintragen und speichern.", status);
                // After the window closes, the list is back on its first entry.
                Assert.Equal(0, presets.SelectedIndex);
            }
        }
    }
}
