using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Geometry;
using Hydraulics;
using Program.Tests.Common;
using Program.Tests.GeometryTests;
using Xunit;
using ReportBuilder = Calculator.ReportBuilder;
using S = Resources.Strings;

namespace Program.Tests.HydraulicsTests
{
    /// <summary>The pump line and the pump lab, each from its command behind the licence check, with input typed into the forms.</summary>
    public class PumpTests
    {
        private static void Type(Form form, params (string Field, string Text)[] inputs)
        {
            // The fields are private and are reached by name.
            foreach (var input in inputs) ((Control)PastLicence.Get(form, input.Field)).Text = input.Text;
        }

        private static void Click(Form form, string text) => Ui.Find<Button>(form, b => b.Text == text).PerformClick();

        /// <summary>
        /// A 2 m² reservoir 2 m deep, filled from 1 m by a continuous pump (the given flow, or the one the form
        /// suggests) and drawn by a continuous 2 m³/h pump over a day in minute steps.
        /// </summary>
        private static void TypeReservoir(Form tool, string flow)
        {
            // Index 0 picks each list's first mode. The typed values below assume those modes.
            foreach (string combo in new[] { "cmbModoArea", "cmbFonte", "cmbRegime", "cmbRegimeAl", "cmbHorizonte" })
                ((ComboBox)PastLicence.Get(tool, combo)).SelectedIndex = 0;
            ((CheckBox)PastLicence.Get(tool, "chkAl")).Checked = true;
            ((CheckBox)PastLicence.Get(tool, "chkPerfilAl")).Checked = false;
            // A 1 m level in a 2 m tank of 2 m² leaves 2 m³ of headroom. The step is 1 minute.
            Type(tool, ("txtArea", "2"), ("txtNivelMax", "2"), ("txtNivelInicial", "1"), ("txtNivelMin", "0.2"), ("txtVazaoAl", "2"), ("txtPasso", "1"), ("txtPartidas", "6"));
            // With no flow given, the form's own suggestion is used, as its button handler would
            // use it.
            if (flow != null) Type(tool, ("txtVazao", flow));
            else PastLicence.Call(tool, "OnUsarVazaoSugerida", tool, EventArgs.Empty);
        }

        /// <summary>
        /// Pipes hold their connectors directly, and fittings hold them through their MEP model.
        /// </summary>
        private static Connector End(Element element, int index) =>
            ((element as MEPCurve)?.ConnectorManager ?? ((FamilyInstance)element).MEPModel.ConnectorManager).Lookup(index);

