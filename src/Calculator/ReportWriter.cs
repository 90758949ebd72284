/*
 * Builds word-processing reports as zip packages of XML parts plus PNG images, and draws the
 * isometric diagrams that some of them embed. Each Build method appends paragraph and table XML to
 * a local StringBuilder through Run, Paragraph, Heading, Subheading, Note, Pair and TableXml. It
 * also collects rendered PNGs in a local list of (name, bytes) pairs, and the same name is what
 * ImageXml writes into the body. WritePackage then wraps the body with header, footer, styles and
 * relationship parts, linking each image name to a media file numbered by its list position.
 * RenderDiagram and RenderMapImage project 3D line segments onto a 1500×640 canvas and place
 * labels with DrawLabel, which tracks rectangles already in use so text avoids lines, markers and
 * earlier labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Catalog;
using Hydraulics;
using Strings = Resources.Strings;

namespace Calculator
{
    /// <summary>
    /// Every Build method keeps its body builder, image list and section counter in locals, and
    /// formats values through the readonly tables and the Culture declared below.
    /// </summary>
    public static class ReportWriter
    {
        public static string OutputFolder;

        /// <summary>
        /// Header fill that TableXml uses when a caller gives no headerFill; it is a six-digit hex
        /// string, the same form ColorHex produces.
        /// </summary>
        private const string PrimaryColor = "1F3A5F";

        /// <summary>
        /// Ascending scale steps read by RoundToScale, which returns the first entry not below its
        /// input. The list must stay sorted, or a larger step could be picked before a closer one.
        /// </summary>
        private static readonly double[] StandardScales = new double[] { 0.25, 0.33, 0.5, 0.75, 1d, 1.5, 2d, 3d, 4d, 5d, 6d, 7.5, 10d, 12.5, 15d, 20d, 25d, 30d, 40d, 50d, 60d, 75d, 100d, 125d, 150d, 200d };

        /// <summary>
        /// Created once, when the class is first used, from the culture name in the resources.
        /// Numbers formatted with an explicit format, dates and string.Format calls all go through
        /// it, so separators follow that culture; plain integer ToString calls use the current
        /// culture instead. An unknown culture name makes the constructor throw, which shows up as
        /// a type-initialization failure on the first call into the class.
        /// </summary>
        private static readonly CultureInfo Culture = new CultureInfo(Strings.CultureName());

        /// <summary>
        /// Candidate directions for DrawLabel, tried in this order: the four diagonals first
        /// (right-up, right-down, left-up, left-down), then right, left, up and down. Bitmap y
        /// grows downward, so -1 in the second item means above the anchor. Reordering changes
        /// which free spot wins when several are open.
        /// </summary>
        private static readonly (float, float)[] LabelOffsets = new (float, float)[] { (1f, -1f), (1f, 1f), (-1f, -1f), (-1f, 1f), (1f, 0f), (-1f, 0f), (0f, -1f), (0f, 1f) };

        /// <summary>
        /// Passes every argument unchanged to ReportLauncher.Launch and builds nothing itself.
        /// </summary>
        internal static void SaveReport(string path, TankSizing.Design2 design, TankSizing.DesignInput input, string project, string author, string reference)
        {
            ReportLauncher.Launch(path, design, input, project, author, reference);
        }

        /// <summary>
        /// Builds the tank sizing report in this order: cover block, input table, primary result
        /// message, plan and profile drawings, a subsection for each unit of each stage, then
        /// premises and source. A null project or author prints as blank in the cover table.
        /// </summary>
        internal static void BuildReport(string path, TankSizing.Design2 design, TankSizing.DesignInput input, string project, string author, string reference)
        {
            StringBuilder body = new StringBuilder();
            List<(string, byte[])> images = new List<(string, byte[])>();
            body.Append(Paragraph(Run(Strings.DocumentBrand(), true, Strings.ColorPrimary(), 48), null, Strings.AlignLeft(), 0, 40));
            // The subtitle is the only cover line in this method given a border colour. Its 200
            // space-after separates it from the cover table that follows.
            body.Append(Paragraph(Run(Strings.TankReportSubtitle(), false, Strings.ColorAccent(), 28), null, Strings.AlignLeft(), 0, 200, false, false, Strings.ColorHighlight()));
            // The cover table has no header row (headers is null), so its first row is ordinary
            // data and odd-index rows still get TableXml's stripe fill. The label column is bold
            // through Pair's third argument.
            List<TableCell[]> rows = new List<TableCell[]>();
            rows.Add(Pair(Strings.LabelProject(), project ?? Strings.Blank(), true));
            // The printed date is the local clock at build time, not any date held in the design.
            rows.Add(Pair(Strings.LabelDate(), DateTime.Now.ToString(Strings.DateTimeFormat(), Culture), true));
            rows.Add(Pair(Strings.LabelRegion(), design.Region, true));
            rows.Add(Pair(Strings.LabelStandard(), design.Standard, true));
            rows.Add(Pair(Strings.LabelAuthor(), author ?? Strings.Blank(), true));
            body.Append(TableXml(new int[] { 3000, 11600 }, null, rows, 18, Strings.ColorPrimary()));
            // Passing Blank as raw content, not wrapped in Run, gives an empty paragraph that only
            // adds 80 of space after the cover table.
            body.Append(Paragraph(Strings.Blank(), null, null, 0, 80));
            body.Append(Paragraph(Run(design.Basis, false, Strings.ColorMuted(), 18), null, Strings.AlignLeft(), 0, 120));
            body.Append(Heading(Strings.SectionInputData()));

            rows = new List<TableCell[]>();
            rows.Add(Pair(Strings.LabelPipe(), design.Pipe.Description));
            // When the pipe's unit equals the default unit, the label uses the default demand-unit
            // text; otherwise the pipe's own unit plus UnitSuffix is spliced into the label. The
            // value cell appends the raw unit in both cases.
            rows.Add(Pair(Strings.LabelDemandPrefix() + (design.Pipe.Unit == Strings.UnitDefault() ? Strings.DemandUnitDefault() : design.Pipe.Unit + Strings.UnitSuffix()) + Strings.CloseParen(),
                design.Demand.ToString(Strings.NumberFormatDefault(), Culture) + Strings.Separator() + design.Pipe.Unit));
            rows.Add(Pair(Strings.LabelCapacityPeriod(), design.Capacity.ToString(Strings.NumberFormatMedium(), Culture) + Strings.ValueSeparator() + design.Period.ToString(Strings.NumberFormatMedium(), Culture)));
            // A missing threshold prints NotAvailable, so the row is present whether or not the
            // value exists.
            rows.Add(Pair(Strings.LabelThreshold(), design.Threshold.HasValue
                ? design.Threshold.Value.ToString(Strings.NumberFormatMedium(), Culture) + Strings.ThresholdUnit()
                : Strings.NotAvailable()));
            rows.Add(Pair(Strings.LabelLevel(), design.Level.ToString(Strings.NumberFormatShort(), Culture) + Strings.LevelCountPrefix() + design.Count.ToString() + Strings.LevelCountSuffix()));
            // MaxDistance is optional: when it is null nothing is appended, and the row shows only
            // the distance and its unit.
            rows.Add(Pair(Strings.LabelDistance(), design.Distance.ToString(Strings.NumberFormatDefault(), Culture) + Strings.DistanceUnit()
                + (design.MaxDistance.HasValue
                    ? Strings.ValueSeparator() + design.MaxDistance.Value.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.MaxDistanceSuffix()
                    : Strings.Blank())));
            rows.Add(Pair(Strings.LabelLines(), design.Lines.ToString() + Strings.LinesSlopePrefix() + design.Slope.ToString(Strings.NumberFormatDefault(), Culture) + Strings.SlopeUnit()));
            rows.Add(Pair(Strings.LabelMargin(), design.Margin.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.MarginUnit()));
            rows.Add(Pair(Strings.LabelRate(), design.Rate.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.RateUnit()));
            rows.Add(Pair(Strings.LabelReserve(), design.Reserve.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.ReserveUnit()));
            // Each value falls back to the backup source when the direct input is null: FlowRate
            // to Backup.Coefficient, DepthLimit to Backup.Span. Because ?? evaluates its right
            // side only on null, Backup is read only for the missing values.
            double? flowRate = input.FlowRate ?? input.Backup.Coefficient;
            double? depthLimit = input.DepthLimit ?? input.Backup.Span;
            string flowText;
            // The depth text appears only next to a flow rate; without a flow rate the whole cell
            // is NotAvailable, even if a depth is known.
            if (flowRate.HasValue)
            {
                flowText = flowRate.Value.ToString(Strings.NumberFormatMedium(), Culture) + Strings.FlowRateUnit()
                    + (depthLimit.HasValue
                        ? Strings.DepthPrefix() + depthLimit.Value.ToString(Strings.NumberFormatMedium(), Culture) + Strings.DepthUnit()
                        : Strings.Blank());
            }
            else
            {
                flowText = Strings.NotAvailable();
            }
            rows.Add(Pair(Strings.LabelFlowRate(), flowText));
            // Two-column parameter table, 5200 + 9400 = 14600 wide, with header labels, font size
            // 17 and the accent header fill.
            body.Append(TableXml(new int[] { 5200, 9400 }, new string[] { Strings.ColumnParameter(), Strings.ColumnValue() }, rows, 17, Strings.ColorAccent()));

            body.Append(Heading(Strings.SectionPrimary()));
            // A flagged primary result is written bold in the flagged colour, otherwise plain in
            // the normal colour. Size 0 leaves the run at the paragraph style's default size.
            body.Append(Paragraph(Run(design.Primary.Message, design.Primary.Flagged, design.Primary.Flagged ? Strings.ColorFlagged() : Strings.ColorNormal(), 0), null, Strings.AlignLeft(), 0, 120));
            body.Append(Heading(Strings.SectionDiagrams()));
            body.Append(Paragraph(Run(Strings.DiagramsIntro(), false, Strings.ColorMuted(), 17), null, Strings.AlignLeft(), 0, 80));
            // Both drawings share one try block. If the plan render fails, nothing from this block
            // appears. If the profile fails after the plan was embedded, the plan stays and the
            // unavailable note is added after it.
            try
            {
                // The first render is captioned as the plan view. The second, with the third
                // argument true and a taller 900 request, is captioned as the profile. Only the
                // returned bytes and the pixel size are used here.
                byte[] plan = DiagramDialog.RenderPng(design, input, false, 1600d, 700d, null, 192d, true, out int imageWidth, out int imageHeight, true);
                // TrimMargins replaces both the bytes and the out sizes, so ImageXml receives the
                // trimmed image's size and its aspect ratio matches the embedded PNG.
                plan = DiagramDialog.TrimMargins(plan, 12, out imageWidth, out imageHeight);
                // An empty result or a non-positive size skips the image and its caption without
                // writing anything.
                if (plan != null && plan.Length != 0 && imageWidth > 0 && imageHeight > 0)
                {
                    // The name comes from the list count before adding, so names are unique within
                    // the report. The same string goes into the drawing XML and into
                    // WritePackage's relationship part, which is how the body finds the PNG.
                    string name = Strings.ImagePrefix() + images.Count.ToString();
                    images.Add((name, plan));
                    // keepNext keeps the caption on the same page as the drawing that follows it.
                    body.Append(Paragraph(Run(Strings.CaptionPlanView(), true, Strings.ColorAccent(), 18), null, Strings.AlignCenter(), 120, 40, true));
                    // The drawing id is 200 plus the count after adding, so the plan gets 201 and
                    // the profile 202 when both appear. The drawing is 25.4 cm wide and is shrunk
                    // if its height would exceed 16.5 cm.
                    body.Append(ImageXml(name, 200 + images.Count, imageWidth, imageHeight, 25.4, 16.5));
                }
                byte[] profile = DiagramDialog.RenderPng(design, input, true, 1600d, 900d, null, 192d, false, out imageWidth, out imageHeight, true);
                profile = DiagramDialog.TrimMargins(profile, 12, out imageWidth, out imageHeight);
                if (profile != null && profile.Length != 0 && imageWidth > 0 && imageHeight > 0)
                {
                    string name = Strings.ImagePrefix() + images.Count.ToString();
                    images.Add((name, profile));
                    // The profile caption also sets pageBreakBefore, so the profile starts a new
                    // page while the plan caption does not.
                    body.Append(Paragraph(Run(Strings.CaptionProfileView(), true, Strings.ColorAccent(), 18), null, Strings.AlignCenter(), 120, 40, true, true));
                    body.Append(ImageXml(name, 200 + images.Count, imageWidth, imageHeight, 25.4, 16.5));
                }
            }
            catch (Exception)
            {
                // Any exception from rendering or trimming lands here. The report still completes,
                // with this muted note in place of the remaining drawings.
                body.Append(Paragraph(Run(Strings.DiagramUnavailable(), false, Strings.ColorMuted(), 16), null, Strings.AlignLeft(), 40, 80));
            }

            body.Append(Heading(Strings.SectionUnits()));
            // Stages and their units appear in the enumeration order of design.Stages and of each
            // stage.Units. Stage heights use NumberFormatDefault with DistanceUnit.
            foreach (TankSizing.Stage stage in design.Stages)
            {
                body.Append(Subheading(stage.Name + Strings.StageHeightPrefix() + stage.Height.ToString(Strings.NumberFormatDefault(), Culture) + Strings.DistanceUnit()));
                foreach (KeyValuePair<string, TankSizing.Unidade> entry in stage.Units)
                {
                    TankSizing.Unidade unit = entry.Value;
                    // Known unit keys map to fixed titles, and the tank title also depends on
                    // whether the unit type is circular. An unrecognised key is printed as the raw
                    // key.
                    string title = entry.Key == Strings.KeyTank()
                        ? (unit.Tipo == Strings.TypeCircular() ? Strings.TitleTankCircular() : Strings.TitleTankRect())
                        : entry.Key == Strings.KeyFilter() ? Strings.TitleFilter()
                        : entry.Key == Strings.KeyTrench() ? Strings.TitleTrench()
                        : entry.Key == Strings.KeyDosing() ? Strings.TitleDosing()
                        : entry.Key;
                    body.Append(Subheading(title));
                    List<TableCell[]> unitRows = new List<TableCell[]>();
                    // The shape row is always present. Each later row appears only when its
                    // leading value is set, so a unit with few results gets a short table.
                    unitRows.Add(Pair(Strings.LabelShape(), unit.Forma + Strings.ValueSeparator() + unit.NUnidades.ToString()));
                    // The calculated volume decides whether the row exists. A missing committed
                    // volume prints NotAvailable after the separator instead of dropping the row.
                    // The area row below follows the same rule.
                    if (unit.VCalc.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelVolume(), unit.VCalc.Value.ToString(Strings.VolumeFormat(), Culture) + Strings.VolumeSeparator()
                            + (unit.VCom.HasValue ? unit.VCom.Value.ToString(Strings.VolumeFormat(), Culture) + Strings.VolumeUnit() : Strings.NotAvailable())));
                    }
                    if (unit.ACalc.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelArea(), unit.ACalc.Value.ToString(Strings.NumberFormatCompact(), Culture) + Strings.AreaSeparator()
                            + (unit.ACom.HasValue ? unit.ACom.Value.ToString(Strings.NumberFormatCompact(), Culture) + Strings.AreaUnit() : Strings.NotAvailable())));
                    }
                    // In the ring row, a missing ring model prints NotAvailable and a missing ring
                    // height prints as zero through GetValueOrDefault.
                    if (unit.DintCom.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelRingDiameter(), string.Concat(
                            unit.DintCom.Value.ToString(Strings.NumberFormatCompact(), Culture),
                            Strings.DimensionSeparator(),
                            unit.ModeloAnel ?? Strings.NotAvailable(),
                            Strings.Times(),
                            unit.NAneis.ToString(),
                            Strings.RingHeightPrefix(),
                            unit.HAnel.GetValueOrDefault().ToString(Strings.NumberFormatPrecise(), Culture),
                            Strings.RingHeightUnit())));
                    }
                    // Width and Comp are read together. Comp.Value throws
                    // InvalidOperationException if Comp is null while Width is set, so a design
                    // that fills Width must fill Comp. A missing HUtil prints as zero here, while
                    // the useful-height row below is skipped for it.
                    if (unit.Width.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelDimensions(), string.Concat(
                            unit.Width.Value.ToString(Strings.NumberFormatCompact(), Culture),
                            Strings.Times(),
                            unit.Comp.Value.ToString(Strings.NumberFormatCompact(), Culture),
                            Strings.Times(),
                            unit.HUtil.GetValueOrDefault().ToString(Strings.NumberFormatPrecise(), Culture),
                            Strings.MeterUnit())));
                    }
                    if (unit.APlanta.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelPlanArea(), unit.APlanta.Value.ToString(Strings.NumberFormatCompact(), Culture) + Strings.AreaUnit()));
                    }
                    // The useful height is followed, after the separator, by the total equipment
                    // height, or by NotAvailable when that height is missing.
                    if (unit.HUtil.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelUsefulHeight(), unit.HUtil.Value.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.DimensionSeparator()
                            + (unit.HTotalEquip.HasValue ? unit.HTotalEquip.Value.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.MeterUnit() : Strings.NotAvailable())));
                    }
                    if (unit.BordaLivre.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelFreeboard(), unit.BordaLivre.Value.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.DimensionSeparator()
                            + (unit.HProlongamento.HasValue ? unit.HProlongamento.Value.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.MeterUnit() : Strings.NotAvailable())));
                    }
                    // The row is keyed on the entry depth alone; missing exit and excavation
                    // depths print as zero instead of hiding the row.
                    if (unit.ProfEntrada.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelDepths(), string.Concat(
                            unit.ProfEntrada.Value.ToString(Strings.NumberFormatPrecise(), Culture),
                            Strings.ValueSeparator(),
                            unit.ProfSaida.GetValueOrDefault().ToString(Strings.NumberFormatPrecise(), Culture),
                            Strings.ValueSeparator(),
                            unit.ProfEscavacao.GetValueOrDefault().ToString(Strings.NumberFormatPrecise(), Culture),
                            Strings.MeterUnit())));
                    }
                    // Useful and extension ring counts default to zero, followed by the total
                    // NAneis between RingCountSeparator and CloseParen.
                    if (unit.NAneisUteis.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelRingCount(), string.Concat(
                            unit.NAneisUteis.GetValueOrDefault().ToString(),
                            Strings.ValueSeparator(),
                            unit.NAneisProlongamento.GetValueOrDefault().ToString(),
                            Strings.RingCountSeparator(),
                            unit.NAneis.ToString(),
                            Strings.CloseParen())));
                    }
                    if (unit.InfluentConcentration.HasValue)
                    {
                        unitRows.Add(Pair(Strings.LabelInfluent(), unit.InfluentConcentration.Value.ToString(Strings.NumberFormatMedium(), Culture) + Strings.ConcentrationUnit()));
                    }
                    if (unit.ModoTxt != null)
                    {
                        unitRows.Add(Pair(Strings.LabelMode(), unit.ModoTxt));
                    }
                    // A dosing record adds three rows: applied dose and target residual, both with
                    // DoseUnit, then chlorine mass with the daily tablet count.
                    if (unit.Dosagem != null)
                    {
                        unitRows.Add(Pair(Strings.LabelDose(), unit.Dosagem.DApMgL.ToString(Strings.NumberFormatMedium(), Culture) + Strings.DoseUnit()));
                        unitRows.Add(Pair(Strings.LabelResidual(), unit.Dosagem.CResAlvoMgL.ToString(Strings.NumberFormatPrecise(), Culture) + Strings.DoseUnit()));
                        unitRows.Add(Pair(Strings.LabelChlorine(), unit.Dosagem.MClKgD.ToString(Strings.MassFormat(), Culture) + Strings.ChlorineSeparator() + unit.Dosagem.NPastilhasD.ToString(Strings.NumberFormatCompact(), Culture) + Strings.TabletsUnit()));
                    }
                    // The unit table uses the same 5200/9400 layout as the input table but a
                    // smaller font size of 16.
                    body.Append(TableXml(new int[] { 5200, 9400 }, new string[] { Strings.ColumnParameter(), Strings.ColumnValue() }, unitRows, 16, Strings.ColorAccent()));
                    // The checks table is added only when the unit has checks. Each check fills
                    // three cells from its Label, Detail and Value in a 1200/1200/12000 grid, with
                    // the primary header fill.
                    if (unit.Verificacoes.Count > 0)
                    {
                        body.Append(Paragraph(Run(Strings.TitleChecks(), true, Strings.ColorAccent(), 0), null, Strings.AlignLeft(), 80, 40));
                        body.Append(TableXml(new int[] { 1200, 1200, 12000 }, new string[] { Strings.ColumnItem(), Strings.ColumnStatus(), Strings.ColumnDetail() },
                            unit.Verificacoes.Select(check => new TableCell[]
                            {
                                new TableCell(check.Label, Strings.AlignLeft()),
                                new TableCell(check.Detail, Strings.AlignLeft()),
                                new TableCell(check.Value, Strings.AlignLeft())
                            }).ToList(), 15, Strings.ColorPrimary()));
                    }
                    // Assumptions print muted and pending items print in the highlight colour,
                    // both at size 16 with 40 of space before and after.
                    foreach (TankSizing.Assumption assumption in unit.Premissas)
                    {
                        body.Append(Paragraph(Run(Strings.AssumptionPrefix() + assumption.Text, false, Strings.ColorMuted(), 16), null, Strings.AlignLeft(), 40, 40));
                    }
                    foreach (string pending in unit.Pendencias)
                    {
                        body.Append(Paragraph(Run(Strings.PendingPrefix() + pending, false, Strings.ColorHighlight(), 16), null, Strings.AlignLeft(), 40, 40));
                    }
                }
            }

            body.Append(Heading(Strings.SectionPremises()));
            // Each premise prints its text followed by its source between SourceOpen and
            // SourceClose.
            foreach (TankSizing.Assumption premise in design.Premises)
            {
                body.Append(Paragraph(Run(Strings.PremiseBullet() + premise.Text + Strings.SourceOpen() + premise.Source + Strings.SourceClose(), false, Strings.ColorMuted(), 17), null, Strings.AlignLeft(), 0, 40));
            }
            body.Append(Heading(Strings.SectionSource()));
            body.Append(Paragraph(Run(design.Source, false, Strings.ColorHighlight(), 17), null, Strings.AlignLeft(), 0, 80));
            body.Append(Paragraph(Run(Strings.SourceDisclaimer(), false, Strings.ColorMuted(), 17), null, Strings.AlignLeft(), 0, 80));
            // The pieces are joined in a fixed order: document header, body, section properties,
            // footer. body is read here, so anything appended to it after this line would not
            // reach the document.
            string document = Strings.DocumentHeaderXml() + body.ToString() + Strings.BodySectionProperties() + Strings.DocumentFooterXml();
            // Header text is TankHeaderPrefix + project + HeaderSeparator, and WritePackage trims
            // trailing spaces and '|' from it. A null project concatenates as empty.
            WritePackage(path, document, images, Strings.TankHeaderPrefix() + project + Strings.HeaderSeparator(), reference ?? Strings.Blank(), Strings.TankFooterPrefix() + project);
        }

        /// <summary>
        /// Builds the irrigation memorial. The order is: cover table; an input summary whose rows
        /// depend on sequential or simultaneous operation; the zone list; two numbered sections per
        /// zone; a conclusion; an optional water-balance section; then checks, summary and
        /// references. Section numbers come from one local counter, so inserting a section shifts
        /// every later number.
        /// </summary>
        internal static void BuildMemorialReport(string path, IrrigationDesigner.DesignReport report, IrrigationDesigner.ProjectInput input, string project, string author, string reference)
        {
            StringBuilder body = new StringBuilder();
            List<(string, byte[])> images = new List<(string, byte[])>();
            body.Append(Paragraph(Run(Strings.DocumentBrand(), true, Strings.ColorPrimary(), 48), null, Strings.AlignLeft(), 0, 40));
            body.Append(Paragraph(Run(Strings.IrrigationSubtitle(), false, Strings.ColorAccent(), 28), null, Strings.AlignLeft(), 0, 200, false, false, Strings.ColorHighlight()));
            List<TableCell[]> rows = new List<TableCell[]>();
            rows.Add(Pair(Strings.LabelProject(), project ?? Strings.Blank(), true));
            rows.Add(Pair(Strings.LabelDate(), DateTime.Now.ToString(Strings.DateTimeFormat(), Culture), true));
            rows.Add(Pair(Strings.LabelReportTitle(), report.ReportTitle, true));
            rows.Add(Pair(Strings.LabelSubtitle(), report.Subtitle, true));
            rows.Add(Pair(Strings.LabelAuthor(), author ?? Strings.Blank(), true));
            // This cover table uses font size 16, where the tank report's cover uses 18.
            body.Append(TableXml(new int[] { 3000, 11600 }, null, rows, 16, Strings.ColorPrimary()));
            body.Append(Paragraph(Strings.Blank(), null, null, 0, 80));
            body.Append(Paragraph(Run(report.SourceNote, false, Strings.ColorMuted(), 18), null, Strings.AlignLeft(), 0, 120));
            body.Append(Heading(Strings.SectionInputData()));

            List<TableCell[]> summary = new List<TableCell[]>();
            // Sequential operation adds the sequence, pressure with margin, pipe specification and
            // pump flow. Simultaneous operation adds only a total flow row, which also shows
            // PumpFlow. The common rows follow in both cases.
            if (report.IsSequential)
            {
                summary.Add(Pair(Strings.LabelOperation(), Strings.OperationSequential()));
                summary.Add(Pair(Strings.LabelSequence(), Strings.SequenceDescription()));
                summary.Add(Pair(Strings.LabelPressure(), report.Pressure.ToString(Strings.NumberFormatDefault(), Culture) + Strings.PressureMarginSeparator() + report.Margin.ToString(Strings.NumberFormatDefault(), Culture) + Strings.PressureUnit()));
                // string.Format with Culture fills PipeSpecFormat's placeholders in this order:
                // length, velocity, diameter, coefficient. The format string decides the
                // precision.
                summary.Add(Pair(Strings.LabelPipeSpec(), string.Format(Culture, Strings.PipeSpecFormat(), report.Length, report.Velocity, report.Diameter, report.Coefficient)));
                summary.Add(Pair(Strings.LabelPumpFlow(), report.PumpFlow.ToString(Strings.NumberFormatWhole(), Culture) + Strings.FlowUnit()));
            }
            else
            {
                summary.Add(Pair(Strings.LabelOperation(), Strings.OperationSimultaneous()));
                summary.Add(Pair(Strings.LabelTotalFlow(), report.PumpFlow.ToString(Strings.NumberFormatWhole(), Culture) + Strings.FlowUnit()));
            }
            summary.Add(Pair(Strings.LabelProjectName(), report.ProjectName));
            summary.Add(Pair(Strings.LabelZoneCount(), report.ZoneCount.ToString(Culture)));
            summary.Add(Pair(Strings.LabelTotal(), report.TotalFlow.ToString(Strings.NumberFormatWhole(), Culture) + Strings.AreaUnit()));
            summary.Add(Pair(Strings.LabelTotalOutlets(), report.TotalOutlets.ToString(Culture)));
            body.Append(TableXml(new int[] { 5200, 9400 }, new string[] { Strings.ColumnParameter(), Strings.ColumnValue() }, summary, 16, Strings.ColorAccent()));

            body.Append(Heading(Strings.SectionZones()));
            // With exactly one zone, a single bold line shows its flow. Otherwise there is one
            // line per zone plus a total computed here with Sum, not read from the report. Zero
            // zones take the second branch and print only a total of 0.
            if (report.Zones.Count == 1)
            {
                body.Append(Paragraph(Run(string.Format(Culture, Strings.SingleZoneFormat(), report.Zones[0].Flow), true, null, 20), null, Strings.AlignLeft(), 0, 120));
            }
            else
            {
                foreach (IrrigationDesigner.ZoneResult zone in report.Zones)
                {
                    body.Append(Paragraph(Run(string.Format(Culture, Strings.ZoneLineFormat(), zone.Name, zone.Flow), true, null, 20), null, Strings.AlignLeft(), 0, 40));
                }
                body.Append(Paragraph(Run(string.Format(Culture, Strings.ZonesTotalFormat(), report.Zones.Sum(z => z.Flow)), true, null, 20), null, Strings.AlignLeft(), 0, 120));
            }

            // Per-zone numbering starts at 3 and each zone uses two numbers. For example, two
            // zones give headings 3, 4, 5 and 6, and the conclusion becomes 7. Every later section
            // reads and advances the same counter.
            int section = 3;
            foreach (IrrigationDesigner.ZoneResult zone in report.Zones)
            {
                // The first zone heading is number, NumberDot, zone name and ZoneDataSuffix; the
                // counter moves on right after it.
                body.Append(Heading(section.ToString() + Strings.NumberDot() + zone.Name + Strings.ZoneDataSuffix()));
                section++;
                List<TableCell[]> zoneRows = new List<TableCell[]>();
                zoneRows.Add(Pair(Strings.ColumnFlow(), zone.Flow.ToString(Strings.NumberFormatWhole(), Culture)));
                zoneRows.Add(Pair(Strings.LabelDemand(), zone.Demand.ToString(Strings.NumberFormatMedium(), Culture)));
                zoneRows.Add(Pair(Strings.LabelMinOutlets(), zone.MinOutlets.ToString(Culture)));
                // Zones without emitters show NotApplicable for the spaced-outlet count.
                zoneRows.Add(Pair(Strings.LabelSpacedOutlets(), zone.UsesEmitters ? zone.SpacedOutlets.ToString(Culture) : Strings.NotApplicable()));
                zoneRows.Add(Pair(Strings.LabelOutletCount(), zone.OutletCount.ToString(Culture)));
                string classification;
                // Classification codes A and B are replaced by their descriptions. Any other code
                // is printed as it is, and a null code falls back to the B description.
                if (zone.Classification == Strings.ClassA())
                {
                    classification = Strings.ClassADescription();
                }
                else if (zone.Classification == Strings.ClassB())
                {
                    classification = Strings.ClassBDescription();
                }
                else
                {
                    classification = zone.Classification ?? Strings.ClassBDescription();
                }
                zoneRows.Add(Pair(Strings.LabelClassification(), classification));
                zoneRows.Add(Pair(Strings.LabelZonePressure(), zone.Pressure.ToString(Strings.NumberFormatDefault(), Culture)));
                zoneRows.Add(Pair(Strings.ColumnFlowPerOutlet(), zone.FlowPerOutlet.ToString(Strings.NumberFormatMedium(), Culture)));
                zoneRows.Add(Pair(Strings.LabelFlowOnSegment(), zone.FlowOnSegment.ToString(Strings.NumberFormatWhole(), Culture)));
                zoneRows.Add(Pair(Strings.LabelHeadLoss(), zone.HeadLoss.ToString(Strings.NumberFormatMedium(), Culture)));
                // Length, spacing and segment length exist only for emitter zones, so the zone
                // table has 10 rows without emitters and 13 with them.
                if (zone.UsesEmitters)
                {
                    zoneRows.Add(Pair(Strings.LabelLength(), zone.Length.ToString(Strings.NumberFormatMedium(), Culture)));
                    zoneRows.Add(Pair(Strings.LabelSpacing(), zone.Spacing.ToString(Strings.NumberFormatMedium(), Culture)));
                    zoneRows.Add(Pair(Strings.LabelSegmentLength(), zone.SegmentLength.ToString(Strings.NumberFormatWhole(), Culture)));
                }
                body.Append(TableXml(new int[] { 5200, 9400 }, new string[] { Strings.ColumnParameter(), Strings.ColumnValue() }, zoneRows, 16, Strings.ColorAccent()));

                List<TableCell[]> emitterRows = new List<TableCell[]>();
                // One row per emitter. A zone with no emitters still gets this table, holding only
                // its header row.
                foreach (IrrigationDesigner.EmitterRow emitter in zone.Emitters)
                {
                    emitterRows.Add(new TableCell[]
                    {
                        new TableCell(emitter.Label, Strings.AlignLeft()),
                        new TableCell(emitter.ApplicationRate.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(emitter.HeadLoss.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(emitter.Pressure.ToString(Strings.NumberFormatDefault(), Culture), Strings.AlignLeft())
                    });
                }
                body.Append(TableXml(new int[] { 3500, 3500, 3000, 3600 }, new string[] { Strings.ColumnEmitter(), Strings.ColumnFlowPerOutlet(), Strings.ColumnHeadLoss(), Strings.ColumnPressure() }, emitterRows, 16, Strings.ColorAccent()));

                // The second numbered section of the zone holds its hydraulic result.
                body.Append(Heading(section.ToString() + Strings.NumberDot() + zone.Name + Strings.HydraulicsSuffix()));
                section++;
                IrrigationDesigner.HydraulicResult hydraulics = zone.Hydraulics;
                // A null formula becomes an empty run, leaving a blank paragraph.
                body.Append(Paragraph(Run(hydraulics.Formula ?? Strings.Blank(), false, null, 16), null, Strings.AlignLeft(), 0, 80));
                List<TableCell[]> methodRows = new List<TableCell[]>();
                // A one-row table. The method label depends on DistributesFlow, and a null verdict
                // prints as blank.
                methodRows.Add(new TableCell[]
                {
                    new TableCell(hydraulics.DistributesFlow ? Strings.MethodLimited() : Strings.MethodStandard(), Strings.AlignLeft()),
                    new TableCell(hydraulics.OutletCount.ToString(Culture), Strings.AlignLeft()),
                    new TableCell(hydraulics.Rate.ToString(Strings.NumberFormatMedium(), Culture) + Strings.SpeedUnit(), Strings.AlignLeft()),
                    new TableCell(hydraulics.Speed.ToString(Strings.NumberFormatShort(), Culture) + Strings.SpeedUnit(), Strings.AlignLeft()),
                    new TableCell(hydraulics.Verdict ?? Strings.Blank(), Strings.AlignLeft())
                });
                body.Append(TableXml(new int[] { 3200, 2400, 2800, 2800, 3000 }, new string[] { Strings.ColumnMethod(), Strings.ColumnOutlets(), Strings.ColumnRate(), Strings.ColumnSpeed(), Strings.ColumnVerdict() }, methodRows, 16, Strings.ColorAccent()));
                // One paragraph built from five runs so that values can be bold inline. The order
                // is: velocity (bold); the equals text; friction (bold); roughness, tolerance,
                // flow area, hydraulic radius and radius in plain text; step (bold). Each format
                // string gets its values through Culture.
                body.Append(Paragraph(
                    Run(string.Format(Culture, Strings.VelocityFormat(), hydraulics.Velocity), true, null, 15)
                    + Run(Strings.FormulaEquals(), false, null, 15)
                    + Run(string.Format(Culture, Strings.FrictionFormat(), hydraulics.Friction), true, null, 15)
                    + Run(string.Format(Culture, Strings.RoughnessFormat(), hydraulics.Roughness, hydraulics.Tolerance, hydraulics.FlowArea, hydraulics.HydraulicRadius, hydraulics.Radius), false, null, 15)
                    + Run(string.Format(Culture, Strings.StepFormat(), hydraulics.Step), true, null, 15),
                    null, Strings.AlignLeft(), 0, 40));
                // A fixed explanatory note split into seven muted runs at size 15 that alternate
                // plain and bold.
                body.Append(Paragraph(
                    Run(Strings.FormulaNote1(), false, Strings.ColorMuted(), 15)
                    + Run(Strings.FormulaNote2(), true, Strings.ColorMuted(), 15)
                    + Run(Strings.FormulaNote3(), false, Strings.ColorMuted(), 15)
                    + Run(Strings.FormulaNote4(), true, Strings.ColorMuted(), 15)
                    + Run(Strings.FormulaNote5(), false, Strings.ColorMuted(), 15)
                    + Run(Strings.FormulaNote6(), true, Strings.ColorMuted(), 15)
                    + Run(Strings.FormulaNote7(), false, Strings.ColorMuted(), 15),
                    null, Strings.AlignLeft(), 0, 100));
                // Each zone's profile render has its own try block, so a failure in one zone only
                // replaces that zone's drawing with the unavailable note.
                try
                {
                    // The zone's position in report.Zones is passed as the index, at resolution
                    // 192; the out sizes feed ImageXml.
                    byte[] profile = ProfileWindow.RenderPng(report, ProfileWindow.Modo.Calha, report.Zones.IndexOf(zone), 192d, out int profileWidth, out int profileHeight);
                    if (profile != null && profile.Length != 0)
                    {
                        string name = Strings.ImagePrefix() + images.Count.ToString();
                        images.Add((name, profile));
                        body.Append(Paragraph(Run(Strings.ProfileCaptionPrefix() + zone.Name + Strings.ProfileCaptionSuffix(), true, Strings.ColorAccent(), 18), null, Strings.AlignCenter(), 120, 40, true));
                        // Drawing ids here are 300 plus the running image count, so they stay
                        // distinct within this report. The drawing is 25.4 cm wide with a 15 cm
                        // height cap.
                        body.Append(ImageXml(name, 300 + images.Count, profileWidth, profileHeight, 25.4, 15d));
                    }
                }
                catch (Exception)
                {
                    body.Append(Paragraph(Run(Strings.ProfileUnavailable(), false, Strings.ColorMuted(), 16), null, Strings.AlignLeft(), 40, 80));
                }
                // Zones whose flow is distributed get an extra muted note after the drawing.
                if (hydraulics.DistributesFlow)
                {
                    body.Append(Paragraph(Run(Strings.LimitedNote(), false, Strings.ColorMuted(), 15), null, Strings.AlignLeft(), 0, 80));
                }
            }

            // The conclusion takes the next number after the zone sections. SectionConclusion is
            // appended straight after the digits, so the resource supplies its own separator.
            body.Append(Heading(section.ToString() + Strings.SectionConclusion()));
            section++;
            body.Append(Paragraph(Run(report.FooterText, false, null, 18), null, Strings.AlignLeft(), 0, 80));
            // The conclusion block is centred: a large primary-colour title, two fixed lines, one
            // line per zone, then a left-aligned muted disclaimer.
            body.Append(Paragraph(Run(Strings.ConclusionTitle(), true, Strings.ColorPrimary(), 32), null, Strings.AlignCenter(), 120, 60));
            body.Append(Paragraph(Run(Strings.ConclusionLine1(), false, null, 18), null, Strings.AlignCenter(), 0, 40));
            body.Append(Paragraph(Run(Strings.ConclusionLine2(), false, null, 18), null, Strings.AlignCenter(), 0, 80));
            foreach (IrrigationDesigner.ZoneResult zone in report.Zones)
            {
                // The format's placeholders receive name, flow per outlet, head loss and pressure,
                // in that order.
                body.Append(Paragraph(Run(string.Format(Culture, Strings.ZoneConclusionFormat(), zone.Name, zone.FlowPerOutlet, zone.HeadLoss, zone.Pressure), true, null, 18), null, Strings.AlignCenter(), 0, 60));
            }
            body.Append(Paragraph(Run(Strings.ConclusionDisclaimer(), false, Strings.ColorMuted(), 16), null, Strings.AlignLeft(), 60, 120));

            // The water-balance section needs a non-null balance with Enabled set. Otherwise it is
            // skipped and the checks section takes its number.
            if (report.WaterBalance != null && report.WaterBalance.Enabled)
            {
                body.Append(Heading(section.ToString() + Strings.SectionWaterBalance()));
                section++;
                body.Append(Paragraph(Run(RainwaterTables.ReportLabel05, false, Strings.ColorMuted(), 16), null, Strings.AlignLeft(), 0, 80));
                List<TableCell[]> balanceRows = new List<TableCell[]>();
                balanceRows.Add(Pair(Strings.LabelBalanceMethod(), Strings.BalanceMethodValue()));
                balanceRows.Add(Pair(Strings.LabelTotalRequirement(), report.WaterBalance.TotalRequirement.ToString(Strings.NumberFormatMedium(), Culture) + Strings.VolumeCubicUnit()));
                balanceRows.Add(Pair(Strings.LabelStartStorage(), report.WaterBalance.StartStorage.ToString(Strings.NumberFormatMedium(), Culture) + Strings.VolumeCubicUnit()));
                body.Append(TableXml(new int[] { 5200, 9400 }, new string[] { Strings.ColumnParameter(), Strings.ColumnValue() }, balanceRows, 16, Strings.ColorAccent()));
                IrrigationDesigner.WaterBalance balance = report.WaterBalance;

                body.Append(Paragraph(Run(Strings.TitleMonthlyBalance(), true, null, 20), null, Strings.AlignLeft(), 120, 60));
                // Finds the first month with the largest Balance; the strict > keeps the earliest
                // month on ties. With no months peakIndex stays -1 and no cell is highlighted. For
                // example, balances 10, 40, 40 give peakIndex 1.
                int peakIndex = -1;
                double peak = double.MinValue;
                for (int i = 0; i < balance.Months.Count; i++)
                {
                    if (balance.Months[i].Balance > peak)
                    {
                        peak = balance.Months[i].Balance;
                        peakIndex = i;
                    }
                }
                int rowIndex = 0;
                List<TableCell[]> monthRows = new List<TableCell[]>();
                foreach (IrrigationDesigner.MonthlyRow month in balance.Months)
                {
                    // Each month fills eight cells. In the last cell, rowIndex++ == peakIndex
                    // compares before incrementing, so the bold flag lands exactly on the peak
                    // row: row 0 compares 0, row 1 compares 1, and so on.
                    monthRows.Add(new TableCell[]
                    {
                        new TableCell(month.Month, Strings.AlignLeft()),
                        new TableCell(month.Evapotranspiration.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Area.ToString(Strings.NumberFormatWhole(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Efficiency.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Threshold.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Requirement.ToString(Strings.NumberFormatWhole(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Rainfall.ToString(Strings.NumberFormatPrecise(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Balance.ToString(Strings.NumberFormatWhole(), Culture), Strings.AlignLeft(), rowIndex++ == peakIndex)
                    });
                }
                // In the total row only evapotranspiration, requirement and rainfall carry totals;
                // the other cells are blank, and the label is bold.
                monthRows.Add(new TableCell[]
                {
                    new TableCell(Strings.RowTotal(), Strings.AlignLeft(), true),
                    new TableCell(balance.TotalEvapotranspiration.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(balance.TotalRequirement.ToString(Strings.NumberFormatWhole(), Culture), Strings.AlignLeft()),
                    new TableCell(balance.TotalRainfall.ToString(Strings.NumberFormatPrecise(), Culture), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft())
                });
                // The average row fills only the evapotranspiration column, with MonthlyAverage.
                monthRows.Add(new TableCell[]
                {
                    new TableCell(Strings.RowAverage(), Strings.AlignLeft(), true),
                    new TableCell(balance.MonthlyAverage.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft())
                });
                // Eight widths and eight headers, matching the eight cells of every month, total
                // and average row.
                body.Append(TableXml(new int[] { 1950, 1900, 1800, 1500, 2000, 1900, 1700, 1950 },
                    new string[] { Strings.ColumnMonth(), Strings.ColumnEvapotranspiration(), Strings.ColumnFlow(), Strings.ColumnEfficiency(), Strings.ColumnThreshold(), Strings.ColumnRequirement(), Strings.ColumnRainfall(), Strings.ColumnBalance() },
                    monthRows, 16, Strings.ColorAccent()));
                body.Append(Paragraph(Run(Strings.MonthlyBalanceNote(), false, Strings.ColorMuted(), 15), null, Strings.AlignLeft(), 0, 80));

                body.Append(Paragraph(Run(Strings.TitleStorage(), true, null, 20), null, Strings.AlignLeft(), 120, 60));
                // The storage table repeats the months with twelve cells per row, matching the
                // twelve widths below. Here every value uses NumberFormatMedium.
                List<TableCell[]> storageRows = new List<TableCell[]>();
                foreach (IrrigationDesigner.MonthlyRow month in balance.Months)
                {
                    storageRows.Add(new TableCell[]
                    {
                        new TableCell(month.Month, Strings.AlignLeft()),
                        new TableCell(month.Evapotranspiration.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Rainfall.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Area.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Requirement.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Capacity.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.PreviousStorage.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Net.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Storage.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Overflow.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Deficit.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                        new TableCell(month.HasShortfall ? Strings.Yes() : Strings.No(), Strings.AlignLeft())
                    });
                }
                // The total row also shows DeficitMonths with MonthsSuffix in the last column.
                storageRows.Add(new TableCell[]
                {
                    new TableCell(Strings.RowTotal(), Strings.AlignLeft(), true),
                    new TableCell(balance.TotalEvapotranspiration.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(balance.TotalRainfall.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(balance.TotalRequirement.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(balance.TotalOverflow.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(balance.TotalDeficit.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(balance.DeficitMonths.ToString(Culture) + Strings.MonthsSuffix(), Strings.AlignLeft())
                });
                // The rainfall and requirement averages divide the totals by 12 however many
                // months are listed; for example, a total of 600 gives 50.
                storageRows.Add(new TableCell[]
                {
                    new TableCell(Strings.RowMonthlyAverage(), Strings.AlignLeft(), true),
                    new TableCell(balance.MonthlyAverage.ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell((balance.TotalRainfall / 12d).ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell((balance.TotalRequirement / 12d).ToString(Strings.NumberFormatMedium(), Culture), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft())
                });
                body.Append(TableXml(new int[] { 1150, 1250, 1150, 1250, 1150, 1150, 1100, 1450, 1250, 1150, 1250, 1300 },
                    new string[] { Strings.ColumnMonth(), Strings.ColumnEvapotranspiration(), Strings.ColumnRainfall(), Strings.ColumnFlow(), Strings.ColumnCapacity(), Strings.ColumnPreviousStorage(), Strings.ColumnNet(), Strings.ColumnStorage(), Strings.ColumnOverflow(), Strings.ColumnDeficit(), Strings.ColumnDeficitTotal(), Strings.ColumnShortfall() },
                    storageRows, 16, Strings.ColorAccent()));
                body.Append(Paragraph(Run(Strings.StorageNote(), false, Strings.ColorMuted(), 15), null, Strings.AlignLeft(), 0, 80));

                // FindBestIndex picks the month marked as critical. The index is read inside the
                // try below, so an index outside Months throws there and falls to the same catch.
                int bestIndex = ProfileWindow.FindBestIndex(report);
                try
                {
                    // The title and the critical-month line are appended before any image, so
                    // after a failure they stay above the unavailable note.
                    body.Append(Paragraph(Run(Strings.TitleReservoirProfiles(), true, null, 20), null, Strings.AlignLeft(), 160, 60));
                    body.Append(Paragraph(Run(Strings.CriticalMonthPrefix() + balance.Months[bestIndex].Month + Strings.CriticalMonthSuffix(), false, Strings.ColorMuted(), 17), null, Strings.AlignLeft(), 0, 80));
                    // At most the first 12 months get a reservoir drawing. Months whose render
                    // returns empty bytes are skipped without a caption.
                    for (int m = 0; m < 12 && m < balance.Months.Count; m++)
                    {
                        // This render uses resolution 150 instead of 192, and the drawing is
                        // placed 17 cm wide with a 10.5 cm height cap.
                        byte[] png = ProfileWindow.RenderPng(report, ProfileWindow.Modo.Reservatorio, m, 150d, out int pngWidth, out int pngHeight);
                        if (png != null && png.Length != 0)
                        {
                            IrrigationDesigner.MonthlyRow month = balance.Months[m];
                            string name = Strings.ImagePrefix() + images.Count.ToString();
                            images.Add((name, png));
                            // The caption uses a 1-based month number (m + 1) and adds
                            // CriticalMarker only on the critical month.
                            body.Append(Paragraph(Run(string.Format(Culture, Strings.ReservoirCaptionFormat(), m + 1, month.Month, m == bestIndex ? Strings.CriticalMarker() : Strings.Blank()), true, Strings.ColorAccent(), 18), null, Strings.AlignCenter(), 120, 40, true));
                            body.Append(ImageXml(name, 300 + images.Count, pngWidth, pngHeight, 17d, 10.5));
                            // The detail line under each drawing repeats the month's figures, with
                            // HasShortfall shown as Yes or No.
                            body.Append(Paragraph(Run(string.Format(Culture, Strings.ReservoirDetailFormat(), month.Month, month.Requirement, month.PreviousStorage, month.Rainfall, month.Storage, month.Overflow, month.Deficit, month.HasShortfall ? Strings.Yes() : Strings.No()), false, Strings.ColorMuted(), 15), null, Strings.AlignCenter(), 0, 100));
                        }
                    }
                }
                catch (Exception)
                {
                    body.Append(Paragraph(Run(Strings.ReservoirUnavailable(), false, Strings.ColorMuted(), 16), null, Strings.AlignLeft(), 40, 80));
                }

                // The cost table has one row per month, then three summary rows. Each summary row
                // has its bold label in the third column and its currency-prefixed bold amount in
                // the fourth.
                body.Append(Paragraph(Run(Strings.TitleCosts(), true, null, 20), null, Strings.AlignLeft(), 120, 60));
                List<TableCell[]> costRows = new List<TableCell[]>();
                foreach (IrrigationDesigner.MonthlyRow month in balance.Months)
                {
                    costRows.Add(new TableCell[]
                    {
                        new TableCell(month.Month, Strings.AlignLeft()),
                        new TableCell(month.Allowance.ToString(Strings.NumberFormatPrecise(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Supply.ToString(Strings.AmountFormat(), Culture), Strings.AlignLeft()),
                        new TableCell(month.Volume.ToString(Strings.AmountFormat(), Culture), Strings.AlignLeft())
                    });
                }
                costRows.Add(new TableCell[]
                {
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.LabelTotalVolume(), Strings.AlignLeft(), true),
                    new TableCell(Strings.CurrencyPrefix() + balance.TotalVolume.ToString(Strings.AmountFormat(), Culture), Strings.AlignLeft(), true)
                });
                costRows.Add(new TableCell[]
                {
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.LabelReserveTotal(), Strings.AlignLeft(), true),
                    new TableCell(Strings.CurrencyPrefix() + balance.Reserve.ToString(Strings.AmountFormat(), Culture), Strings.AlignLeft(), true)
                });
                costRows.Add(new TableCell[]
                {
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.Blank(), Strings.AlignLeft()),
                    new TableCell(Strings.LabelTarget(), Strings.AlignLeft(), true),
                    new TableCell(Strings.CurrencyPrefix() + balance.Target.ToString(Strings.AmountFormat(), Culture), Strings.AlignLeft(), true)
                });
                body.Append(TableXml(new int[] { 2600, 3600, 4000, 4000 }, new string[] { Strings.ColumnMonth(), Strings.ColumnAllowance(), Strings.ColumnSupply(), Strings.ColumnVolume() }, costRows, 16, Strings.ColorAccent()));
                body.Append(Paragraph(Run(Strings.CostNote(), false, Strings.ColorMuted(), 15), null, Strings.AlignLeft(), 0, 80));
            }

            // Checks and summary take the next numbers. The references heading uses the final
            // value without advancing it.
            body.Append(Heading(section.ToString() + Strings.SectionChecks()));
            section++;
            List<TableCell[]> checkRows = new List<TableCell[]>();
            foreach (IrrigationDesigner.CheckResult check in report.Checks)
            {
                // Passed appears as StatusOk or StatusFailed in its own column, beside the textual
                // Status.
                checkRows.Add(new TableCell[]
                {
                    new TableCell(check.Name, Strings.AlignLeft()),
                    new TableCell(check.Status, Strings.AlignLeft()),
                    new TableCell(check.Passed ? Strings.StatusOk() : Strings.StatusFailed(), Strings.AlignLeft()),
                    new TableCell(check.Message, Strings.AlignLeft())
                });
            }
            body.Append(TableXml(new int[] { 1600, 1800, 1600, 9600 }, new string[] { Strings.ColumnCheck(), Strings.ColumnStatus(), Strings.ColumnResult(), Strings.ColumnDetail() }, checkRows, 16, Strings.ColorAccent()));
            body.Append(Heading(section.ToString() + Strings.SectionSummary()));
            section++;
            foreach (IrrigationDesigner.SummaryItem item in report.Summaries)
            {
                // Each summary item becomes one paragraph: bullet, label, separator, value.
                body.Append(Paragraph(Run(Strings.Bullet() + item.Label + Strings.LabelValueSeparator() + item.Value, false, null, 16), null, Strings.AlignLeft(), 0, 60));
            }
            body.Append(Heading(section.ToString() + Strings.SectionReferences()));
            body.Append(Paragraph(Run(RainwaterTables.ReportLabel10, false, Strings.ColorMuted(), 15), null, Strings.AlignLeft(), 0, 80));
            string document = Strings.DocumentHeaderXml() + body.ToString() + Strings.BodySectionProperties() + Strings.DocumentFooterXml();
            WritePackage(path, document, images, Strings.IrrigationHeaderPrefix() + project + Strings.HeaderSeparator(), reference ?? Strings.Blank(), Strings.IrrigationFooterPrefix() + project);
        }

        /// <summary>
        /// Rounds up to the next standard scale step; the 1E-09 tolerance lets a value a hair above
        /// a step count as that step. Examples: 0.6 → 0.75, 7 → 7.5, 5.0000000001 → 5, and anything
        /// at or below 0.25 → 0.25. Values above 200 leave the table and are rounded up to a whole
        /// number, for example 210.2 → 211.
        /// </summary>
        public static double RoundToScale(double value)
        {
            foreach (double step in StandardScales)
            {
                if (step >= value - 1E-09)
                {
                    return step;
                }
            }
            return Math.Ceiling(value);
        }

        /// <summary>
        /// Draws the project's rows and columns as an isometric diagram with critical, highest and
        /// end markers, numbered record symbols and placed labels, and returns PNG bytes. It
        /// returns null when there are no rows and no columns. When legenda is given, it receives
        /// the markers' names, texts and heights.
        /// </summary>
        public static byte[] RenderDiagram(ProjectData data, out int width, out int height, List<(string, string, double)> legenda)
        {
            // The out size is fixed at 1500×640 and set before the early return, so callers get
            // these values even when null comes back.
            width = 1500;
            height = 640;
            // Rows and columns are merged into one list, with a flag (true for rows) that later
            // picks the line colour. Each segment is six numbers: start x, y, z, then end x, y, z.
            List<(double[], bool)> segments = data.Rows.Select(s => (s, true)).Concat(data.Columns.Select(s => (s, false))).ToList();
            if (segments.Count == 0)
            {
                return null;
            }
            // cos 30°, about 0.866, is the horizontal factor of the isometric projection used by
            // Project.
            double scale = Math.Cos(Math.PI / 6.0);
            float minX = 0f;
            float minY = 0f;
            float zoom = 1f;
            float offsetX = 0f;
            float offsetY = 0f;

            // Isometric projection: screen x = (x − y)·cos30°, screen y = −(z + (x + y)/2). The
            // minus makes larger z and larger x + y move up on a bitmap whose y grows downward.
            // For example, (1, 0, 0) → (0.866, −0.5) and (0, 0, 2) → (0, −2).
            PointF Project(double x, double y, double z) => new PointF((float)((x - y) * scale), (float)(-(z + (x + y) * 0.5)));

            // ToCanvas captures minX, minY, zoom and the offsets as variables, not values. Its
            // pixels are only correct after the fitting lines below assign them; an earlier call
            // would use the 0 and 1 placeholders.
            PointF ToCanvas(double[] p)
            {
                PointF projected = Project(p[0], p[1], p[2]);
                return new PointF(offsetX + (projected.X - minX) * zoom, offsetY + (projected.Y - minY) * zoom);
            }

            // Bounds come from both endpoints of every segment and from the records, whose Low,
            // High and Average act as x, y and z, so every drawn symbol falls inside the fitted
            // area.
            List<PointF> points = segments
                .SelectMany(s => new PointF[] { Project(s.Item1[0], s.Item1[1], s.Item1[2]), Project(s.Item1[3], s.Item1[4], s.Item1[5]) })
                .Concat(data.Records.Select(r => Project(r.Low, r.High, r.Average)))
                .ToList();
            minX = points.Min(p => p.X);
            float maxX = points.Max(p => p.X);
            minY = points.Min(p => p.Y);
            float maxY = points.Max(p => p.Y);
            // Scales the projected extent into a 1280×560 box, using the smaller ratio to keep
            // proportions. The 0.01 floor avoids dividing by zero when all points share an x or a
            // y. For example, extents 100 × 20 give min(12.8, 28) = 12.8.
            zoom = Math.Min(1280f / Math.Max(maxX - minX, 0.01f), 560f / Math.Max(maxY - minY, 0.01f));
            // Centres the scaled drawing in the box that starts at (110, 40). Continuing the
            // example, the width 100·12.8 = 1280 fills the box, so offsetX = 110. The height 256
            // leaves 304, so offsetY = 40 + 152 = 192.
            offsetX = 110f + (1280f - (maxX - minX) * zoom) / 2f;
            offsetY = 40f + (560f - (maxY - minY) * zoom) / 2f;

            // Endpoint lists for each kind. An endpoint shared by two segments appears twice,
            // which only repeats distance checks.
            List<double[]> columnPoints = FlattenSegments(data.Columns).ToList();
            List<double[]> rowPoints = FlattenSegments(data.Rows).ToList();
            double[] nearest = null;
            // With both kinds present, the critical point is the midpoint of the closest pair of
            // row and column endpoints, found by checking every pair. For example, row endpoint
            // (0,0,0) and column endpoint (2,0,0), at distance 2, give (1,0,0) if no pair is
            // closer.
            if (rowPoints.Count > 0 && columnPoints.Count > 0)
            {
                double best = double.MaxValue;
                foreach (double[] rowPoint in rowPoints)
                {
                    foreach (double[] columnPoint in columnPoints)
                    {
                        double distance = Distance3D(rowPoint, columnPoint);
                        if (distance < best)
                        {
                            best = distance;
                            nearest = new double[] { (rowPoint[0] + columnPoint[0]) / 2d, (rowPoint[1] + columnPoint[1]) / 2d, (rowPoint[2] + columnPoint[2]) / 2d };
                        }
                    }
                }
            }
            else if (columnPoints.Count > 0)
            {
                nearest = columnPoints.OrderBy(p => p[2]).First();
            }
            else
            {
                nearest = rowPoints.OrderBy(p => p[2]).First();
            }

            // Up to three markers: the row endpoint farthest from the critical point, the critical
            // point itself, and the column endpoint farthest from it. The critical marker is added
            // unconditionally and is later found by name.
            List<(string, string, double[])> markers = new List<(string, string, double[])>();
            if (rowPoints.Count > 0)
            {
                markers.Add((Strings.LegendHighest(), Strings.LegendHighestText(), rowPoints.OrderByDescending(p => Distance3D(p, nearest)).First()));
            }
            markers.Add((Strings.LegendCritical(), data.IsLocked ? Strings.CriticalLockedText() : Strings.CriticalText(), nearest));
            if (columnPoints.Count > 0)
            {
                markers.Add((Strings.LegendEnd(), Strings.LegendEndText(), columnPoints.OrderByDescending(p => Distance3D(p, nearest)).First()));
            }
            foreach ((string, string, double[]) marker in markers)
            {
                // legenda may be null. When it is given, it receives each marker's name, text and
                // z in marker order, which BuildSystemReport prints as its legend table.
                legenda?.Add((marker.Item1, marker.Item2, marker.Item3[2]));
            }

            // Fixed palette: orange for rows, teal for columns, red for unselected records, purple
            // for visible ones, navy for the rest, gold for the critical marker.
            Color navy = Color.FromArgb(31, 58, 95);
            Color teal = Color.FromArgb(15, 124, 128);
            Color gold = Color.FromArgb(160, 120, 10);
            Color orange = Color.FromArgb(200, 90, 0);
            Color red = Color.FromArgb(198, 40, 40);
            Color purple = Color.FromArgb(120, 40, 120);

            // The canvas is 1500×640 to match the out size. IsFree hard-codes the same bounds, so
            // changing one means changing the other.
            using (Bitmap bitmap = new Bitmap(1500, 640))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font titleFont = new Font(Strings.FontName(), 13f, FontStyle.Bold))
            using (Font labelFont = new Font(Strings.FontName(), 12f, FontStyle.Bold))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                graphics.Clear(Color.White);
                // Rectangles that labels must avoid. Line samples, markers and record symbols are
                // added before any label is placed, and each placed label adds its own box.
                List<RectangleF> occupied = new List<RectangleF>();

                foreach ((double[] segment, bool isRow) in segments)
                {
                    using (Pen pen = new Pen(isRow ? orange : teal, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        PointF start = ToCanvas(new double[] { segment[0], segment[1], segment[2] });
                        PointF end = ToCanvas(new double[] { segment[3], segment[4], segment[5] });
                        graphics.DrawLine(pen, start, end);
                        // Samples the drawn line about every 8 pixels with 6×6 boxes so labels
                        // stay off it. For example, a 100-pixel line gives steps = 12 and 13
                        // boxes; a very short line still gets both ends (steps 1).
                        int steps = Math.Max(1, (int)(Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y)) / 8d));
                        for (int i = 0; i <= steps; i++)
                        {
                            occupied.Add(new RectangleF(start.X + (end.X - start.X) * i / steps - 3f, start.Y + (end.Y - start.Y) * i / steps - 3f, 6f, 6f));
                        }
                    }
                }

                // Marker positions are reserved before records and labels are drawn, so no label
                // covers a marker.
                List<(string, PointF)> markerPoints = markers.Select(m => (m.Item1, ToCanvas(m.Item3))).ToList();
                foreach ((string _, PointF point) in markerPoints)
                {
                    occupied.Add(new RectangleF(point.X - 9f, point.Y - 9f, 18f, 18f));
                }

                // Records are numbered from 1 in list order. The number becomes the label drawn
                // later and matches the row number in BuildSystemReport's records table.
                List<(ChannelRecord, int, PointF)> records = data.Records.Select((r, i) => (r, i + 1, ToCanvas(new double[] { r.Low, r.High, r.Average }))).ToList();
                foreach ((ChannelRecord record, int _, PointF point) in records)
                {
                    // Unselected records are red whatever their visibility; selected ones are
                    // purple when visible and navy otherwise.
                    using (SolidBrush brush = new SolidBrush(!record.IsSelected ? red : record.IsVisible ? purple : navy))
                    {
                        if (record.IsVisible)
                        {
                            // Visible records get a bow-tie: the four corners are listed
                            // crosswise, so the polygon's edges cross in the middle. Other records
                            // get a 10×10 square.
                            graphics.FillPolygon(brush, new PointF[]
                            {
                                new PointF(point.X - 8f, point.Y - 6f),
                                new PointF(point.X + 8f, point.Y + 6f),
                                new PointF(point.X + 8f, point.Y - 6f),
                                new PointF(point.X - 8f, point.Y + 6f)
                            }, FillMode.Winding);
                        }
                        else
                        {
                            graphics.FillRectangle(brush, point.X - 5f, point.Y - 5f, 10f, 10f);
                        }
                    }
                    // Each record reserves a 16×16 box, slightly larger than the symbol itself.
                    occupied.Add(new RectangleF(point.X - 8f, point.Y - 8f, 16f, 16f));
                }

                // Markers are drawn after the records so they sit on top: gold for the critical
                // marker, navy for the others, each with a white centre dot.
                foreach ((string name, PointF point) in markerPoints)
                {
                    graphics.FillEllipse(new SolidBrush(name == Strings.LegendCritical() ? gold : navy), point.X - 8f, point.Y - 8f, 16f, 16f);
                    graphics.FillEllipse(Brushes.White, point.X - 3f, point.Y - 3f, 6f, 6f);
                }

                (string, PointF) critical = markerPoints.First(n => n.Item1 == Strings.LegendCritical());
                // The critical label is placed first and at the largest base distance, 40, so it
                // gets first choice of free space before marker names and record numbers. Its text
                // shows origin X with two decimals after the locked or open wording.
                using (Pen pen = new Pen(gold, 2f))
                {
                    DrawLabel(graphics, occupied, critical.Item2,
                        (data.IsLocked ? Strings.LockedPrefix() : Strings.OpenPrefix()) + Strings.OriginPrefix() + FormatNumber(data.OriginX, 2) + Strings.MeterUnit(),
                        labelFont, new SolidBrush(Color.FromArgb(255, 248, 225)), new SolidBrush(gold), pen, 40f);
                }
                // Marker name labels use white text on navy with no border, at base distance 12.
                foreach ((string name, PointF point) in markerPoints)
                {
                    DrawLabel(graphics, occupied, point, name, titleFont, new SolidBrush(navy), Brushes.White, null, 12f);
                }

                // Record numbers are placed last, at base distance 9, and take whatever space
                // remains. Selected records get a grey border and dark text, unselected ones red.
                using (Font numberFont = new Font(Strings.FontName(), 9f, FontStyle.Bold))
                {
                    foreach ((ChannelRecord record, int number, PointF point) in records)
                    {
                        using (Pen pen = new Pen(record.IsSelected ? Color.FromArgb(150, 150, 150) : red, 1f))
                        {
                            DrawLabel(graphics, occupied, point, number.ToString(), numberFont, Brushes.White, new SolidBrush(record.IsSelected ? Color.FromArgb(40, 40, 40) : red), pen, 9f);
                        }
                    }
                }

                using (Font legendFont = new Font(Strings.FontName(), 10f))
                {
                    // The legend strip sits at y 616, below the fitted area (which ends at 600)
                    // and inside the 640 height.
                    float y = 616f;
                    // The rows entry is drawn only when the project has rows. The columns, record
                    // and marked-record entries are always drawn at fixed x positions.
                    if (data.Rows.Count > 0)
                    {
                        using (Pen pen = new Pen(orange, 4f))
                        {
                            graphics.DrawLine(pen, 12f, y + 9f, 42f, y + 9f);
                        }
                        graphics.DrawString(Strings.LegendRows(), legendFont, Brushes.DimGray, 48f, y);
                    }
                    using (Pen pen = new Pen(teal, 4f))
                    {
                        graphics.DrawLine(pen, 130f, y + 9f, 160f, y + 9f);
                    }
                    graphics.DrawString(Strings.LegendColumns(), legendFont, Brushes.DimGray, 166f, y);
                    using (SolidBrush brush = new SolidBrush(navy))
                    {
                        graphics.FillRectangle(brush, 262f, y + 4f, 10f, 10f);
                    }
                    graphics.DrawString(Strings.LegendRecord(), legendFont, Brushes.DimGray, 278f, y);
                    using (SolidBrush brush = new SolidBrush(purple))
                    {
                        graphics.FillPolygon(brush, new PointF[]
                        {
                            new PointF(360f, y + 3f),
                            new PointF(376f, y + 15f),
                            new PointF(376f, y + 3f),
                            new PointF(360f, y + 15f)
                        }, FillMode.Winding);
                    }
                    graphics.DrawString(Strings.LegendMarkedRecord(), legendFont, Brushes.DimGray, 382f, y);
                }

                // Encodes the bitmap as PNG into memory and returns the bytes. The enclosing using
                // blocks dispose the bitmap, graphics and fonts after the array is taken.
                using (MemoryStream stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds the system report from ProjectData in landscape layout. It contains: cover;
        /// summary results; parameters and criteria; tolerance bands; totals; an optional diagram
        /// with its legend; records; value sets; notes. Several sections change with IsLocked,
        /// ShowLegend and ShowNotes.
        /// </summary>
        public static void BuildSystemReport(string path, ProjectData data)
        {
            StringBuilder body = new StringBuilder();
            List<(string, byte[])> images = new List<(string, byte[])>();
            // The author is data.Author when it is non-empty. Otherwise it is a fixed text chosen
            // first by ShowGrid, then by ShowLegend, so ShowGrid wins when both are set.
            string author = !string.IsNullOrEmpty(data.Author) ? data.Author
                : data.ShowGrid ? Strings.AuthorGrid()
                : data.ShowLegend ? Strings.AuthorLegend()
                : Strings.AuthorDefault();
            // With ShowLegend the suffix is appended in every case, including after an explicit
            // author.
            if (data.ShowLegend)
            {
                author += Strings.LegendAuthorSuffix();
            }
            // GapY is rounded up to a standard scale step and shown with two decimals below 1, one
            // for a fractional step and none for a whole one. For example, 0.3 → 0.33 with 2
            // decimals, 6.8 → 7.5 with 1, and 8 → 10 with 0.
            double roundedScale = RoundToScale(data.GapY);
            int roundedDecimals = roundedScale < 1d ? 2 : roundedScale % 1d != 0d ? 1 : 0;
            body.Append(Paragraph(Run(Strings.DocumentBrand(), true, Strings.ColorPrimary(), 48), null, Strings.AlignLeft(), 0, 40));
            body.Append(Paragraph(Run(Strings.SystemSubtitlePrefix() + data.Header, false, Strings.ColorAccent(), 28), null, Strings.AlignLeft(), 0, 200, false, false, Strings.ColorHighlight()));
            List<TableCell[]> rows = new List<TableCell[]>();
            rows.Add(Pair(Strings.LabelProject(), data.Title, true));
            rows.Add(Pair(Strings.LabelDate(), data.CreatedAt.ToString(Strings.DateTimeFormat(), Culture), true));
            rows.Add(Pair(Strings.LabelPreparedBy(), author, true));
            rows.Add(Pair(Strings.LabelSoftware(), Strings.SoftwareName(), true));
            rows.Add(Pair(Strings.LabelReference(), data.Subtitle, true));
            body.Append(TableXml(new int[] { 3000, 11600 }, null, rows, 18, Strings.ColorPrimary()));
            body.Append(Paragraph(Strings.Blank(), null, null, 0, 120));

            body.Append(Heading(Strings.SectionSummaryResults()));
            rows = new List<TableCell[]>();
            // A single row of four bold, centred cells: scale with offset; origin X in the primary
            // colour; gap and tick; the rounded scale on the total fill in the highlight colour.
            rows.Add(new TableCell[]
            {
                new TableCell(FormatNumber(data.Scale, 2) + Strings.ScaleOffsetSeparator() + FormatNumber(data.ScaleOffset, 3) + Strings.ScaleSuffix(), Strings.AlignCenter(), true),
                new TableCell(FormatNumber(data.OriginX, 2) + Strings.MeterUnit(), Strings.AlignCenter(), true, null, Strings.ColorPrimary()),
                new TableCell(FormatNumber(data.GapY, 2) + Strings.GapSeparator() + FormatNumber(data.TickX, 2) + Strings.GapSuffix(), Strings.AlignCenter(), true),
                new TableCell(FormatNumber(roundedScale, roundedDecimals) + Strings.ScaleUnit(), Strings.AlignCenter(), true, Strings.FillTotal(), Strings.ColorHighlight())
            });
            body.Append(TableXml(new int[] { 3650, 3650, 3650, 3650 }, new string[] { Strings.ColumnScale(), Strings.ColumnOrigin(), Strings.ColumnGap(), Strings.ColumnRoundedScale() }, rows, 20, Strings.ColorPrimary()));

            body.Append(Heading(Strings.SectionParameters()));
            rows = new List<TableCell[]>();
            rows.Add(Pair(Strings.LabelLineStyle(), FormatNumber(data.LineWidth, 2) + Strings.FontSizePrefix() + FormatNumber(data.FontSize, 1) + Strings.ScalePrefix() + FormatNumber(data.Scale, 3) + Strings.ScaleOffsetPrefix() + FormatNumber(data.ScaleOffset, 4) + Strings.RatioSuffix()));
            // The layout text is picked in this order: grid (bottom margin), then legend (left
            // margin and remarks), then axes only, then plain.
            rows.Add(Pair(Strings.LabelLayout(), data.ShowGrid
                ? Strings.GridPrefix() + FormatNumber(data.MarginBottom, 0)
                : data.ShowLegend
                    ? Strings.LegendMarginPrefix() + data.MarginLeft.ToString(Strings.MarginFormat(), Culture) + Strings.RemarksSeparator() + data.Remarks
                    : data.ShowAxes ? Strings.AxesOnly() : Strings.LayoutPlain()));
            // A locked project shows only the upper band's minimum. Otherwise the lower and upper
            // minimums form a range.
            rows.Add(Pair(Strings.LabelToleranceRange(), data.IsLocked
                ? Strings.LockedUpperPrefix() + FormatNumber(data.UpperTolerance.Minimum, 1) + Strings.ToleranceUnit()
                : FormatNumber(data.LowerTolerance.Minimum, 1) + Strings.RangeSeparator() + FormatNumber(data.UpperTolerance.Minimum, 1) + Strings.ToleranceUnit()));
            rows.Add(Pair(Strings.LabelMaximumY(), FormatNumber(data.MaximumY, 1) + Strings.ToleranceUnit()));
            // The label itself embeds LineSpacing, so this row's label changes with the data.
            rows.Add(Pair(Strings.LineSpacingPrefix() + FormatNumber(data.LineSpacing, 1) + Strings.CloseParen(), FormatNumber(data.MaximumX, 1) + Strings.StepPrefix() + FormatNumber(data.StepY, 0) + Strings.StepSuffix()));
            rows.Add(Pair(Strings.LabelDisplayMode(), data.IsLocked ? Strings.ModeLocked() : data.ShowNotes ? Strings.ModeNotes() : Strings.ModeDefault()));
            rows.Add(Pair(Strings.LabelRangeY(), FormatNumber(data.MinimumY, 2) + Strings.ValueSeparator() + FormatNumber(data.MinimumX, 2)));
            rows.Add(Pair(Strings.LabelLegend(), data.Legend));
            rows.Add(Pair(Strings.LabelCaption(), data.Caption));
            body.Append(TableXml(new int[] { 5200, 9400 }, new string[] { Strings.ColumnParameter(), Strings.ColumnValue() }, rows, 17, Strings.ColorAccent()));

            body.Append(Subheading(Strings.SectionCriteria()));
            rows = new List<TableCell[]>();
            rows.Add(Pair(Strings.LabelPrefix(), data.Prefix, true));
            rows.Add(Pair(Strings.LabelMethod(), data.ShowLegend ? Strings.MethodLegend() : Strings.MethodDefault(), true));
            rows.Add(Pair(Strings.LabelStandardReference(), Strings.StandardValue(), true));
            rows.Add(Pair(Strings.LabelUnits(), Strings.UnitsValue(), true));
            rows.Add(Pair(Strings.LabelSourceReference(), Strings.SourceValue(), true));
            rows.Add(Pair(Strings.LabelSpacingRule(), Strings.SpacingRulePrefix() + FormatNumber(data.LineSpacing, 1) + Strings.SpacingRuleSuffix(), true));
            body.Append(TableXml(new int[] { 4200, 10400 }, new string[] { Strings.ColumnCriterion(), Strings.ColumnReference() }, rows, 17, Strings.ColorAccent()));
            // The legend detail table appears only with ShowLegend; its first column title reuses
            // AuthorLegend.
            if (data.ShowLegend)
            {
                rows = new List<TableCell[]>();
                rows.Add(Pair(Strings.LabelLegendType(), Strings.LegendTypeValue(), true));
                rows.Add(Pair(Strings.LabelLegendPosition(), Strings.LegendPositionValue(), true));
                rows.Add(Pair(Strings.LabelMargins(), data.MarginTop.ToString(Strings.RatioFormat(), Culture) + Strings.MarginsSeparator() + FormatNumber(data.MarginRight, 1) + Strings.MarginsSuffix(), true));
                rows.Add(Pair(Strings.LabelRemarks(), data.MarginLeft.ToString(Strings.MarginFormat(), Culture) + Strings.RemarksSeparator() + data.Remarks, true));
                body.Append(TableXml(new int[] { 4200, 10400 }, new string[] { Strings.AuthorLegend(), Strings.ColumnLegendDetail() }, rows, 17, Strings.ColorAccent()));
            }

            body.Append(Heading(Strings.SectionBands()));
            // A locked project lists only the upper band; otherwise the lower band comes first,
            // then the upper. The legend statistics table below uses the same array.
            ToleranceBand[] bands = data.IsLocked ? new ToleranceBand[] { data.UpperTolerance } : new ToleranceBand[] { data.LowerTolerance, data.UpperTolerance };
            // Thirteen columns. The value cell takes the alert colour when IsInRange is false, and
            // the total column shows End + Step rather than End.
            body.Append(TableXml(new int[] { 1500, 900, 900, 900, 1100, 1100, 1200, 1100, 1300, 1000, 1100, 1200, 1200 },
                new string[] { Strings.ColumnCode(), Strings.ColumnIndex(), Strings.ColumnGroup(), Strings.ColumnOrder(), Strings.ColumnMinimum(), Strings.ColumnBandValue(), Strings.ColumnStart(), Strings.ColumnTotal(), Strings.ColumnLowerLimit(), Strings.ColumnMaxAllowed(), Strings.ColumnUpperLimit(), Strings.ColumnNominal(), Strings.ColumnDeviation() },
                bands.Select(band => new TableCell[]
                {
                    new TableCell(band.Code, Strings.AlignLeft(), true),
                    new TableCell(band.Index.ToString(), Strings.AlignCenter()),
                    new TableCell(band.Group.ToString(), Strings.AlignCenter()),
                    new TableCell(band.Order.ToString(), Strings.AlignCenter()),
                    new TableCell(FormatNumber(band.Minimum, 1), Strings.AlignCenter()),
                    new TableCell(FormatNumber(band.Value, 2), Strings.AlignCenter(), false, null, band.IsInRange() ? null : Strings.ColorAlert()),
                    new TableCell(FormatNumber(band.Start, 2), Strings.AlignCenter()),
                    new TableCell(FormatNumber(band.End + band.Step, 2), Strings.AlignCenter()),
                    new TableCell(FormatNumber(band.LowerLimit, 5), Strings.AlignCenter()),
                    new TableCell(FormatNumber(band.MaxAllowed, 3), Strings.AlignCenter()),
                    new TableCell(FormatNumber(band.UpperLimit, 3), Strings.AlignCenter()),
                    new TableCell(FormatNumber(band.Nominal, 3), Strings.AlignCenter()),
                    new TableCell(FormatNumber(band.Deviation, 3), Strings.AlignCenter(), true)
                }).ToList(), 16, Strings.ColorPrimary()));
            // The ratio column divides MarginLeft by the band minimum only when the minimum is
            // positive; a zero or negative minimum prints NotAvailable instead of dividing.
            if (data.ShowLegend)
            {
                body.Append(TableXml(new int[] { 3000, 3000, 3000, 2800, 2800 },
                    new string[] { Strings.ColumnCode(), Strings.ColumnMean(), Strings.ColumnDescription(), Strings.ColumnSpread(), Strings.ColumnRatio() },
                    bands.Select(band => new TableCell[]
                    {
                        new TableCell(band.Code, Strings.AlignLeft(), true),
                        new TableCell(FormatNumber(band.Mean, 0), Strings.AlignCenter()),
                        new TableCell(band.Description, Strings.AlignCenter()),
                        new TableCell(FormatNumber(band.Spread, 5), Strings.AlignCenter()),
                        new TableCell(band.Minimum > 0d ? (data.MarginLeft / band.Minimum).ToString(Strings.RatioFormat(), Culture) : Strings.NotAvailable(), Strings.AlignCenter())
                    }).ToList(), 16, Strings.ColorPrimary()));
            }
            // Locked projects get an extra italic note explaining the single-band table.
            if (data.IsLocked)
            {
                body.Append(Note(Strings.LockedBandNote(), Strings.ColorMuted(), true));
            }
            // This note quotes the lower and upper limits of both bands, also for locked projects,
            // where the bands table shows only the upper band.
            body.Append(Note(Strings.BandsNotePrefix() + FormatNumber(data.LowerTolerance.Lower, 2) + Strings.BandsNoteSeparator() + FormatNumber(data.LowerTolerance.Upper, 2) + Strings.BandsNoteMiddle() + FormatNumber(data.UpperTolerance.Lower, 2) + Strings.BandsNoteSeparator() + FormatNumber(data.UpperTolerance.Upper, 2) + Strings.BandsNoteSuffix(), Strings.ColorMuted(), true));

            body.Append(Heading(Strings.SectionTotals()));
            // Totals add the lower and upper bands' MaxAllowed and Deviation whatever IsLocked is.
            double totalMaxAllowed = data.LowerTolerance.MaxAllowed + data.UpperTolerance.MaxAllowed;
            double totalDeviation = data.LowerTolerance.Deviation + data.UpperTolerance.Deviation;
            rows = new List<TableCell[]>();
            rows.Add(new TableCell[]
            {
                new TableCell(Strings.TotalStepPrefix() + (data.ShowNotes ? Strings.NotesLabel() : Strings.NoNotesLabel()) + Strings.CloseParen(), Strings.AlignLeft()),
                new TableCell(FormatNumber(totalMaxAllowed, 3) + Strings.MeterUnit(), Strings.AlignCenter())
            });
            rows.Add(new TableCell[]
            {
                new TableCell(Strings.LabelTotalDeviation(), Strings.AlignLeft()),
                new TableCell(FormatNumber(totalDeviation, 3) + Strings.MeterUnit(), Strings.AlignCenter())
            });
            // The origin X row is highlighted in both cells, with the highlight fill and primary
            // colour, and shows three decimals where the summary shows two.
            rows.Add(new TableCell[]
            {
                new TableCell(Strings.LabelOriginX(), Strings.AlignLeft(), true, Strings.FillHighlight(), Strings.ColorPrimary()),
                new TableCell(FormatNumber(data.OriginX, 3) + Strings.MeterUnit(), Strings.AlignCenter(), true, Strings.FillHighlight(), Strings.ColorPrimary())
            });
            rows.Add(new TableCell[]
            {
                new TableCell(Strings.LabelOriginY(), Strings.AlignLeft()),
                new TableCell(FormatNumber(data.OriginY, 3) + Strings.ScaleUnit(), Strings.AlignCenter())
            });
            rows.Add(new TableCell[]
            {
                new TableCell(Strings.GapXPrefix() + FormatNumber(data.MinimumY, 2) + Strings.CloseParen(), Strings.AlignLeft()),
                new TableCell(FormatNumber(data.GapX, 3) + Strings.ScaleUnit(), Strings.AlignCenter())
            });
            rows.Add(new TableCell[]
            {
                new TableCell(Strings.TickPrefix() + FormatNumber(data.MinimumX, 2) + Strings.CloseParen(), Strings.AlignLeft(), true),
                new TableCell(FormatNumber(data.GapY, 3) + Strings.GapSeparator() + FormatNumber(data.TickX, 3) + Strings.GapSuffix(), Strings.AlignCenter(), true)
            });
            rows.Add(new TableCell[]
            {
                new TableCell(Strings.LabelRoundedScale(), Strings.AlignLeft(), true, Strings.FillTotal(), Strings.ColorHighlight()),
                new TableCell(FormatNumber(roundedScale, roundedDecimals) + Strings.ScaleUnit(), Strings.AlignCenter(), true, Strings.FillTotal(), Strings.ColorHighlight())
            });
            body.Append(TableXml(new int[] { 9600, 5000 }, new string[] { Strings.ColumnQuantity(), Strings.ColumnValue() }, rows, 18, Strings.ColorPrimary()));

            // The final-values table exists only for unlocked projects.
            if (!data.IsLocked)
            {
                body.Append(Subheading(Strings.SectionFinal()));
                rows = new List<TableCell[]>();
                rows.Add(new TableCell[] { new TableCell(Strings.LabelTickY(), Strings.AlignLeft()), new TableCell(FormatNumber(data.TickY, 3) + Strings.MeterUnit(), Strings.AlignCenter()) });
                rows.Add(new TableCell[] { new TableCell(Strings.LabelZoomY(), Strings.AlignLeft()), new TableCell(FormatNumber(data.ZoomY, 3) + Strings.MeterUnit(), Strings.AlignCenter()) });
                rows.Add(new TableCell[] { new TableCell(Strings.LabelLowerDeviation(), Strings.AlignLeft()), new TableCell(FormatNumber(data.LowerTolerance.Deviation, 3) + Strings.MeterUnit(), Strings.AlignCenter()) });
                rows.Add(new TableCell[] { new TableCell(Strings.LabelZoomX(), Strings.AlignLeft()), new TableCell(FormatNumber(data.ZoomX, 3) + Strings.MeterUnit(), Strings.AlignCenter()) });
                rows.Add(new TableCell[] { new TableCell(Strings.LabelPaddingX(), Strings.AlignLeft(), true), new TableCell(FormatNumber(data.PaddingX, 3) + Strings.MeterUnit(), Strings.AlignCenter(), true) });
                // The padding row shows the sum with its parts, each with two decimals; for
                // example, 1.20 + 0.35 = 1.55.
                rows.Add(new TableCell[]
                {
                    new TableCell(Strings.LabelPaddingSum(), Strings.AlignLeft()),
                    new TableCell(FormatNumber(data.PaddingY, 2) + Strings.PlusSign() + FormatNumber(data.Threshold, 2) + Strings.EqualsSeparator() + FormatNumber(data.PaddingY + data.Threshold, 2) + Strings.MeterUnit(), Strings.AlignCenter())
                });
                // Printed shows StatusOk in the OK colour, or the not-printed text on the error
                // fill in the error colour.
                rows.Add(new TableCell[]
                {
                    new TableCell(Strings.LabelPrinted(), Strings.AlignLeft(), true),
                    new TableCell(data.IsPrinted ? Strings.StatusOk() : Strings.StatusNotPrinted(), Strings.AlignCenter(), true, data.IsPrinted ? null : Strings.FillError(), data.IsPrinted ? Strings.ColorOk() : Strings.ColorError())
                });
                body.Append(TableXml(new int[] { 9600, 5000 }, new string[] { Strings.ColumnQuantity(), Strings.ColumnValue() }, rows, 18, Strings.ColorPrimary()));
            }

            List<(string, string, double)> legend = new List<(string, string, double)>();
            byte[] diagram = null;
            int diagramWidth = 0;
            int diagramHeight = 0;
            // Any exception from drawing leaves diagram null, and the whole diagram section is
            // skipped. Entries RenderDiagram already added to legend are then never printed.
            try
            {
                diagram = RenderDiagram(data, out diagramWidth, out diagramHeight, legend);
            }
            catch
            {
                diagram = null;
            }
            // The diagram section starts on a new page. Its legend table shows the critical
            // marker's name in the highlight colour and each z with three decimals.
            if (diagram != null)
            {
                body.Append(Heading(Strings.SectionDiagram(), true));
                body.Append(TableXml(new int[] { 900, 9700, 2000 }, new string[] { Strings.ColumnMarker(), Strings.ColumnMarkerDescription(), Strings.ColumnElevation() },
                    legend.Select(entry => new TableCell[]
                    {
                        new TableCell(entry.Item1, Strings.AlignCenter(), true, null, entry.Item1 == Strings.LegendCritical() ? Strings.ColorHighlight() : Strings.ColorPrimary()),
                        new TableCell(entry.Item2, Strings.AlignLeft()),
                        new TableCell(FormatNumber(entry.Item3, 3), Strings.AlignCenter())
                    }).ToList(), 16, Strings.ColorAccent()));
                // The fixed image name is used both for the relationship and in the drawing. The
                // drawing has id 101 and is 24 cm wide with no height cap, because the int
                // overload passes 0.
                images.Add((Strings.DiagramImageName(), diagram));
                body.Append(ImageXml(Strings.DiagramImageName(), 101, diagramWidth, diagramHeight, 24));
            }
            // The records section is skipped when there are no records. The signature and the
            // unanchored warning live inside it, so they are also absent then.
            if (data.Records.Count > 0)
            {
                body.Append(Subheading(Strings.SectionRecords()));
                // The kind column comes from IsEnabled and the symbol column from IsVisible.
                // Unselected records get a bold label on the error fill in the error colour.
                body.Append(TableXml(new int[] { 700, 1400, 1300, 9200, 1400 }, new string[] { Strings.ColumnNumber(), Strings.ColumnCode(), Strings.ColumnKind(), Strings.ColumnLabel(), Strings.ColumnTotal() },
                    data.Records.Select((record, index) => new TableCell[]
                    {
                        new TableCell((index + 1).ToString(), Strings.AlignCenter(), true),
                        new TableCell(record.IsEnabled ? Strings.LegendRows() : Strings.LegendColumns(), Strings.AlignCenter()),
                        new TableCell(record.IsVisible ? Strings.LegendVisibleRecord() : Strings.LegendRecord(), Strings.AlignCenter()),
                        new TableCell(record.Label + Strings.TimestampOpen() + record.Timestamp.ToString() + Strings.CloseParen(), Strings.AlignLeft(), !record.IsSelected, record.IsSelected ? null : Strings.FillError(), record.IsSelected ? null : Strings.ColorError()),
                        new TableCell(FormatNumber(record.Weight, 2), Strings.AlignCenter(), true)
                    }).ToList(), 15, Strings.ColorAccent()));
                if (!string.IsNullOrEmpty(data.Signature))
                {
                    body.Append(Note(Strings.SignaturePrefix() + data.Signature, Strings.ColorMuted(), true));
                }
                // Counts records whose IsSelected is false and warns with that count; for example,
                // 2 unselected out of 5 give a note containing 2.
                int unanchored = data.Records.Count(record => !record.IsSelected);
                if (unanchored > 0)
                {
                    body.Append(Note(Strings.UnanchoredPrefix() + unanchored.ToString() + Strings.UnanchoredSuffix(), Strings.ColorWarning(), false));
                }
            }

            // Value-set headings continue at 6 when a diagram section exists, otherwise at 5. Each
            // non-null set takes one number, and the notes heading takes the next.
            int section = diagram != null ? 6 : 5;
            AppendValueSets(body, images, data.ValueSets, ref section);
            // The notes heading starts a new page only when ValueSets has entries.
            body.Append(Heading(section.ToString() + Strings.SectionNotes(), data.ValueSets.Count > 0));
            // Five fixed notes; the third is chosen by IsLocked.
            foreach (string note in new string[] { Strings.NoteGeneral1(), Strings.NoteGeneral2(), data.IsLocked ? Strings.NoteLocked() : Strings.NoteUnlocked(), Strings.NoteGeneral3(), Strings.NoteGeneral4() })
            {
                body.Append(Paragraph(Run(Strings.BulletMark(), true, Strings.ColorHighlight()) + Run(note), null, null, 0, 60));
            }
            if (data.Labels.Count > 0)
            {
                body.Append(Subheading(Strings.SectionLabels()));
                foreach (string label in data.Labels)
                {
                    // Labels are trimmed before printing, each behind a warning-coloured bullet.
                    body.Append(Paragraph(Run(Strings.BulletMark(), true, Strings.ColorWarning()) + Run(label.Trim()), null, null, 0, 60));
                }
            }
            // This report uses the landscape section properties, as does BuildSummaryReport; the
            // other reports use the default ones.
            string document = Strings.DocumentHeaderXml() + body.ToString() + Strings.BodySectionPropertiesLandscape() + Strings.DocumentFooterXml();
            // The header combines Header and Title, and data.Footer fills the reference argument.
            WritePackage(path, document, images, Strings.SystemHeaderPrefix() + data.Header + Strings.HeaderSeparator() + data.Title + Strings.HeaderSeparator(), data.Footer, Strings.SystemFooterPrefix() + data.Header + Strings.FooterSeparator() + data.Title);
        }

        /// <summary>
        /// Formats with the format string FixedPointPrefix followed by the decimal count, under
        /// Culture, so a call with 3 gives the prefix plus "3".
        /// </summary>
        private static string FormatNumber(double value, int decimals = 2)
        {
            return value.ToString(Strings.FixedPointPrefix() + decimals.ToString(), Culture);
        }

        /// <summary>
        /// SecurityElement.Escape replaces the XML special characters, so any text can sit inside
        /// element content. A null input and a null result both become Blank.
        /// </summary>
        private static string Escape(string text)
        {
            return SecurityElement.Escape(text ?? Strings.Blank()) ?? Strings.Blank();
        }

        /// <summary>
        /// Returns one run element holding the escaped text. Properties are added only when
        /// requested, in this order: bold, italic, colour, size. A null colour or size 0 adds
        /// nothing, so the paragraph style's defaults apply. The colour string is inserted without
        /// escaping, so callers pass resource colours or ColorHex output.
        /// </summary>
        private static string Run(string text, bool bold = false, string color = null, int size = 0, bool italic = false)
        {
            StringBuilder properties = new StringBuilder();
            if (bold)
            {
                properties.Append(Strings.RunBold());
            }
            if (italic)
            {
                properties.Append(Strings.RunItalic());
            }
            if (color != null)
            {
                properties.Append(Strings.RunColorOpen() + color + Strings.AttributeClose());
            }
            if (size > 0)
            {
                // The size is written twice with the same number, through RunSizeOpen and
                // RunSizeComplex.
                properties.Append(Strings.RunSizeOpen() + size.ToString() + Strings.RunSizeComplex() + size.ToString() + Strings.AttributeClose());
            }
            // No properties wrapper is written when nothing was requested.
            string propertiesXml = properties.Length <= 0
                ? Strings.Blank()
                : Strings.RunPropertiesOpen() + properties.ToString() + Strings.RunPropertiesClose();
            return string.Concat(Strings.RunOpen(), propertiesXml, Strings.TextOpen(), Escape(text), Strings.TextClose());
        }

        /// <summary>
        /// Wraps run XML that is already built in a paragraph; content is not escaped. Properties
        /// are written in a fixed order: style, keep-with-next, page break before, border, spacing,
        /// alignment; changing the order changes the emitted element order. A spacing value of -1
        /// means not set, while 0 writes an explicit zero.
        /// </summary>
        private static string Paragraph(string content, string style = null, string alignment = null, int spaceBefore = -1, int spaceAfter = -1, bool keepNext = false, bool pageBreakBefore = false, string borderColor = null)
        {
            StringBuilder properties = new StringBuilder();
            if (style != null)
            {
                properties.Append(Strings.ParagraphStyleOpen() + style + Strings.AttributeClose());
            }
            if (keepNext)
            {
                properties.Append(Strings.KeepNext());
            }
            if (pageBreakBefore)
            {
                properties.Append(Strings.PageBreakBefore());
            }
            if (borderColor != null)
            {
                properties.Append(Strings.BorderOpen() + borderColor + Strings.BorderClose());
            }
            // Spacing is written when either value is set, with only the attributes that are set.
            // For example, (0, 80) writes both, and (-1, 80) writes only the after value.
            if (spaceBefore >= 0 || spaceAfter >= 0)
            {
                properties.Append(Strings.SpacingOpen()
                    + (spaceBefore >= 0 ? Strings.SpacingBefore() + spaceBefore.ToString() + Strings.AttributeEnd() : Strings.Blank())
                    + (spaceAfter >= 0 ? Strings.SpacingAfter() + spaceAfter.ToString() + Strings.AttributeEnd() : Strings.Blank())
                    + Strings.SpacingClose());
            }
            if (alignment != null)
            {
                properties.Append(Strings.AlignmentOpen() + alignment + Strings.AttributeClose());
            }
            string propertiesXml = properties.Length <= 0
                ? Strings.Blank()
                : Strings.ParagraphPropertiesOpen() + properties.ToString() + Strings.ParagraphPropertiesClose();
            // The properties block, when present, precedes the content inside the paragraph
            // element.
            return Strings.ParagraphOpen() + propertiesXml + content + Strings.ParagraphClose();
        }

        /// <summary>
        /// A label/value row. Both cells are left-aligned and only the label may be bold. Neither
        /// cell has a fill, so TableXml stripes them on odd rows.
        /// </summary>
        private static TableCell[] Pair(string label, string value, bool boldLabel = false)
        {
            return new TableCell[] { new TableCell(label, Strings.AlignLeft(), boldLabel), new TableCell(value, Strings.AlignLeft()) };
        }

        /// <summary>
        /// Returns a complete table. The total width is the sum of widths, with one grid column per
        /// width, an optional header row, then the rows. headerFill defaults to PrimaryColor.
        /// headers must not be longer than widths, because each header reads widths[i].
        /// </summary>
        private static string TableXml(int[] widths, string[] headers, List<TableCell[]> rows, int fontSize = 16, string headerFill = PrimaryColor)
        {
            StringBuilder xml = new StringBuilder();
            xml.Append(Strings.TableOpen() + widths.Sum().ToString() + Strings.WidthClose());
            xml.Append(Strings.TableBorders());
            xml.Append(Strings.TableLayout());
            xml.Append(string.Concat(Strings.GridOpen(), string.Concat(widths.Select(w => Strings.GridColumnOpen() + w.ToString() + Strings.AttributeClose())), Strings.GridClose()));
            if (headers != null)
            {
                xml.Append(Strings.HeaderRowOpen());
                for (int i = 0; i < headers.Length; i++)
                {
                    // Header cells are bold, with headerFill shading and white text; the first is
                    // left-aligned and the rest are centred.
                    xml.Append(CellXml(widths[i], new TableCell(headers[i], i == 0 ? Strings.AlignLeft() : Strings.AlignCenter(), true, headerFill, Strings.ColorWhite()), fontSize));
                }
                xml.Append(Strings.RowClose());
            }
            for (int r = 0; r < rows.Count; r++)
            {
                xml.Append(Strings.RowOpen());
                // Columns follow widths, not the row: short rows are padded with blank
                // left-aligned cells, and cells beyond widths.Length are dropped.
                for (int c = 0; c < widths.Length; c++)
                {
                    TableCell cell = c < rows[r].Length ? rows[r][c] : new TableCell(Strings.Blank(), Strings.AlignLeft());
                    // Rows at odd index (second, fourth and so on) get the stripe fill when a cell
                    // has none. This writes into the caller's TableCell, so a reused instance
                    // keeps the stripe in any later table.
                    if (cell.Style == null && r % 2 == 1)
                    {
                        cell.Style = Strings.FillStripe();
                    }
                    xml.Append(CellXml(widths[c], cell, fontSize));
                }
                xml.Append(Strings.RowClose());
            }
            xml.Append(Strings.TableClose());
            return xml.ToString();
        }

        /// <summary>
        /// One cell: width, optional shading from Style, margins, then a zero-spacing paragraph
        /// with a run that is bold for IsHeader and coloured by Note.
        /// </summary>
        private static string CellXml(int width, TableCell cell, int fontSize)
        {
            return Strings.CellOpen() + width.ToString() + Strings.WidthClose()
                + (cell.Style != null ? Strings.CellShadingOpen() + cell.Style + Strings.AttributeClose() : Strings.Blank())
                + Strings.CellMargins()
                + Paragraph(Run(cell.Text, cell.IsHeader, cell.Note, fontSize), null, cell.Alignment, 0, 0)
                + Strings.CellClose();
        }

        /// <summary>
        /// Width-only overload with no height cap, because a max height of 0 turns the check off.
        /// </summary>
        private static string ImageXml(string name, int id, int widthPx, int heightPx, int widthCm)
        {
            return ImageXml(name, id, widthPx, heightPx, (double)widthCm, 0d);
        }

        /// <summary>
        /// Returns inline drawing XML for the image registered under name, sized from the pixel
        /// aspect ratio. id is written as both the drawing id and the picture id, so callers keep
        /// it distinct within a document.
        /// </summary>
        private static string ImageXml(string name, int id, int widthPx, int heightPx, double widthCm, double maxHeightCm)
        {
            // Sizes below 1 are raised to 1, so the ratio arithmetic never divides by zero.
            if (widthPx < 1)
            {
                widthPx = 1;
            }
            if (heightPx < 1)
            {
                heightPx = 1;
            }
            // The document format's drawing unit is 360000 per centimetre, so 25.4 cm becomes
            // 9144000.
            long extentX = (long)Math.Round(widthCm * 360000d);
            // The height follows the pixel aspect ratio in truncating integer arithmetic. For
            // example, a 1600×700 image at 25.4 cm gives 9144000·700/1600 = 4000500.
            long extentY = extentX * heightPx / widthPx;
            // With a cap, a drawing that is too tall is cut to the cap and its width recomputed
            // from the ratio. For example, a 1000×1000 image at 25.4 cm with a 16.5 cm cap ends as
            // 5940000 × 5940000.
            if (maxHeightCm > 0d)
            {
                long maxExtentY = (long)Math.Round(maxHeightCm * 360000d);
                if (extentY > maxExtentY)
                {
                    extentY = maxExtentY;
                    extentX = extentY * widthPx / heightPx;
                }
            }
            // name is inserted without escaping and must equal the name WritePackage writes into
            // the relationships. The extent pair appears twice.
            return Strings.DrawingOpen() + extentX.ToString() + Strings.ExtentSeparator() + extentY.ToString()
                + Strings.DrawingDocPrOpen() + id.ToString() + Strings.DrawingNamePrefix() + id.ToString()
                + Strings.DrawingPicIdOpen() + id.ToString() + Strings.DrawingPicNamePrefix() + id.ToString()
                + Strings.DrawingBlipOpen() + name + Strings.DrawingExtentOpen() + extentX.ToString() + Strings.ExtentSeparator() + extentY.ToString()
                + Strings.DrawingClose();
        }

        /// <summary>
        /// Formats the first three entries with HexByteFormat and joins them. Null input returns
        /// null, which CellXml treats as no fill and Run as no colour.
        /// </summary>
        private static string ColorHex(int[] rgb)
        {
            if (rgb != null)
            {
                return rgb[0].ToString(Strings.HexByteFormat()) + rgb[1].ToString(Strings.HexByteFormat()) + rgb[2].ToString(Strings.HexByteFormat());
            }
            return null;
        }

        /// <summary>
        /// Picks white or black text by the luma 0.299R + 0.587G + 0.114B: white at 150 or below,
        /// black above. For example, (30, 60, 90) gives 54.45 → white, and (200, 200, 200) gives
        /// 200 → black. Null input gives black, matching an unfilled cell.
        /// </summary>
        private static string ContrastTextColor(int[] rgb)
        {
            if (rgb != null && !(rgb[0] * 0.299 + rgb[1] * 0.587 + rgb[2] * 0.114 > 150d))
            {
                return Strings.ColorWhite();
            }
            return Strings.ColorBlack();
        }

        /// <summary>
        /// Maps a category to a colour: critical, warning, and everything else, including null or
        /// unknown text, as OK.
        /// </summary>
        private static string StatusColor(string category)
        {
            if (category == Strings.CategoryCritical())
            {
                return Strings.ColorCritical();
            }
            if (category == Strings.CategoryWarning())
            {
                return Strings.ColorAlert();
            }
            return Strings.ColorOk();
        }

        /// <summary>
        /// Top-level heading: heading-1 style, keep-with-next so it is not left alone at a page
        /// end, an optional page break, and the highlight colour as border colour.
        /// </summary>
        private static string Heading(string text, bool pageBreakBefore = false)
        {
            return Paragraph(Run(text), Strings.StyleHeading1(), null, -1, -1, true, pageBreakBefore, Strings.ColorHighlight());
        }

        /// <summary>
        /// Second-level heading with keep-with-next, but no border and no page break.
        /// </summary>
        private static string Subheading(string text)
        {
            return Paragraph(Run(text), Strings.StyleHeading2(), null, -1, -1, true);
        }

        /// <summary>
        /// A plain paragraph with one run at default size, optional colour and italic, zero space
        /// before and 80 after.
        /// </summary>
        private static string Note(string text, string color = null, bool italic = false)
        {
            return Paragraph(Run(text, false, color, 0, italic), null, null, 0, 80);
        }

        /// <summary>
        /// Returns the name stored for id in document.Names, or Dash when there is none.
        /// </summary>
        private static string LookupName(ExportDocument document, long id)
        {
            if (!document.Names.TryGetValue(id, out string name))
            {
                return Strings.Dash();
            }
            return name;
        }

        /// <summary>
        /// Draws one sample's segments on a 1500×640 isometric canvas, with lettered nodes at
        /// segment starts, a red end point and value labels, and returns PNG bytes. It returns null
        /// when no segment has vertices. When legenda is given, it gets one entry per non-empty
        /// segment: letter, description and temperature.
        /// </summary>
        public static byte[] RenderMapImage(SampleResult result, out int width, out int height, List<(string, string, double)> legenda)
        {
            width = 1500;
            height = 640;
            // All vertex records of all segments. Each is a six-value line (start xyz, end xyz),
            // and only these set the bounds.
            List<double[]> lines = result.Segments.SelectMany(s => s.Vertices).ToList();
            if (lines.Count == 0)
            {
                return null;
            }
            double scale = Math.Cos(Math.PI / 6.0);
            float minX = 0f;
            float minY = 0f;
            float zoom = 1f;
            float offsetX = 0f;
            float offsetY = 0f;

            // Same isometric projection as RenderDiagram; here ToCanvas takes a point that is
            // already projected.
            PointF Project(double x, double y, double z) => new PointF((float)((x - y) * scale), (float)(-(z + (x + y) * 0.5)));

            PointF ToCanvas(PointF p) => new PointF(offsetX + (p.X - minX) * zoom, offsetY + (p.Y - minY) * zoom);

            List<PointF> points = lines.SelectMany(l => new PointF[] { Project(l[0], l[1], l[2]), Project(l[3], l[4], l[5]) }).ToList();
            minX = points.Min(p => p.X);
            float maxX = points.Max(p => p.X);
            minY = points.Min(p => p.Y);
            float maxY = points.Max(p => p.Y);
            // Fits the drawing into 1320×580 (width minus 180, height minus 60), keeping
            // proportions, with the 0.01 floor against zero extent. For example, extents 200 × 50
            // give min(6.6, 11.6) = 6.6.
            zoom = Math.Min((width - 180) / Math.Max(maxX - minX, 0.01f), (height - 30 - 30) / Math.Max(maxY - minY, 0.01f));
            // Centres the drawing in a box starting at (90, 30). In the example, the drawing is
            // 1320 wide, so offsetX = 90, and 330 tall, so offsetY = 30 + 125 = 155.
            offsetX = 90f + (width - 180 - (maxX - minX) * zoom) / 2f;
            offsetY = 30f + (height - 30 - 30 - (maxY - minY) * zoom) / 2f;

            Color navy = Color.FromArgb(31, 58, 95);
            Color teal = Color.FromArgb(15, 124, 128);
            Color gold = Color.FromArgb(160, 120, 10);
            Color red = Color.FromArgb(198, 40, 40);

            // Nodes hold a canvas position, the letters of the segments starting there, and
            // whether any of those segments is a reservoir.
            List<(PointF, List<string>, bool)> nodes = new List<(PointF, List<string>, bool)>();
            for (int i = 0; i < result.Segments.Count; i++)
            {
                Segment2 segment = result.Segments[i];
                // Segments without vertices get no node and no legend entry, but still count for
                // the colour alternation below.
                if (segment.Vertices.Count == 0)
                {
                    continue;
                }
                PointF position = ToCanvas(Project(segment.Vertices[0][0], segment.Vertices[0][1], segment.Vertices[0][2]));
                // The letter is the first character of the segment name, or of DefaultSegmentName
                // when the name is null.
                string letter = (segment.Name ?? Strings.DefaultSegmentName()).Substring(0, 1);
                // Legend text: the name alone for pipes; other tags add the separator, the tag
                // and, when present, the group in parentheses.
                legenda?.Add((letter,
                    segment.Name + (segment.Tag == Strings.TagPipe()
                        ? Strings.Blank()
                        : Strings.Separator() + segment.Tag + (segment.Group != null ? Strings.OpenParen() + segment.Group + Strings.CloseParen() : Strings.Blank())),
                    segment.Temperature));
                // A start closer than 30 px in both x and y to an existing node is merged into it
                // by appending its letter, so one node can show several letters joined by
                // LabelJoiner. The comparison uses the node's first position, which stays fixed.
                int index = nodes.FindIndex(n => Math.Abs(n.Item1.X - position.X) < 30f && Math.Abs(n.Item1.Y - position.Y) < 30f);
                if (index >= 0)
                {
                    nodes[index].Item2.Add(letter);
                    // Tuples are values, so the updated reservoir flag must be written back into
                    // the list. The letter list is shared by reference and needs no write-back.
                    if (segment.Tag == Strings.TagReservoir())
                    {
                        nodes[index] = (nodes[index].Item1, nodes[index].Item2, true);
                    }
                }
                else
                {
                    nodes.Add((position, new List<string> { letter }, segment.Tag == Strings.TagReservoir()));
                }
            }
            // The red end point is the end of the last vertex of the last non-empty segment; the
            // empty check above guarantees such a segment exists.
            double[] last = result.Segments.Last(s => s.Vertices.Count > 0).Vertices.Last();
            PointF endPoint = ToCanvas(Project(last[3], last[4], last[5]));

            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font titleFont = new Font(Strings.FontName(), 13f, FontStyle.Bold))
            using (Font labelFont = new Font(Strings.FontName(), 12f, FontStyle.Bold))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                graphics.Clear(Color.White);
                List<RectangleF> occupied = new List<RectangleF>();
                for (int i = 0; i < result.Segments.Count; i++)
                {
                    Segment2 segment = result.Segments[i];
                    // Colour by priority: reservoir gold, pump purple, a name containing
                    // KeywordSpecial orange, otherwise teal and navy alternating by position in
                    // the full segment list.
                    Color color = segment.Tag == Strings.TagReservoir() ? gold
                        : segment.Tag == Strings.TagPump() ? Color.Purple
                        : (segment.Name ?? Strings.Blank()).Contains(Strings.KeywordSpecial()) ? Color.FromArgb(200, 90, 0)
                        : i % 2 == 0 ? teal : navy;
                    // Pipes are drawn 4 px wide and every other tag 8 px.
                    using (Pen pen = new Pen(color, segment.Tag == Strings.TagPipe() ? 4f : 8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        foreach (double[] line in segment.Vertices)
                        {
                            PointF start = ToCanvas(Project(line[0], line[1], line[2]));
                            PointF end = ToCanvas(Project(line[3], line[4], line[5]));
                            graphics.DrawLine(pen, start, end);
                            int steps = Math.Max(1, (int)(Math.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y)) / 8d));
                            for (int s = 0; s <= steps; s++)
                            {
                                occupied.Add(new RectangleF(start.X + (end.X - start.X) * s / steps - 3f, start.Y + (end.Y - start.Y) * s / steps - 3f, 6f, 6f));
                            }
                        }
                    }
                }
                // Nodes and the end point are reserved before any label, so no label is placed
                // over them.
                foreach ((PointF point, List<string> _, bool _) in nodes)
                {
                    occupied.Add(new RectangleF(point.X - 8f, point.Y - 8f, 16f, 16f));
                }
                occupied.Add(new RectangleF(endPoint.X - 9f, endPoint.Y - 9f, 18f, 18f));
                foreach ((PointF point, List<string> _, bool _) in nodes)
                {
                    graphics.FillEllipse(new SolidBrush(navy), point.X - 7f, point.Y - 7f, 14f, 14f);
                    graphics.FillEllipse(Brushes.White, point.X - 3f, point.Y - 3f, 6f, 6f);
                }
                // The end point is drawn larger than the nodes, 18 px against 14, and without a
                // white centre.
                graphics.FillEllipse(new SolidBrush(red), endPoint.X - 9f, endPoint.Y - 9f, 18f, 18f);
                // Reservoir nodes get the gold lower-value label first, at base distance 40, so it
                // gets first choice of free space. Every reservoir node shows the same
                // result.Lower.
                foreach ((PointF point, List<string> _, bool _) in nodes.Where(n => n.Item3))
                {
                    using (Pen pen = new Pen(gold, 2f))
                    {
                        DrawLabel(graphics, occupied, point, Strings.LowerValuePrefix() + FormatNumber(result.Lower, 2) + Strings.LengthUnit(), labelFont, new SolidBrush(Color.FromArgb(255, 248, 225)), new SolidBrush(gold), pen, 40f);
                    }
                }
                // Letter labels come next, then the minimum-value label at the end point with base
                // distance 14, which takes whatever free space remains.
                foreach ((PointF point, List<string> letters, bool _) in nodes)
                {
                    DrawLabel(graphics, occupied, point, string.Join(Strings.LabelJoiner(), letters), titleFont, new SolidBrush(navy), Brushes.White, null, 12f);
                }
                DrawLabel(graphics, occupied, endPoint, Strings.MinimumValuePrefix() + FormatNumber(result.Minimum, 2) + Strings.LengthUnit(), labelFont, new SolidBrush(Color.FromArgb(253, 236, 236)), new SolidBrush(red), new Pen(red, 1.5f), 14f);
                using (MemoryStream stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds the detail report for an ExportDocument: cover; table data; grouped entries;
        /// rows, headers and cells; footers and points; the entry list; one detail block per entry
        /// with its map; notes. It replaces doc.Entries with a deduplicated list, so the caller's
        /// document changes.
        /// </summary>
        public static void BuildDetailReport(string path, ExportDocument doc)
        {
            StringBuilder body = new StringBuilder();
            HashSet<(long, string)> seen = new HashSet<(long, string)>();
            // Drops entries whose sample is null and keeps the first entry for each (Id,
            // Description) pair, with a null description counted as Blank. HashSet.Add returns
            // false on a repeat, which filters it out; two entries with Id 7 and the same
            // description leave one.
            doc.Entries = doc.Entries.Where(entry => entry.Item1 != null && seen.Add((entry.Item1.Id, entry.Item1.Description ?? Strings.Blank()))).ToList();
            HashSet<(long, string)> imaged = new HashSet<(long, string)>();
            List<(string, byte[])> images = new List<(string, byte[])>();
            // The report is flagged when any entry's description, upper-cased with the invariant
            // culture, equals CodeFlagged. This changes the subtitle, the software line and the
            // entries note.
            bool flagged = doc.Entries.Any(entry => (entry.Item1.Description ?? Strings.Blank()).ToUpperInvariant() == Strings.CodeFlagged());
            string status = doc.IsFinal ? Strings.StatusFinal() : Strings.StatusDraft();
            // A large empty space before the title pushes the cover block down the first page.
            body.Append(Paragraph(Strings.Blank(), null, null, 2200, 0));
            body.Append(Paragraph(Run(Strings.DocumentBrand(), true, Strings.ColorPrimary(), 56), null, Strings.AlignLeft(), 0, 60));
            body.Append(Paragraph(Run(Strings.DetailSubtitle() + (flagged ? Strings.DetailSubtitleFlagged() : Strings.Blank()), false, Strings.ColorAccent(), 30), null, Strings.AlignLeft(), 0, 300, false, false, Strings.ColorHighlight()));
            (string, string)[] cover = new (string, string)[]
            {
                (Strings.LabelName(), doc.Name),
                (Strings.LabelCreated(), doc.CreatedOn.ToString(Strings.DateTimeFormat(), Culture)),
                (Strings.LabelStatus(), status),
                (Strings.LabelSoftwareName(), Strings.SoftwareName() + (flagged ? Strings.SoftwareFlaggedSuffix() : Strings.Blank())),
                (Strings.LabelPath(), doc.Path)
            };
            // Each cover line is one paragraph with a bold muted label run and a black value run,
            // both at size 24.
            foreach ((string label, string value) in cover)
            {
                body.Append(Paragraph(Run(label, true, Strings.ColorMuted(), 24) + Run(value, false, Strings.ColorBlack(), 24), null, null, 0, 60));
            }

            body.Append(Heading(Strings.SectionTable(), true));
            Table table = doc.Table;
            body.Append(Subheading(Strings.SubsectionDimensions()));
            List<TableCell[]> rows = new List<TableCell[]>();
            // Each value is bold and centred; the margin row uses its own TableMarginUnit.
            rows.Add(new TableCell[] { new TableCell(Strings.LabelWidth(), Strings.AlignLeft()), new TableCell(FormatNumber(table.Width, 2) + Strings.LengthUnit(), Strings.AlignCenter(), true) });
            rows.Add(new TableCell[] { new TableCell(Strings.LabelHeight(), Strings.AlignLeft()), new TableCell(FormatNumber(table.Height, 2) + Strings.LengthUnit(), Strings.AlignCenter(), true) });
            rows.Add(new TableCell[] { new TableCell(Strings.LabelTableSpacing(), Strings.AlignLeft()), new TableCell(FormatNumber(table.Spacing, 2) + Strings.LengthUnit(), Strings.AlignCenter(), true) });
            rows.Add(new TableCell[] { new TableCell(Strings.LabelTableMargin(), Strings.AlignLeft()), new TableCell(FormatNumber(table.Margin, 2) + Strings.TableMarginUnit(), Strings.AlignCenter(), true) });
            body.Append(TableXml(new int[] { 7000, 3000 }, new string[] { Strings.ColumnMethod(), Strings.ColumnValue() }, rows, 17, Strings.ColorAccent()));

            body.Append(Subheading(Strings.SectionCriteria()));
            rows = new List<TableCell[]>();
            rows.Add(Pair(Strings.LabelCriterion1(), Strings.CriterionValue1(), true));
            rows.Add(Pair(Strings.LabelCriterion2(), Strings.CriterionValue2(), true));
            rows.Add(Pair(Strings.LabelCriterion3(), Strings.CriterionValue3(), true));
            rows.Add(Pair(Strings.LabelCriterion4(), Strings.CriterionValue4(), true));
            rows.Add(Pair(Strings.LabelMethod(), Strings.DetailMethodValue(), true));
            rows.Add(Pair(Strings.LabelResult(), Strings.ResultValue(), true));
            body.Append(TableXml(new int[] { 4200, 10400 }, new string[] { Strings.ColumnCriterion(), Strings.ColumnReference() }, rows, 17, Strings.ColorAccent()));

            body.Append(Subheading(Strings.SubsectionAuthor()));
            rows = new List<TableCell[]>();
            // With no author in the document, the responsible line falls back to the final or
            // draft status text.
            rows.Add(Pair(Strings.LabelResponsible(), string.IsNullOrEmpty(doc.Author) ? status : doc.Author, true));
            body.Append(TableXml(new int[] { 4200, 10400 }, new string[] { Strings.ColumnParameter(), Strings.ColumnInformation() }, rows, 16, Strings.ColorAccent()));

            // Groups entries by code and by Sum rounded to three decimals, so sums that differ
            // only past the third decimal merge: 1.0004 and 0.9996 both round to 1 and form one
            // group. Each group keeps its largest raw sum, its distinct descriptions sorted and
            // joined, its number of distinct ids and its largest weight. Groups are ordered by
            // code, then sum.
            List<(string, double, string, int, double)> groups = doc.Entries
                .GroupBy(entry => (entry.Item1.Code, Math.Round(entry.Item1.Sum, 3)))
                .Select(group => (
                    group.Key.Item1,
                    group.Max(entry => entry.Item1.Sum),
                    string.Join(Strings.JoinSeparator(), group.Select(entry => entry.Item1.Description).Distinct().OrderBy(description => description)),
                    group.Select(entry => entry.Item1.Id).Distinct().Count(),
                    group.Max(entry => entry.Item1.Weight)))
                .OrderBy(group => group.Item1)
                .ThenBy(group => group.Item2)
                .ToList();
            body.Append(Subheading(Strings.SubsectionGroups()));
            body.Append(TableXml(new int[] { 7200, 1400, 1400, 1400, 2000 },
                new string[] { Strings.ColumnEntryDescription(), Strings.ColumnDescriptionsCount(), Strings.ColumnCount(), Strings.ColumnSum(), doc.IsFinal ? Strings.ColumnWeightFinal() : Strings.ColumnWeightDraft() },
                groups.Select(group => new TableCell[]
                {
                    new TableCell(group.Item1, Strings.AlignLeft()),
                    new TableCell(group.Item3, Strings.AlignCenter()),
                    new TableCell(group.Item4.ToString(), Strings.AlignCenter()),
                    new TableCell(FormatNumber(group.Item2, 2), Strings.AlignCenter(), true),
                    new TableCell(FormatNumber(group.Item5, 3), Strings.AlignCenter())
                }).ToList(), 16, Strings.ColorAccent()));

            // Row tuples hold Item2 name, Item3 tag coloured by StatusColor, Item4 weight, Item6
            // mode, Item7 optional limit, Item8 limit flag and Item5 amount. The limit prints only
            // in the fixed mode with a value, followed by LimitMarker when Item8 is true;
            // otherwise it prints Dash.
            if (table.Rows.Count > 0)
            {
                body.Append(Subheading(Strings.SubsectionRows()));
                body.Append(Note(Strings.RowsNote(), Strings.ColorMuted(), true));
                body.Append(TableXml(new int[] { 6200, 1100, 1500, 2300, 1700, 2000 },
                    new string[] { Strings.ColumnRowName(), Strings.ColumnTag(), Strings.ColumnWeight(), Strings.ColumnMode(), Strings.ColumnLimit(), Strings.ColumnAmount() },
                    table.Rows.Select(row => new TableCell[]
                    {
                        new TableCell(row.Item2, Strings.AlignLeft()),
                        new TableCell(row.Item3, Strings.AlignCenter(), true, null, StatusColor(row.Item3)),
                        new TableCell(FormatNumber(row.Item4, 3), Strings.AlignCenter()),
                        new TableCell(row.Item6 == Strings.ModeFixed() ? Strings.ModeFixedLabel() : row.Item6 == Strings.ModeRange() ? Strings.ModeRangeLabel() : row.Item6 == Strings.ModeAuto() ? Strings.ModeAutoLabel() : Strings.ModeOtherLabel(), Strings.AlignCenter()),
                        new TableCell(row.Item6 == Strings.ModeFixed() && row.Item7.HasValue ? FormatNumber(row.Item7.Value, 2) + (row.Item8 ? Strings.LimitMarker() : Strings.Blank()) : Strings.Dash(), Strings.AlignCenter()),
                        new TableCell(FormatNumber(row.Item5, 3), Strings.AlignCenter(), true)
                    }).ToList(), 16, Strings.ColorAccent()));
            }
            // Each header text is split into name and rest. The rest is searched with
            // DiameterPattern, and Item2 fills the last column.
            if (table.Headers.Count > 0)
            {
                body.Append(Subheading(Strings.SubsectionHeaders()));
                body.Append(TableXml(new int[] { 10600, 2000, 2000 }, new string[] { Strings.ColumnHeader(), Strings.ColumnTotal(), Strings.ColumnDiameter() },
                    table.Headers.Select(header =>
                    {
                        int index = header.Item1.LastIndexOf(Strings.EqualsSeparator());
                        // A separator that is missing or at position 0 leaves the whole text as
                        // the name and an empty rest.
                        string name = index > 0 ? header.Item1.Substring(0, index).Trim() : header.Item1;
                        // The rest begins three characters after the separator's position.
                        string rest = index > 0 ? header.Item1.Substring(index + 3).Trim() : Strings.Blank();
                        Match match = Regex.Match(rest, Strings.DiameterPattern());
                        // On a match, the first match.Length characters of the rest are dropped,
                        // and the remainder is trimmed, stripped of leading 'm' characters and
                        // trimmed again. Without a match the whole rest is the suffix and the
                        // middle cell shows Dash. A non-empty suffix is appended to the name.
                        string suffix = match.Success ? rest.Substring(match.Length).Trim().TrimStart('m').Trim() : rest;
                        return new TableCell[]
                        {
                            new TableCell(name + (suffix.Length > 0 ? Strings.Separator() + suffix : Strings.Blank()), Strings.AlignLeft()),
                            new TableCell(match.Success ? match.Value : Strings.Dash(), Strings.AlignCenter(), true),
                            new TableCell(header.Item2.ToString(), Strings.AlignCenter())
                        };
                    }).ToList(), 15, Strings.ColorAccent()));
            }
            // Cell tuples hold Item1 tag coloured by StatusColor, Item2 name, Item3 shown only
            // when positive (else Dash), Item4 with one decimal, and Item5 bold with two.
            if (table.Cells.Count > 0)
            {
                body.Append(Subheading(Strings.SubsectionCells()));
                body.Append(TableXml(new int[] { 1200, 7400, 1600, 1800, 2600 },
                    new string[] { Strings.ColumnTag(), Strings.ColumnCellName(), Strings.ColumnPressure(), Strings.ColumnMinimum(), Strings.ColumnCellValue() },
                    table.Cells.Select(cell => new TableCell[]
                    {
                        new TableCell(cell.Item1, Strings.AlignCenter(), true, null, StatusColor(cell.Item1)),
                        new TableCell(cell.Item2, Strings.AlignLeft()),
                        new TableCell(cell.Item3 > 0d ? FormatNumber(cell.Item3, 0) : Strings.Dash(), Strings.AlignCenter()),
                        new TableCell(FormatNumber(cell.Item4, 1), Strings.AlignCenter()),
                        new TableCell(FormatNumber(cell.Item5, 2), Strings.AlignCenter(), true)
                    }).ToList(), 16, Strings.ColorAccent()));
            }

            // The footers-and-points section starts a new page even when it ends up holding only
            // the NoFootersOrPoints note.
            body.Append(Heading(Strings.SectionFooters(), true));
            if (doc.Footers.Count > 0)
            {
                body.Append(Subheading(Strings.SubsectionFooters()));
                foreach (string footer in doc.Footers)
                {
                    body.Append(Note(footer.Trim()));
                }
            }
            // Points split on IsSelected: unselected ones form the active table with coordinates,
            // selected ones the table with limits and state.
            List<Point2> activePoints = doc.Points.Where(point => !point.IsSelected).ToList();
            List<Point2> selectedPoints = doc.Points.Where(point => point.IsSelected).ToList();
            if (activePoints.Count > 0)
            {
                body.Append(Subheading(Strings.SubsectionActivePoints()));
                // In the active table, a negative Y is shown on the error fill. The result column
                // is bold and warning-coloured unless Unit equals StatusOk.
                body.Append(TableXml(new int[] { 4800, 900, 2000, 1900, 1700, 1700, 1600 },
                    new string[] { Strings.ColumnPoint(), Strings.ColumnTag(), Strings.ColumnStatus(), Strings.ColumnCoordinateX(), Strings.ColumnCoordinateY(), Strings.ColumnCoordinateZ(), Strings.ColumnResult() },
                    activePoints.Select(point => new TableCell[]
                    {
                        new TableCell(point.Label, Strings.AlignLeft()),
                        new TableCell(point.Name, Strings.AlignCenter(), true, null, StatusColor(point.Name)),
                        new TableCell(LookupName(doc, point.Id), Strings.AlignLeft()),
                        new TableCell(Strings.ApproxPrefix() + FormatNumber(point.X, 2) + Strings.LengthUnit() + (point.IsVisible ? Strings.VisibleMarker() : Strings.Blank()), Strings.AlignCenter(), true),
                        new TableCell(FormatNumber(point.Y, 2), Strings.AlignCenter(), false, point.Y < 0d ? Strings.FillError() : null, point.Y < 0d ? Strings.ColorError() : null),
                        new TableCell(FormatNumber(point.Z, 2), Strings.AlignCenter()),
                        new TableCell(string.IsNullOrEmpty(point.Unit) ? Strings.Dash() : point.Unit, Strings.AlignCenter(), point.Unit != Strings.StatusOk(), null, point.Unit == Strings.StatusOk() ? Strings.ColorOk() : Strings.ColorWarning())
                    }).ToList(), 16, Strings.ColorPrimary()));
            }
            if (selectedPoints.Count > 0)
            {
                body.Append(Subheading(Strings.SubsectionSelectedPoints()));
                // For selected points, a missing limit prints NoLimit and the state StateNoLimit;
                // otherwise the state is locked or free. The state colour follows IsLocked alone.
                body.Append(TableXml(new int[] { 4300, 900, 2000, 1700, 1600, 1700, 2400 },
                    new string[] { Strings.TagPump(), Strings.ColumnTag(), Strings.ColumnStatus(), Strings.ColumnPointValue(), Strings.ColumnPointLimit(), Strings.ColumnPointWeight(), Strings.ColumnPointState() },
                    selectedPoints.Select(point => new TableCell[]
                    {
                        new TableCell(point.Label, Strings.AlignLeft()),
                        new TableCell(point.Name, Strings.AlignCenter(), true, null, StatusColor(point.Name)),
                        new TableCell(LookupName(doc, point.Id), Strings.AlignLeft()),
                        new TableCell(FormatNumber(point.Value, 2), Strings.AlignCenter()),
                        new TableCell(point.Limit.HasValue ? FormatNumber(point.Limit.Value, 2) : Strings.NoLimit(), Strings.AlignCenter()),
                        new TableCell(FormatNumber(point.Weight, 2), Strings.AlignCenter(), true),
                        new TableCell(!point.Limit.HasValue ? Strings.StateNoLimit() : point.IsLocked ? Strings.StateLocked() : Strings.StateFree(), Strings.AlignCenter(), false, null, point.IsLocked ? Strings.ColorOk() : Strings.ColorWarning())
                    }).ToList(), 16, Strings.ColorPrimary()));
            }
            if (doc.Footers.Count == 0 && doc.Points.Count == 0)
            {
                body.Append(Note(Strings.NoFootersOrPoints(), Strings.ColorMuted(), true));
            }

            body.Append(Heading(Strings.SectionEntries(), true));
            // Collects the notes of flagged entries through UiText.DistinctSortedNames. The joined
            // list is mentioned in the note only when it is non-empty.
            string codes = string.Join(Strings.ListSeparator(), UiText.DistinctSortedNames(doc.Entries
                .Where(entry => (entry.Item1.Description ?? Strings.Blank()).ToUpperInvariant() == Strings.CodeFlagged())
                .Select(entry => entry.Item1.Note)));
            body.Append(Note(flagged
                ? Strings.FlaggedNotePrefix() + (codes.Length > 0 ? Strings.EntrySeparator() + codes : Strings.Blank()) + Strings.FlaggedNoteSuffix()
                : Strings.UnflaggedNote(), Strings.ColorMuted(), true));
            // rowNumber is incremented inside the Select lambda, so numbers follow enumeration
            // order. ToList runs the query exactly once and gives 1 to N. The counter is reset
            // before the detail loop reuses it.
            int rowNumber = 0;
            // The minimum cell takes its fill from the entry's Indices through ColorHex and its
            // text colour from ContrastTextColor; null Indices leave no fill and black text.
            body.Append(TableXml(new int[] { 600, 4600, 800, 2000, 2200, 1300, 1500, 1600 },
                new string[] { Strings.ColumnNumber(), Strings.ColumnEntryDescription(), Strings.ColumnTag(), Strings.ColumnStatus(), Strings.ColumnSource(), Strings.ColumnWeight(), Strings.ColumnEntryMinimum(), Strings.ColumnResult() },
                doc.Entries.Select(entry =>
                {
                    rowNumber++;
                    return new TableCell[]
                    {
                        new TableCell(rowNumber.ToString(), Strings.AlignCenter()),
                        new TableCell(entry.Item1.Code, Strings.AlignLeft()),
                        new TableCell(entry.Item1.Description, Strings.AlignCenter(), true, null, StatusColor(entry.Item1.Description)),
                        new TableCell(entry.Item2, Strings.AlignLeft()),
                        new TableCell(entry.Item3, Strings.AlignLeft()),
                        new TableCell(FormatNumber(entry.Item1.Weight, 3), Strings.AlignCenter()),
                        new TableCell(FormatNumber(entry.Item1.Minimum, 2), Strings.AlignCenter(), true, ColorHex(entry.Item1.Indices), ContrastTextColor(entry.Item1.Indices)),
                        new TableCell(string.IsNullOrEmpty(entry.Item1.Category) ? Strings.Dash() : entry.Item1.Category, Strings.AlignCenter(), entry.Item1.Category != Strings.StatusOk(), null, entry.Item1.Category == Strings.StatusOk() ? Strings.ColorOk() : Strings.ColorWarning())
                    };
                }).ToList(), 16, Strings.ColorPrimary()));

            body.Append(Heading(Strings.SectionEntryDetails(), true));
            // Fourteen headers, matching the fourteen widths below and the fourteen cells
            // SegmentRow returns; the widths add up to 13600.
            string[] segmentHeaders = new string[]
            {
                Strings.ColumnCode(), Strings.ColumnSum(), Strings.ColumnWeight(), Strings.ColumnEndX(), Strings.ColumnMinimum(), Strings.ColumnBandValue(), Strings.ColumnAngle(),
                Strings.ColumnStart(), Strings.ColumnHeight(), Strings.ColumnLowerLimit(), Strings.ColumnSegmentPressure(), Strings.ColumnTemperature(), Strings.ColumnSegmentFlow(), Strings.ColumnSegmentGroup()
            };
            int[] segmentWidths = new int[] { 1900, 650, 850, 600, 800, 800, 850, 950, 950, 1000, 1000, 900, 1050, 1300 };

            // One table row per segment. Non-pipe segments get their tag appended to the name, and
            // most of their numeric cells stay blank because those columns are filled only for
            // pipes.
            TableCell[] SegmentRow(Segment2 segment)
            {
                bool isPipe = segment.Tag == Strings.TagPipe();
                bool isReservoirName = (segment.Name ?? Strings.Blank()).Contains(Strings.TagReservoir());
                // Reservoir and pump segments get a fill on every cell. Other tags get none, so
                // TableXml's stripe applies on odd rows.
                string fill = segment.Tag == Strings.TagReservoir() ? Strings.FillHighlight() : segment.Tag == Strings.TagPump() ? Strings.FillPump() : null;
                // Length takes the alert colour when it exceeds the table's Margin, and Flow when
                // it is negative. Angle, pressure, temperature and flow print for every tag.
                return new TableCell[]
                {
                    new TableCell(segment.Name + (isPipe ? Strings.Blank() : Strings.Separator() + segment.Tag), Strings.AlignLeft(), !isPipe | isReservoirName, fill, isReservoirName ? Strings.ColorAccent() : null),
                    new TableCell(isPipe && segment.StartX > 0d ? FormatNumber(segment.StartX, 2) : Strings.Blank(), Strings.AlignRight(), false, fill),
                    new TableCell(isPipe ? FormatNumber(segment.StartY, 3) : Strings.Blank(), Strings.AlignRight(), false, fill),
                    new TableCell(isPipe && segment.EndX > 0d ? FormatNumber(segment.EndX, 0) : Strings.Blank(), Strings.AlignRight(), false, fill),
                    new TableCell(isPipe && segment.EndY > 0d ? FormatNumber(segment.EndY, 1) : Strings.Blank(), Strings.AlignRight(), false, fill),
                    new TableCell(isPipe && segment.Length > 0d ? FormatNumber(segment.Length, 2) : Strings.Blank(), Strings.AlignRight(), false, fill, segment.Length > doc.Table.Margin ? Strings.ColorAlert() : null),
                    new TableCell(FormatNumber(segment.Angle, 3), Strings.AlignRight(), false, fill),
                    new TableCell(isPipe ? FormatNumber(segment.Width, 2) : Strings.Blank(), Strings.AlignRight(), false, fill),
                    new TableCell(isPipe ? FormatNumber(segment.Height, 2) : Strings.Blank(), Strings.AlignRight(), false, fill),
                    new TableCell(isPipe && segment.Depth > 0d ? FormatNumber(segment.Depth, 5) : Strings.Blank(), Strings.AlignRight(), false, fill),
                    new TableCell(FormatNumber(segment.Pressure, 3), Strings.AlignRight(), false, fill),
                    new TableCell(FormatNumber(segment.Temperature, 2), Strings.AlignRight(), false, fill),
                    new TableCell(FormatNumber(segment.Flow, 2), Strings.AlignRight(), true, fill, segment.Flow < 0d ? Strings.ColorAlert() : null),
                    new TableCell(segment.Group ?? Strings.Blank(), Strings.AlignLeft(), false, fill)
                };
            }

            rowNumber = 0;
            // One detail block per deduplicated entry, numbered like the entries table because
            // both walk doc.Entries in the same order.
            foreach ((SampleResult sample, string source, string origin) in doc.Entries)
            {
                rowNumber++;
                // The origin is appended only when it is not Dash.
                body.Append(Subheading(string.Concat(
                    rowNumber.ToString(),
                    Strings.NumberDot(),
                    sample.Code,
                    Strings.EntrySeparator(),
                    sample.Description,
                    Strings.EntrySeparator(),
                    source,
                    origin != Strings.Dash() ? Strings.EntrySeparator() + origin : Strings.Blank())));
                // Colour for the minimum value: ColorHex of Indices, with IndicesDefaultHex
                // swapped for IndicesFallbackColor. Null Indices give no colour.
                string minimumColor = ColorHex(sample.Indices);
                if (minimumColor == Strings.IndicesDefaultHex())
                {
                    minimumColor = Strings.IndicesFallbackColor();
                }
                // keepNext ties this summary line to the segment table after it.
                body.Append(Paragraph(
                    Run(Strings.LabelMinimum(), true, Strings.ColorMuted(), 18)
                    + Run(FormatNumber(sample.Minimum, 2) + Strings.LengthUnit(), true, minimumColor, 20)
                    + Run(Strings.WeightPrefix() + (sample.IsActive ? Strings.ActiveLabel() : Strings.InactiveLabel()) + FormatNumber(sample.Weight, 3) + Strings.RatioSuffix()
                        + (sample.IsActive && !string.IsNullOrEmpty(sample.Comment) ? Strings.OpenParen() + sample.Comment + Strings.CloseParen() : Strings.Blank())
                        + Strings.CategoryPrefix() + (string.IsNullOrEmpty(sample.Category) ? Strings.Dash() : sample.Category), false, Strings.ColorMuted(), 18),
                    null, null, 0, 60, true));
                // The segment table is skipped for a sample with no segments.
                if (sample.Segments.Count > 0)
                {
                    body.Append(TableXml(segmentWidths, segmentHeaders, sample.Segments.Select(SegmentRow).ToList(), 15, Strings.ColorPrimary()));
                }
                List<TableCell[]> statRows = new List<TableCell[]>();
                statRows.Add(new TableCell[] { new TableCell(Strings.LabelTolerance(), Strings.AlignLeft()), new TableCell(FormatNumber(sample.Tolerance, 2) + Strings.LengthUnit(), Strings.AlignRight()) });
                // The lower and upper rows are skipped when the value is exactly zero.
                if (sample.Lower != 0d)
                {
                    statRows.Add(new TableCell[] { new TableCell(Strings.LabelLower(), Strings.AlignLeft()), new TableCell(Strings.ApproxPrefix() + FormatNumber(sample.Lower, 2) + Strings.LengthUnit(), Strings.AlignRight(), false, null, Strings.ColorAccent()) });
                }
                if (sample.Upper != 0d)
                {
                    statRows.Add(new TableCell[] { new TableCell(Strings.LabelUpper(), Strings.AlignLeft()), new TableCell(FormatNumber(sample.Upper, 2) + Strings.LengthUnit(), Strings.AlignRight()) });
                }
                statRows.Add(new TableCell[] { new TableCell(Strings.LabelAverage(), Strings.AlignLeft()), new TableCell(Strings.AveragePrefix() + FormatNumber(sample.Average, 3) + Strings.LengthUnit(), Strings.AlignRight(), false, null, Strings.ColorAlert()) });
                statRows.Add(new TableCell[] { new TableCell(Strings.LabelResult(), Strings.AlignLeft(), true, Strings.FillResult()), new TableCell(FormatNumber(sample.Minimum, 2) + Strings.LengthUnit(), Strings.AlignRight(), true, Strings.FillResult(), Strings.ColorPrimary()) });
                body.Append(Paragraph(Strings.Blank(), null, null, 0, 40));
                // A small two-column table without a header row, preceded by a 40 spacer.
                body.Append(TableXml(new int[] { 3600, 1800 }, null, statRows, 17, Strings.ColorPrimary()));

                byte[] map = null;
                int mapWidth = 0;
                int mapHeight = 0;
                List<(string, string, double)> mapLegend = new List<(string, string, double)>();
                // A failing map render leaves map null and omits the map, and the detail block
                // continues.
                try
                {
                    map = RenderMapImage(sample, out mapWidth, out mapHeight, mapLegend);
                }
                catch
                {
                    map = null;
                }
                if (map != null)
                {
                    // The map is embedded at most once per (Id, Description). Its legend table,
                    // caption and image are added together.
                    if (imaged.Add((sample.Id, sample.Description ?? Strings.Blank())))
                    {
                        string name = Strings.ImagePrefix() + images.Count.ToString();
                        images.Add((name, map));
                        body.Append(Paragraph(Strings.Blank(), null, null, 0, 60));
                        body.Append(TableXml(new int[] { 900, 3600, 1600 }, new string[] { Strings.ColumnMarker(), Strings.ColumnCode(), Strings.ColumnValueShort() },
                            mapLegend.Select(entry => new TableCell[]
                            {
                                new TableCell(entry.Item1, Strings.AlignCenter(), true, null, Strings.ColorPrimary()),
                                new TableCell(entry.Item2, Strings.AlignLeft()),
                                new TableCell(FormatNumber(entry.Item3, 2), Strings.AlignRight())
                            }).ToList(), 15, Strings.ColorAccent()));
                        body.Append(Paragraph(Run(Strings.EntryDiagramCaption(), true, Strings.ColorAccent(), 18), null, null, 120, 40, true));
                        // The drawing id is 100 plus the running image count; the map is 25 cm
                        // wide with no height cap.
                        body.Append(ImageXml(name, 100 + images.Count, mapWidth, mapHeight, 25));
                    }
                }
                body.Append(Paragraph(Strings.Blank(), null, null, 0, 120));
            }

            body.Append(Heading(Strings.SectionDocumentNotes(), true));
            // Empty notes get a muted placeholder; otherwise each note is trimmed and written
            // behind a bullet.
            if (doc.Notes.Count == 0)
            {
                body.Append(Note(Strings.NoNotes(), Strings.ColorMuted(), true));
            }
            foreach (string note in doc.Notes)
            {
                body.Append(Paragraph(Run(Strings.BulletMark(), true, Strings.ColorHighlight()) + Run(note.Trim()), null, null, 0, 60));
            }
            string document = Strings.DocumentHeaderXml() + body.ToString() + Strings.BodySectionProperties() + Strings.DocumentFooterXml();
            // The header uses doc.Name, and doc.Title fills the reference argument.
            WritePackage(path, document, images, Strings.DetailHeaderPrefix() + doc.Name + Strings.HeaderSeparator(), doc.Title, Strings.DetailFooterPrefix() + doc.Name);
        }

        /// <summary>
        /// Writes the zip package at path: package relationships, settings, document relationships,
        /// body, content types, styles, header and footer, then one PNG per image.
        /// </summary>
        private static void WritePackage(string path, string documentXml, List<(string, byte[])> images, string headerText, string reference, string footerText)
        {
            // Run properties repeated before every piece of the header's page fields, so the
            // fields match the header text.
            string runProperties = Strings.HeaderRunProperties();

            // Builds one field from its begin, instruction, separate, result and end pieces, each
            // preceded by the same run properties.
            string Field(string code)
            {
                return Strings.RunOpen() + runProperties + Strings.FieldBeginRun() + runProperties + Strings.FieldInstructionOpen() + code + Strings.FieldInstructionClose()
                    + runProperties + Strings.FieldSeparateRun() + runProperties + Strings.FieldResultRun() + runProperties + Strings.FieldEndRun();
            }

            // Header: the given text with trailing spaces and '|' trimmed (for example "Name | "
            // becomes "Name"), followed by the page-number and page-count fields.
            string header = Strings.HeaderXmlOpen()
                + Run((headerText ?? Strings.Blank()).TrimEnd(' ', '|'), false, Strings.ColorMuted(), 16)
                + Strings.RunOpen() + runProperties + Strings.HeaderPageLabel() + Field(Strings.PageFieldCode())
                + Strings.RunOpen() + runProperties + Strings.HeaderPagesLabel() + Field(Strings.NumPagesFieldCode())
                + Strings.HeaderXmlClose();
            string contentTypes = Strings.ContentTypesXml();
            string packageRels = Strings.PackageRelsXml();
            string settings = Strings.SettingsXml();
            // One relationship per image, linking its name to the media file numbered by its list
            // position. ImageXml refers to the same name, so the relationships and the media files
            // must follow the same images order.
            string documentRels = string.Concat(Strings.DocumentRelsOpen(),
                string.Concat(images.Select((image, index) => Strings.ImageRelOpen() + image.Item1 + Strings.ImageRelMiddle() + index.ToString() + Strings.ImageRelClose())),
                Strings.DocumentRelsClose());
            string styles = Strings.StylesXml();
            // Footer text is escaped here; header text is escaped inside Run.
            string footer = Strings.FooterXmlOpen() + Escape(footerText) + Strings.FooterXmlClose();
            // An existing file is deleted first because ZipFile.Open in Create mode does not
            // overwrite an existing file.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void WriteEntry(string name, string content)
                {
                    // Writes UTF-8 without a byte-order mark. Disposing the writer closes the
                    // entry stream, which must happen before the next entry is created in Create
                    // mode.
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write(content);
                    }
                }

                WriteEntry(Strings.EntryPackageRels(), packageRels);
                WriteEntry(Strings.EntrySettings(), settings);
                WriteEntry(Strings.EntryDocumentRels(), documentRels);
                WriteEntry(Strings.EntryDocument(), documentXml);
                WriteEntry(Strings.EntryContentTypes(), contentTypes);
                WriteEntry(Strings.EntryStyles(), styles);
                WriteEntry(Strings.EntryHeader(), header);
                WriteEntry(Strings.EntryFooter(), footer);
                // Media files are numbered by list index to match the relationships above. PNG
                // data is stored without further compression.
                for (int i = 0; i < images.Count; i++)
                {
                    using (Stream stream = archive.CreateEntry(Strings.MediaPathPrefix() + i.ToString() + Strings.PngExtension(), CompressionLevel.NoCompression).Open())
                    {
                        stream.Write(images[i].Item2, 0, images[i].Item2.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Appends each non-null value set as a numbered heading on a new page, followed by its
        /// items, and advances the caller's section counter by one per set. Images go into the
        /// shared list so that WritePackage includes them.
        /// </summary>
        private static void AppendValueSets(StringBuilder body, List<(string, byte[])> images, IEnumerable<ValueSetBuilder> sets, ref int section)
        {
            foreach (ValueSetBuilder set in sets)
            {
                // Null sets are skipped without using a number.
                if (set == null)
                {
                    continue;
                }
                // The set's Delimiter text follows the number and NumberDot.
                body.Append(Heading(section.ToString() + Strings.NumberDot() + set.Delimiter, true));
                section = section + 1;
                foreach (ParameterValue2 item in set.Items)
                {
                    string kind = item.Kind;
                    // Items render by Kind: heading, note, bullet, warning, table or image. Any
                    // other kind becomes a plain note with its text.
                    if (kind == Strings.KindHeading())
                    {
                        body.Append(Subheading(item.Text));
                    }
                    else if (kind == Strings.KindNote())
                    {
                        body.Append(Note(item.Text, Strings.ColorMuted(), true));
                    }
                    else if (kind == Strings.KindBullet())
                    {
                        body.Append(Paragraph(Run(Strings.BulletMark(), true, Strings.ColorWarning()) + Run(item.Text), null, null, 0, 60));
                    }
                    else if (kind == Strings.KindWarning())
                    {
                        body.Append(Paragraph(Run(Strings.WarningMark(), true, Strings.ColorOk()) + Run(item.Text), null, null, 0, 60));
                    }
                    else if (kind == Strings.KindTable())
                    {
                        // Without explicit widths, 14600 is split equally by header count, so four
                        // headers give 3650 each. No Values gives a single 14600 column.
                        int[] widths = item.Indices ?? Enumerable.Repeat(14600 / Math.Max(1, item.Values?.Length ?? 1), item.Values?.Length ?? 1).ToArray();
                        // Values become the header labels, and null gives no header row. In each
                        // row the first cell is left-aligned and bold, the rest centred, and null
                        // texts print blank.
                        body.Append(TableXml(widths, item.Values,
                            item.Rows.Select(row => row.Select((text, index) => new TableCell(text ?? Strings.Blank(), index == 0 ? Strings.AlignLeft() : Strings.AlignCenter(), index == 0)).ToArray()).ToList(),
                            16, Strings.ColorAccent()));
                        body.Append(Paragraph(Strings.Blank(), null, null, 0, 60));
                    }
                    else if (kind == Strings.KindImage())
                    {
                        string name = Strings.ImagePrefix() + (images.Count + 1).ToString();
                        images.Add((name, item.Data));
                        // DataOffset and DataLength are passed as the pixel width and height. The
                        // drawing id is 200 plus the image count; the image is 24 cm wide with a
                        // 12.5 cm cap.
                        body.Append(ImageXml(name, 200 + images.Count, item.DataOffset, item.DataLength, 24d, 12.5));
                    }
                    else
                    {
                        body.Append(Note(item.Text));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a short landscape report: a cover table with project, date and reference, then
        /// the value sets. Null sets are removed before numbering, which starts at 1.
        /// </summary>
        public static void BuildSummaryReport(string path, string headerTitle, string subtitle, string project, string reference, IEnumerable<ValueSetBuilder> sets)
        {
            StringBuilder body = new StringBuilder();
            List<(string, byte[])> images = new List<(string, byte[])>();
            body.Append(Paragraph(Run(Strings.DocumentBrand(), true, Strings.ColorPrimary(), 48), null, Strings.AlignLeft(), 0, 40));
            body.Append(Paragraph(Run(subtitle, false, Strings.ColorAccent(), 28), null, Strings.AlignLeft(), 0, 200, false, false, Strings.ColorHighlight()));
            List<TableCell[]> rows = new List<TableCell[]>();
            rows.Add(Pair(Strings.LabelProject(), project ?? Strings.Blank(), true));
            rows.Add(Pair(Strings.LabelDate(), DateTime.Now.ToString(Strings.DateTimeFormat(), Culture), true));
            rows.Add(Pair(Strings.LabelReference(), reference ?? Strings.Blank(), true));
            body.Append(TableXml(new int[] { 3000, 11600 }, null, rows, 18, Strings.ColorPrimary()));
            body.Append(Paragraph(Strings.Blank(), null, null, 0, 120));
            int section = 1;
            List<ValueSetBuilder> validSets = sets.Where(set => set != null).ToList();
            StringBuilder setsXml = new StringBuilder();
            // The sets go into their own builder first, so the first page break can be removed
            // from them alone.
            AppendValueSets(setsXml, images, validSets, ref section);
            string content = setsXml.ToString();
            string pageBreak = Strings.PageBreakBefore();
            // Removes only the first page-break marker, which belongs to the first set's heading,
            // so that set follows the cover on the same page while later sets still start new
            // pages.
            int index = content.IndexOf(pageBreak, StringComparison.Ordinal);
            if (index >= 0)
            {
                content = content.Remove(index, pageBreak.Length);
            }
            body.Append(content);
            string document = Strings.DocumentHeaderXml() + body.ToString() + Strings.BodySectionPropertiesLandscape() + Strings.DocumentFooterXml();
            // Header and footer are built from headerTitle and project. The reference argument is
            // Blank, since the reference already appears in the cover table.
            WritePackage(path, document, images, headerTitle + Strings.HeaderSeparator() + project + Strings.HeaderSeparator(), Strings.Blank(), headerTitle + Strings.FooterSeparator() + project);
        }

        /// <summary>
        /// Splits each six-value segment into its two endpoints; for example, [0,0,1, 2,0,1] gives
        /// [0,0,1] and [2,0,1]. The result is lazy, so callers materialize it with ToList.
        /// </summary>
        internal static IEnumerable<double[]> FlattenSegments(List<double[]> segments)
        {
            return segments.SelectMany(s => new double[][] { new double[] { s[0], s[1], s[2] }, new double[] { s[3], s[4], s[5] } });
        }

        /// <summary>
        /// Euclidean distance over the first three coordinates; for example, (0,0,0) to (3,4,0) is
        /// 5.
        /// </summary>
        internal static double Distance3D(double[] a, double[] b)
        {
            return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
        }

        /// <summary>
        /// A box is free when it lies at least 2 px inside the 1500×640 canvas and overlaps no
        /// occupied rectangle. The bounds are fixed, so both renderers must keep that canvas size.
        /// </summary>
        private static bool IsFree(List<RectangleF> occupied, RectangleF box)
        {
            return box.Left >= 2f && box.Top >= 2f && box.Right <= 1498f && box.Bottom <= 638f && !occupied.Any(other => other.IntersectsWith(box));
        }

        /// <summary>
        /// Places a label near anchor without overlapping occupied rectangles, draws it and records
        /// its box. Callers pass a fill brush, a text brush, an optional border pen, and a base
        /// distance that sets how far out the search starts.
        /// </summary>
        private static void DrawLabel(Graphics graphics, List<RectangleF> occupied, PointF anchor, string text, Font font, Brush fill, Brush textBrush, Pen border, float distance)
        {
            SizeF size = graphics.MeasureString(text, font);
            // Pads the measured text by 8 px in width and 2 px in height; the text is drawn 4 px
            // right and 1 px down inside the box.
            size = new SizeF(size.Width + 8f, size.Height + 2f);
            RectangleF box = RectangleF.Empty;
            // Tries four rings (1, 2.2, 3.6 and 5.2 times distance) and, on each ring, the eight
            // LabelOffsets in order, taking the first free box. A right-side offset puts the box's
            // left edge on the offset point, a left-side offset its right edge, and a zero offset
            // centres the box on that axis.
            foreach (float radius in new float[] { distance, distance * 2.2f, distance * 3.6f, distance * 5.2f })
            {
                foreach ((float dx, float dy) in LabelOffsets)
                {
                    float x = anchor.X + dx * radius;
                    float y = anchor.Y + dy * radius;
                    RectangleF candidate = new RectangleF(
                        dx > 0f ? x : dx < 0f ? x - size.Width : x - size.Width / 2f,
                        dy > 0f ? y : dy < 0f ? y - size.Height : y - size.Height / 2f,
                        size.Width,
                        size.Height);
                    if (IsFree(occupied, candidate))
                    {
                        box = candidate;
                        break;
                    }
                }
                if (!box.IsEmpty)
                {
                    break;
                }
            }
            // With no free spot, the box goes to the upper right at the base distance, even if it
            // overlaps.
            if (box.IsEmpty)
            {
                box = new RectangleF(anchor.X + distance, anchor.Y - distance - size.Height, size.Width, size.Height);
            }
            PointF center = new PointF(box.X + box.Width / 2f, box.Y + box.Height / 2f);
            // A grey leader line is drawn when the box centre is more than 2.5 × distance away in
            // Manhattan distance. For example, distance 12 with a 40×18 box at the right-up spot
            // starts the box at (+12, −30), so its centre is (+32, −21); 53 > 30, so a leader
            // appears.
            if (Math.Abs(center.X - anchor.X) + Math.Abs(center.Y - anchor.Y) > distance * 2.5f)
            {
                using (Pen leader = new Pen(Color.FromArgb(150, 150, 150), 1.2f))
                {
                    // The leader ends at the box point nearest the anchor, found by clamping the
                    // anchor into the box.
                    graphics.DrawLine(leader, anchor, new PointF(Math.Max(box.Left, Math.Min(anchor.X, box.Right)), Math.Max(box.Top, Math.Min(anchor.Y, box.Bottom))));
                }
            }
            graphics.FillRectangle(fill, box);
            if (border != null)
            {
                graphics.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
            }
            graphics.DrawString(text, font, textBrush, box.X + 4f, box.Y + 1f);
            // The recorded box is inflated by 3 px on each side, so later labels keep a gap.
            occupied.Add(RectangleF.Inflate(box, 3f, 3f));
        }

        /// <summary>
        /// Content and styling of one table cell for TableXml and CellXml. TableXml may set Style
        /// on an existing instance.
        /// </summary>
        private sealed class TableCell
        {
            public string Text;
            /// <summary>
            /// Shading fill, or null for none; TableXml puts the stripe into a null Style on odd
            /// rows.
            /// </summary>
            public string Style;
            /// <summary>
            /// Text colour passed to Run; null keeps the default colour.
            /// </summary>
            public string Note;
            /// <summary>
            /// Makes the text bold; data rows use it for emphasis too, not only header rows.
            /// </summary>
            public bool IsHeader;
            public string Alignment;

            /// <summary>
            /// By default a cell is left-aligned, not bold, unfilled and uncoloured.
            /// </summary>
            public TableCell(string text, string alignment = "left", bool isHeader = false, string style = null, string note = null)
            {
                Text = text;
                Alignment = alignment;
                IsHeader = isHeader;
                Style = style;
                Note = note;
            }
        }
    }
}
