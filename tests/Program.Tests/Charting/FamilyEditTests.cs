using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Charting;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.Charting
{
    /// <summary>Edits to an existing family: the batch checked against the family and chosen in its dialog, the parameter rules, and the small pickers.</summary>
    [Collection("Charting")]
    public class FamilyEditTests
    {
        /// <summary>
        /// Searches the whole control tree, so controls nested in panels are found too: the direct
        /// children come first, then each child's own descendants.
        /// </summary>
        private static IEnumerable<T> All<T>(Control parent) where T : Control
            => parent.Controls.OfType<T>().Concat(parent.Controls.Cast<Control>().SelectMany(All<T>));

        /// <summary>
        /// First throws when no control of that type exists, so a missing control fails the test at
        /// the lookup itself.
        /// </summary>
        private static T Find<T>(Control parent) where T : Control => All<T>(parent).First();

        [Fact]
        public void A_batch_of_edits_is_checked_and_confirmed_row_by_row()
        {
            var document = new ProjectDocument { Title = "Valvula", Records = { new global::Charting.Record { Name = "DN" } } };
            var errors = new List<string>();
            List<Options2> rows = ImportService.ParseRows(new object[]
            {
                AssistantTests.Map(S.BMe(), "tt", S.akK(), "Raio", S.BRV(), S.asr()),
                AssistantTests.Map(S.BMe(), "tt", S.akK(), "DN", S.BRV(), S.asr()),
                AssistantTests.Map(S.BMe(), "mover"),
                "texto"
            }, errors);
            Assert.Equal(2, rows.Count);
            Assert.Equal(2, errors.Count);

            // The row naming DN, which the document already holds as a record, is expected to fail
            // validation; the row naming Raio passes.
            List<ViewState> states = ImportService.ValidateRows(document, rows);
            Assert.True(states[0].ShowGrid);
            Assert.False(states[1].ShowGrid);
            Assert.Equal(S.BDS(), states[1].Query);

            using (var form = new ItemSelectionForm(document, states, false, "Adicionales"))
            {
                form.Show();
                DataGridView grid = Find<DataGridView>(form);
                // The refused row's box is read-only, so only one row can be counted as chosen,
                // which gives the "1" in the button text.
                Assert.True(grid.Rows[1].Cells["sel"].ReadOnly);
                Button proceed = All<Button>(form).First(b => b.Text.StartsWith("Continuar"));
                Assert.Equal("Continuar con 1 seleccionado(s)…", proceed.Text);
                // Clicking works on a form opened with Show as well, and it still sets
                // DialogResult.
                proceed.PerformClick();

                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("Adicionales", form.GetSelectionMode());
                Assert.False(form.GetIncludeChecked());
                // ShowLabels carries each row's chosen state back out: only the valid row was
                // ticked.
                Assert.True(form.GetItems()[0].ShowLabels);
                Assert.False(form.GetItems()[1].ShowLabels);
            }
        }

        [Fact]
        public void An_added_parameter_with_an_unknown_group_is_refused()
        {
            var document = new ProjectDocument { Title = "Valvula" };
            // The extra pair names a group the validation does not know.
            List<Options2> rows = ImportService.ParseRows(new object[] { AssistantTests.Map(S.BMe(), "tt", S.akK(), "Raio", S.BRV(), S.asr(), S.yU(), "grupo x") }, new List<string>());

            ViewState state = Assert.Single(ImportService.ValidateRows(document, rows));

            Assert.False(state.ShowGrid);
            // The message puts the unknown group name between two fixed strings.
            Assert.Equal(S.RA() + "grupo x" + S.BrN(), state.Query);
        }

        [Fact]
        public void Parameter_rules_regroup_link_and_set_formulas_in_a_family_document()
        {
            // The third argument makes this a family document, which is what gives it a
            // FamilyManager.
            var family = new Document(null, "Valvula", true);
            FamilyManager manager = family.FamilyManager;
            FamilyParameter size = manager.AddParameter("DN", GroupTypeId.Data, SpecTypeId.Length, false);
            FamilyParameter radius = manager.AddParameter("Raio", GroupTypeId.Data, SpecTypeId.Length, false);
            var connector = new ConnectorElement(family, Domain.DomainPiping, XYZ.Zero);
            Parameter first = connector.AddParameter((BuiltInParameter)(-1133415), StorageType.Double);
            // Only connector number "1" resolves; any other number gives null.
            Func<string, ConnectorElement> connectors = number => number == "1" ? connector : null;

            // The name is given in lower case and still regroups DN, so rule names are matched
            // ignoring case.
            ParameterGroupHelper.ApplyParameterRule(family, manager, new ColumnItem { Code = S.yU(), Name = "dn", Kind = "mehwasiq" }, null, connectors);
            // For this rule, Unit names the target parameter and Kind holds its formula.
            ParameterGroupHelper.ApplyParameterRule(family, manager, new ColumnItem { Code = S.BPR(), Name = "DN", Unit = "Raio", Kind = "DN / 2" }, null, connectors);
            // Here Unit holds the connector number, which the connectors function resolves.
            ParameterGroupHelper.ApplyParameterRule(family, manager, new ColumnItem { Code = S.Bze(), Name = "DN", Unit = "1" }, null, connectors);

            Assert.Equal(GroupTypeId.Mechanical, size.Definition.GetGroupTypeId());
            Assert.Equal("DN / 2", radius.Formula);
            Assert.Equal("ELPEHEK_KOPPELUNG", manager.CurrentType.Name);
            Assert.Contains(first, size.AssociatedParameters);
            // Each refusal is checked by one word of its message, so rewording these messages
            // breaks the asserts that follow.
            Assert.Contains("zweiter", Assert.Throws<InvalidOperationException>(() => ParameterGroupHelper.ApplyParameterRule(family, manager, new ColumnItem { Code = S.BzF(), Name = "DN", Unit = "1" }, null, connectors)).Message);
            Assert.Contains("Gruppe", Assert.Throws<InvalidOperationException>(() => ParameterGroupHelper.ApplyParameterRule(family, manager, new ColumnItem { Code = S.yU(), Name = "DN", Kind = "x" }, null, connectors)).Message);
            Assert.Contains("\"Altura\"", Assert.Throws<InvalidOperationException>(() => ParameterGroupHelper.ApplyParameterRule(family, manager, new ColumnItem { Code = "x", Name = "Altura" }, null, connectors)).Message);
        }

        [Fact]
        public void The_pickers_return_what_was_chosen()
        {
            using (var picker = new ListPickerForm(new[] { "Adicionales", "AneCalcConstructiva", "Outro" }))
            {
                picker.Show();
                // The filter matches a substring ignoring case, so "CONS" keeps only
                // "AneCalcConstructiva".
                Find<TextBox>(picker).Text = "CONS";
                Assert.Equal(1, Find<ListBox>(picker).Items.Count);
                ((Button)picker.AcceptButton).PerformClick();
                Assert.Equal("AneCalcConstructiva", picker.GetSelectedItem());
            }

            var counts = new FamilyCounts { count = 2, errors = { "sem DN" }, label = "/tmp/familias" };
            using (var report = new ResultDialog(counts, "Projeto 1"))
            {
                report.Show();
                // The summary counts one error for each entry in errors.
                Assert.Contains(All<Label>(report), label => label.Text == "2 famílias criadas, 1 erro.");
                Find<ComboBox>(report).SelectedIndex = 3;
                // ChosenOption is read after Close, so the choice has to outlive the window.
                report.Close();
                Assert.Equal(3, report.ChosenOption());
            }
        }
    }
}