        [Fact]
        public void The_pump_line_sizes_the_picked_line_and_its_result_form_fits_the_pump_simulates_exports_and_writes_the_schedule()
        {
            var host = new Host();
            // Suction from 3 m below the pump; discharge up 12 m, then 6 m across to the tank.
            Pipe suction = host.Pipe(0, 0, -3, 0, 0, 0, 75);
            FamilyInstance pump = host.Fitting(BuiltInCategory.OST_MechanicalEquipment, 0, 0, 0, 75, -XYZ.BasisZ, XYZ.BasisX);
            Pipe riser = host.Pipe(0, 0, 0, 0, 0, 12, 50);
            Pipe top = host.Pipe(0, 0, 12, 6, 0, 12, 50);
            End(suction, 1).ConnectTo(End(pump, 0));
            End(pump, 1).ConnectTo(End(riser, 0));
            End(riser, 1).ConnectTo(End(top, 0));
            // Queued in the order the command asks: the suction line, then the discharge line,
            // then the single pick of its end.
            host.UIDocument.Selection.QueuedMultiPicks.Enqueue(new[] { new Reference(suction) });
            host.UIDocument.Selection.QueuedMultiPicks.Enqueue(new[] { new Reference(riser), new Reference(top) });
            host.QueuePicks(top);
            Ui.WhenShown(f => f is SettingsDialog, form =>
            {
                // The boxes come in control-tree order. The saved settings asserted below show
                // which indexes are diameter, velocity and C.
                List<TextBox> boxes = Ui.AllOf<TextBox>(form).ToList();
                boxes[0].Text = "108";
                boxes[1].Text = "6";
                boxes[4].Text = "150";
                ((RadioButton)PastLicence.Get(form, "hazenWilliamsRadio")).Checked = true;
                Ui.Find<ComboBox>(form).Text = "Recalque 1";
                Click(form, "OK");
            });
            // The settings and the picks pass; the analysis then checks the licence, which refuses.
            Assert.Equal(Result.Failed, Ui.Execute<PipeConnectCommand>(host, out string message));
            Assert.StartsWith(S.afI(), message);

            // Past the check: the command's steps on the settings it saved and the same picks.
            PipeSettings settings = PipeSettings.Load();
            Assert.Equal((108d, 6d, 150d, true, "Recalque 1"), (settings.DefaultDiameter, settings.MaxVelocity, settings.HazenWilliamsC, settings.IsHazenWilliams, settings.DefaultSystemName));
            // The callback sets the fields that the constructor fills once its licence check
            // passes.
            HydraulicAnalysis analysis = PastLicence.Construct<HydraulicAnalysis>(new[] { typeof(Document), typeof(PipeSettings) }, new object[] { host.Document, settings }, a =>
            {
                PastLicence.Set(a, "document", host.Document);
                a.Settings = settings;
                a.ProjectTitle = host.Document.Title;
            });
            analysis.Calculate(new Element[] { suction }, new Element[] { riser, top }, top);
            // The discharge branch's static height is the riser's 12 m. Rounding to 9 places
            // absorbs floating-point residue.
            Assert.Equal((18d, 12d), (analysis.FlowPerHour, Math.Round(analysis.SecondaryBranch.StaticHeight, 9)));

            string document = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
            int cards = 0, findings = 0;
            ReportData curve = null;
            PumpSelectionForm tool = null;
            // Each inner handler is registered before the click that opens its form, since that
            // click blocks in a modal loop.
            Ui.WhenShown(f => f is MainForm, form =>
            {
                cards = Ui.AllOf<MainForm.MetricCard>(form).Count();
                findings = ((List<MainForm.Finding>)PastLicence.Get(form, "findings")).Count;
                Ui.WhenShown(f => f is PipeLossDialog, dialog =>
                {
                    // A pump whose head is 40 - 0.01 q².
                    DataGridView points = Ui.Find<DataGridView>(dialog);
                    // All three points lie on 40 - 0.01 q²: at q = 20, 40 - 4 = 36; at q = 40, 40
                    // - 16 = 24.
                    foreach (var (row, q, h) in new[] { (0, "0", "40"), (1, "20", "36"), (2, "40", "24") })
                    {
                        points.Rows[row].Cells[0].Value = q;
                        points.Rows[row].Cells[1].Value = h;
                    }
                    Click(dialog, "Confirmar");
                    curve = ((PipeLossDialog)dialog).Result();
                    // Closed only if confirming left it open.
                    if (dialog.Visible) dialog.Close();
                });
                Click(form, S.oJ());
                Ui.WhenShown(f => f is PumpSelectionForm, pumpForm =>
                {
                    tool = (PumpSelectionForm)pumpForm;
                    TypeReservoir(pumpForm, null);
                    Click(pumpForm, S.DY());
                    if (pumpForm.Visible) pumpForm.Close();
                });
                Click(form, S.oK());
                // The save dialog is matched by its type name.
                Ui.WhenShown(f => f.GetType().Name == "DialogForm", save =>
                {
                    // Registered first: after saving, the question whether to open the file is
                    // answered No.
                    Ui.WhenShown(f => f.GetType().Name == "MessageBoxForm", open => Click(open, "No"));
                    Ui.AllOf<ComboBox>(save).First(c => c.Text.StartsWith(S.oM())).Text = document;
                    Click(save, "Save");
                });
                Click(form, S.Dy());
                Click(form, S.oH());
                if (form.Visible) form.Close();
            });
            using (var form = new MainForm(analysis))
            {
                // Set before ShowDialog, so the handler above runs inside this form's loop.
                form.SetCanOpenResult(true);
                form.SaveReport(false);
                form.ShowDialog();
                Assert.True(form.IsOkRequested());
            }
            Assert.Equal((4, analysis.Warnings.Count), (cards, findings));
            // The operating point lies on both the fitted pump curve and the system curve, past the design flow.
            double flow = curve.PrimaryOptions.Tolerance;
            // The crossing must lie past the 18 m³/h design flow and within the 0 to 40 range of
            // the typed points.
            Assert.InRange(flow, 18, 40);
            Assert.Equal(40 - 0.01 * flow * flow, analysis.GetTotalPressureAt(flow), 2);
            Assert.Equal(curve.PrimaryOptions.Scale, analysis.GetTotalPressureAt(flow), 2);
            // The pump tool took that flow and simulated the day.
            Assert.True(tool.Accepted);
            // The tool takes the operating flow rounded to three decimals.
            Assert.Equal(Math.Round(flow, 3), tool.Input.PrimaryRate);
            // A continuous pump over 24 hours delivers its rate × 24.
            Assert.Equal(tool.Input.PrimaryRate * 24, tool.Result.TotalPrimaryFlow, 6);
            // The exported document holds both tools' sections and their charts.
            using (ZipArchive package = ZipFile.OpenRead(document))
            {
                string body = new StreamReader(package.GetEntry(S.EntryDocument()).Open()).ReadToEnd();
                Assert.Contains("Curva do sistema e da bomba", body);
                Assert.Contains(S.HP(), body);
                // One media entry for each chart.
                Assert.Equal(3, package.Entries.Count(e => e.FullName.StartsWith(S.MediaPathPrefix())));
            }
            // Left behind if an assertion above fails.
            File.Delete(document);

            // Confirmed: the command writes the schedule in its own transaction.
            using (var transaction = new Transaction(host.Document, "schedule"))
            {
                transaction.Start();
                // The schedule is created, so the call needs an open transaction.
                PastLicence.Call(typeof(PipeConnectCommand), "GravarTabela", host.Document, analysis, settings);
                transaction.Commit();
            }
            // Single requires that exactly one schedule exists.
            ViewSchedule schedule = new FilteredElementCollector(host.Document).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Single();
            Assert.Equal((ScheduleBuilder.PrefixName("Recalque 1"), schedule.Id), (schedule.Name, analysis.SourceElementId));
        }

        [Fact]
        public void The_pump_lab_simulates_the_typed_reservoir_refuses_an_empty_level_and_looks_up_the_typed_fittings()
        {
            var host = new Host();
            // The fittings catalogue, as GetStore makes it once its constructor's licence checks have passed.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            IList<object> values = Catalog.SettingsStore.Load().GetValues();
            // The store is static. It is cleared in the finally below so other tests don't see it.
            PumpCalculator.store = PastLicence.Construct<ReportBuilder>(
                new[] { typeof(Catalog.D), typeof(IList<object>), typeof(string), typeof(bool) }, new object[] { null, values, appData, false },
                store => PastLicence.Call(store, "Configure", null, values, appData, false));
            PumpSelectionForm pump = null;
            string refusal = null;
            var notes = new List<string>();
            try
            {
                Ui.WhenShown(f => f is MethodSelectionForm, shown =>
                {
                    var lab = (MethodSelectionForm)shown;
                    try
                    {
                        Ui.WhenShown(f => f is PumpSelectionForm, form =>
                        {
                            pump = (PumpSelectionForm)form;
                            // A typed flow of 3 is used first. Then the maximum level is cleared,
                            // and the status label must hold the refusal.
                            TypeReservoir(form, "3");
                            Click(form, S.dA());
                            Type(form, ("txtNivelMax", ""));
                            Click(form, S.dA());
                            refusal = ((Label)PastLicence.Get(form, "lblStatus")).Text;
                            form.Close();
                        });
                        // The pump form's handler is already registered, because this click blocks
                        // until the form closes.
                        lab.PumpButton.PerformClick();
                        Ui.WhenShown(f => f is ScoreForm, form =>
                        {
                            DataGridView grid = Ui.Find<DataGridView>(form);
                            // A quantity of 2 is accepted and 0 is refused. The note is read right
                            // after the cells are set.
                            foreach (string quantity in new[] { "2", "0" })
                            {
                                DataGridViewRow row = grid.Rows[grid.Rows.Add()];
                                row.Cells[0].Value = ReportBuilder.TermLabelPairs[0].Item2;
                                row.Cells[1].Value = quantity;
                                row.Cells[2].Value = "50";
                                notes.Add((string)row.Cells[6].Value);
                            }
                            form.Close();
                        });
                        lab.FittingsButton.PerformClick();
                    }
                    finally { lab.Close(); }
                });
                Assert.Equal(Result.Succeeded, Ui.Execute<ShowDialogCommand>(host, out _));
            }
            finally { PumpCalculator.store = null; }

            // 72 m³ pumped in, 48 m³ drawn, 2 m³ stored (1 m to 2 m on 2 m²): 22 m³ overflow.
            Assert.Equal((72, 48, 22), (Math.Round(pump.Result.TotalPrimaryFlow, 6), Math.Round(pump.Result.TotalDelivered, 6), Math.Round(pump.Result.TotalOverflow, 6)));
            // The typed flow is used, not a suggested one.
            Assert.Equal(3, pump.Input.PrimaryRate);
            Assert.Equal(S.FU(), refusal);
            // The typed type, size class (50 mm, the fourth) and position reach the loss table; a zero quantity is refused.
            Assert.Equal(new[] { S.alW() + S.UJ() + S.es() + S.UG(), S.InvalidQuantityMessage() }, notes);
        }
    }
}
