/*
 * Builds a Revit schedule view that shows one pump calculation as a styled five-column table,
 * writing the text straight into the cells of the schedule's header section. WriteSchedule is the
 * entry point. It turns a tag into a schedule name, deletes a same-named key schedule or reuses
 * any other same-named schedule, and creates a pipe-category schedule when none remains. It then
 * adjusts the definition, regenerates, and passes the rows from BuildRows to PreencherTabela.
 * PreencherTabela gets a header section with enough columns from ObterSecaoTabela, clears all rows
 * below the title, inserts one row per ScheduleRow, and sets text and style cell by cell through
 * AplicarEstilo. Results and diagnostics go into public fields (Log, Warnings, CreatedNew,
 * ReplacedExisting, RowsWritten, ScheduleId) for the caller to read afterwards, and the Revit API
 * requires the instance methods to run inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Hydraulics
{
    /// <summary>
    /// Gera a tabela (ViewSchedule) com o resultado calculado da bomba. Se ja existe uma
    /// tabela-chave com o mesmo nome, ela e apagada e recriada; as linhas sao escritas
    /// direto nas celulas da tabela.
    /// </summary>
    internal sealed partial class ScheduleBuilder
    {

        public const string ResultLabel = "RESULTADO ";
        private const string MarcadorResultado = "§ALVARIX-RESULTADO-BOMBA§";
        /// <summary>
        /// Number of cells every ScheduleRow carries and the minimum header width PreencherTabela
        /// needs for the multi-column layout; ColunaLarguraMm has exactly this many entries.
        /// </summary>
        private const int ColunasResultado = 5;

        private const string ManterValorTemplate = "—";
        private readonly Document documento;
        /// <summary>
        /// Set to true by WriteSchedule when it creates a schedule; nothing resets it, so a builder
        /// reused for a second call keeps the value from the first.
        /// </summary>
        public bool CreatedNew;
        public bool ReplacedExisting;
        /// <summary>
        /// Incremented once per row in PreencherTabela's write loop and never reset, so it
        /// accumulates across calls on the same instance.
        /// </summary>
        public int RowsWritten;
        /// <summary>
        /// One-shot guard so DesfazerMesclagemLinha logs the first unmerge result or failure only,
        /// not one entry per row.
        /// </summary>
        private bool dumpLinhaTipoColunasApos;
        /// <summary>
        /// One-shot guard so AplicarEstilo logs only its first styling failure.
        /// </summary>
        private bool falhaEstiloRegistrada;
        /// <summary>
        /// Holds InvalidElementId until WriteSchedule has created or found the schedule it fills.
        /// </summary>
        public ElementId ScheduleId = ElementId.InvalidElementId;
        public string ScheduleName = Resources.Strings.q();
        public List<string> Log = new List<string>();
        public List<string> Warnings = new List<string>();

        /// <summary>
        /// Widths in millimetres for the five result columns in order; PreencherTabela gives any
        /// visible field past the fifth 5 mm.
        /// </summary>
        private static readonly double[] ColunaLarguraMm = { 72.0, 26.0, 26.0, 28.0, 18.0 };
        /// <summary>
        /// Shared by Formatar and FormatDecimal so number separators follow this culture, not the
        /// thread culture.
        /// </summary>
        private static readonly CultureInfo Cultura = new CultureInfo(Resources.Strings.CQ());

        public ScheduleBuilder(Document doc)
        {
            documento = doc;
        }

        /// <summary>
        /// A null tag becomes Resources.Strings.q() before trimming; CollectScheduleNames strips
        /// the same PA() prefix, so a tag put through this method is recovered there.
        /// </summary>
        public static string PrefixName(string tag)
        {
            return Resources.Strings.PA() + (tag ?? Resources.Strings.q()).Trim();
        }

        /// <summary>
        /// Returns the tags of all non-template schedules whose names start with the PA() prefix
        /// (ordinal, case-sensitive), with the prefix removed and the rest trimmed; names that
        /// leave nothing after trimming are dropped.
        /// </summary>
        public static List<string> CollectScheduleNames(Document doc)
        {
            List<string> lista = new List<string>();
            foreach (ViewSchedule v in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
            {
                // A view whose Name or IsTemplate throws is skipped silently, so one bad view does
                // not abort the whole collection.
                try
                {
                    if (v.IsTemplate || !v.Name.StartsWith(Resources.Strings.PA(), StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string tag = v.Name.Substring(Resources.Strings.PA().Length).Trim();
                    if (tag.Length > 0)
                    {
                        lista.Add(tag);
                    }
                }
                catch
                {
                }
            }
            // Distinct uses case-sensitive default equality while the sort ignores case, so tags
            // such as B1 and b1 are both kept and end up next to each other.
            return lista.Distinct().OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns null when the tag is acceptable, otherwise a message: Pa() when the tag is empty
        /// after trimming, Pb() as soon as any character of it appears in the PB() set; callers
        /// treat null as valid.
        /// </summary>
        public static string ValidateName(string tag)
        {
            tag = (tag ?? Resources.Strings.q()).Trim();
            if (tag.Length == 0)
            {
                return Resources.Strings.Pa();
            }
            foreach (char c in tag)
            {
                if (Resources.Strings.PB().IndexOf(c) >= 0)
                {
                    return Resources.Strings.Pb();
                }
            }
            return null;
        }

        /// <summary>
        /// The format string is Resources.Strings.Cp() followed by the decimal count, so dec 2
        /// appends the character 2; output always uses Cultura.
        /// </summary>
        private static string Formatar(double v, int dec)
        {
            return v.ToString(Resources.Strings.Cp() + dec, Cultura);
        }

        /// <summary>
        /// Monta as linhas da tabela de UMA bomba. O cabecalho das colunas fica na
        /// PRIMEIRA linha; as secoes seguintes nao repetem cabecalho.
        /// </summary>
        internal static List<ScheduleRow> BuildRows(HydraulicAnalysis r, string nomeDimensionamento)
        {
            // Short aliases for the rows below: column 1 takes the primary-branch value, column 2
            // the secondary-branch value, column 3 a single or combined value and column 4
            // reference text.
            PipeSettings m = r.Settings;
            PriceLine cab = r.PrimaryBranch;
            PriceLine bar = r.SecondaryBranch;
            List<ScheduleRow> lista = new List<ScheduleRow>();
            // These are assigned to ScheduleRow.Background, which PreencherTabela applies as the
            // text colour (and bold) of columns 1 to 3 of a data row, not as a fill.
            Autodesk.Revit.DB.Color vermeOk = new Autodesk.Revit.DB.Color(0, 128, 0);
            Autodesk.Revit.DB.Color vermeMal = new Autodesk.Revit.DB.Color(192, 0, 0);

            // The one Colunas row is always first; PreencherTabela styles it as the column header,
            // and in single-column mode TextoLinhaUnica replaces its cells with one fixed text.
            lista.Add(new ScheduleRow { Type = TipoLinha.Colunas, Cells = new[] { Resources.Strings.PC(), Resources.Strings.Ig(), Resources.Strings.IH(), Resources.Strings.Pc(), Resources.Strings.PD() } });
            Secao(Resources.Strings.Pd());
            // Flow appears twice with the same label: per hour here and, on the next row, per
            // second multiplied by 1000.
            Linha(Resources.Strings.nh(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.FlowPerHour, 2), Resources.Strings.Dg());
            Linha(Resources.Strings.nh(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.FlowPerSecond * 1000.0, 2), Resources.Strings.NS());
            Linha(Resources.Strings.PE(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.IdealDiameterMm, 1), Resources.Strings.ly());
            // The label embeds 1.2 at one decimal; the value cell joins the minimum diameter (one
            // decimal) and the nominal diameter (no decimals) with cG().
            Linha(
                Resources.Strings.Pe() + Formatar(1.2, 1) + Resources.Strings.PF(),
                Resources.Strings.q(),
                Resources.Strings.q(),
                Formatar(r.MinDiameterMm, 1) + Resources.Strings.cG() + Formatar(r.NominalDiameter, 0),
                Resources.Strings.ly());
            Linha(Resources.Strings.Pf(), Formatar(cab.DiameterMm, 1), Formatar(bar.DiameterMm, 1), Resources.Strings.q(), Resources.Strings.ly());
            Linha(Resources.Strings.nT(), Formatar(cab.Velocity, 2), Formatar(bar.Velocity, 2), Resources.Strings.q(), Resources.Strings.nt());
            // The fill is the first colour only when both branches are within their velocity limits.
            Linha(Resources.Strings.PG(), cab.IsVelocityWithinLimits() ? Resources.Strings.FN() : Resources.Strings.Pg(), bar.IsVelocityWithinLimits() ? Resources.Strings.FN() : Resources.Strings.Pg(), Resources.Strings.q(), Resources.Strings.q()).Background = (cab.IsVelocityWithinLimits() && bar.IsVelocityWithinLimits()) ? vermeOk : vermeMal;

            Secao(Resources.Strings.PH());
            // Column 3 is the sum of the two branch values; the next two rows and the loss rows
            // further down use the same pattern.
            Linha(Resources.Strings.MK(), Formatar(cab.PipeLength, 2), Formatar(bar.PipeLength, 2), Formatar(cab.PipeLength + bar.PipeLength, 2), Resources.Strings.Df());
            Linha(Resources.Strings.Ph(), Formatar(cab.EquivalentLength(), 2), Formatar(bar.EquivalentLength(), 2), Formatar(cab.EquivalentLength() + bar.EquivalentLength(), 2), Resources.Strings.Df());
            Linha(Resources.Strings.nX(), Formatar(cab.TotalLength(), 2), Formatar(bar.TotalLength(), 2), Formatar(cab.TotalLength() + bar.TotalLength(), 2), Resources.Strings.Df());
            // The section title carries the settings' ParameterSummary appended to the PI() text.
            Secao(Resources.Strings.PI() + m.ParameterSummary);
            // Reynolds and friction-factor rows exist only for Darcy-Weisbach settings, so the
            // number and positions of the rows after this point depend on the method.
            if (m.IsDarcyWeisbach)
            {
                // Branch cells are filled only for a branch with a positive DiameterMm. Otherwise
                // they become the placeholder.
                Linha(Resources.Strings.Pi(), cab.DiameterMm > 0.0 ? Formatar(cab.Reynolds, 0) + Resources.Strings.eF() + cab.Regime + Resources.Strings.dt() : Resources.Strings.q(), bar.DiameterMm > 0.0 ? Formatar(bar.Reynolds, 0) + Resources.Strings.eF() + bar.Regime + Resources.Strings.dt() : Resources.Strings.q(), Resources.Strings.q(), Resources.Strings.q());
                Linha(Resources.Strings.PJ(), cab.DiameterMm > 0.0 ? FormatDecimal(cab.FrictionFactor) : Resources.Strings.q(), bar.DiameterMm > 0.0 ? FormatDecimal(bar.FrictionFactor) : Resources.Strings.q(), Resources.Strings.q(), Resources.Strings.q());
            }
            Linha(Resources.Strings.Pj(), FormatDecimal(cab.UnitHeadLoss), FormatDecimal(bar.UnitHeadLoss), Resources.Strings.q(), Resources.Strings.nY());
            Linha(Resources.Strings.PK(), Formatar(cab.PipeLoss(), 2), Formatar(bar.PipeLoss(), 2), Formatar(cab.PipeLoss() + bar.PipeLoss(), 2), Resources.Strings.Df());
            Linha(
                Resources.Strings.Pk(),
                Formatar(cab.EquivalentLengthLoss(), 2),
                Formatar(bar.EquivalentLengthLoss(), 2),
                Formatar(cab.EquivalentLengthLoss() + bar.EquivalentLengthLoss(), 2),
                Resources.Strings.Df());
            Linha(Resources.Strings.PL(), Formatar(cab.HeadLoss(), 2), Formatar(bar.HeadLoss(), 2), Formatar(cab.HeadLoss() + bar.HeadLoss(), 2), Resources.Strings.Df());

            Secao(Resources.Strings.Pl());
            // Label suffix: PN() when local losses are included, otherwise Pm() when the velocity
            // check is on, otherwise q().
            Linha(Resources.Strings.PM() + (m.IncludeLocalLosses ? Resources.Strings.PN() : m.CheckVelocity ? Resources.Strings.Pm() : Resources.Strings.q()), Formatar(cab.StaticHead, 2), Formatar(bar.StaticHead, 2), Formatar(cab.StaticHead + bar.StaticHead, 2), Resources.Strings.Df());
            // When MinimumLoss is not positive, the secondary-branch and reference cells get q()
            // and ValorOuPadrao turns them into the placeholder; PressureMessage fills the value
            // column either way.
            Linha(Resources.Strings.Pn() + (r.MinimumLoss > 0.0 ? Resources.Strings.PO() : Resources.Strings.q()), Resources.Strings.q(), r.MinimumLoss > 0.0 ? Formatar(r.MinimumLoss, 2) : Resources.Strings.q(), r.PressureMessage, r.MinimumLoss > 0.0 ? Resources.Strings.Df() : Resources.Strings.q());
            // Column 3 here is r.TotalHeadLoss taken from the analysis, not the sum of the two
            // branch TotalHead values.
            Linha(Resources.Strings.Po(), Formatar(cab.TotalHead(), 2), Formatar(bar.TotalHead(), 2), Formatar(r.TotalHeadLoss, 2), Resources.Strings.Df());
            // The trailing true sets IsHighlighted, which PreencherTabela renders bold on the
            // highlight background.
            Linha(Resources.Strings.PP(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.TotalHeadLoss, 2), Resources.Strings.Df(), true);

            Secao(Resources.Strings.Pp());
            // Power is listed twice under the same label, once per unit reference; the following
            // pairs of rows follow the same scheme.
            Linha(Resources.Strings.PQ(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.PowerHorsepower, 2), Resources.Strings.EQ());
            Linha(Resources.Strings.PQ(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.PowerWatts, 2), Resources.Strings.Nu());
            Linha(Resources.Strings.Pq() + Formatar(m.MinVelocity, 2) + Resources.Strings.dt(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.LossPerLength, 2), Resources.Strings.EQ());
            Linha(Resources.Strings.Pq() + Formatar(m.MinVelocity, 2) + Resources.Strings.dt(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.PressureLossPerLength, 2), Resources.Strings.Nu());
            Linha(Resources.Strings.PR() + Formatar(m.PumpEfficiency, 2) + Resources.Strings.dt(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.HorsepowerPerSection, 2), Resources.Strings.EQ(), true);
            Linha(Resources.Strings.PR() + Formatar(m.PumpEfficiency, 2) + Resources.Strings.dt(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.WattsPerSection, 2), Resources.Strings.Nu(), true);

            Secao(Resources.Strings.kS());
            Linha(Resources.Strings.Pr() + Formatar(m.AtmosphericPressure, 0) + Resources.Strings.cg(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.AtmosphericPressure, 2), Resources.Strings.PS());
            Linha(Resources.Strings.Ps() + Formatar(m.AmbientTemperature, 1) + Resources.Strings.Kp(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.VaporPressure, 2), Resources.Strings.PS());
            // This row and the next fill only the primary-branch column; the next one reuses
            // cab.HeadLoss().
            Linha(Resources.Strings.PT(), Formatar(r.StaticHeadAdjustment, 2), Resources.Strings.q(), Resources.Strings.q(), Resources.Strings.Df());
            Linha(Resources.Strings.Pt(), Formatar(cab.HeadLoss(), 2), Resources.Strings.q(), Resources.Strings.q(), Resources.Strings.Df());
            Linha(Resources.Strings.nm(), Resources.Strings.q(), Resources.Strings.q(), Formatar(r.NetPressure, 2), Resources.Strings.Df());
            Linha(Resources.Strings.Mi(), Resources.Strings.q(), Resources.Strings.q(), Formatar(m.SafetyFactor, 2), Resources.Strings.Df());
            Linha(Resources.Strings.MJ(), Resources.Strings.q(), Resources.Strings.q(), Formatar(m.SuctionHeight, 2), Resources.Strings.Df());
            // Sum of the two values shown on the previous rows, computed here rather than read
            // from the analysis.
            Linha(Resources.Strings.Ol(), Resources.Strings.q(), Resources.Strings.q(), Formatar(m.SafetyFactor + m.SuctionHeight, 2), Resources.Strings.Df());
            // The value is jq() whenever the velocity check is on, whatever the shortfall;
            // otherwise FN() or jQ() by HasPressureShortfall(). Background is vermeOk exactly when
            // HasPressureShortfall() is true.
            Linha(Resources.Strings.PU(), Resources.Strings.q(), Resources.Strings.q(), m.CheckVelocity ? Resources.Strings.jq() : r.HasPressureShortfall() ? Resources.Strings.FN() : Resources.Strings.jQ(), Resources.Strings.q(), true).Background = r.HasPressureShortfall() ? vermeOk : vermeMal;

            Secao(Resources.Strings.Pu());
            // nomeDimensionamento is shown as given; WriteSchedule passes the trimmed tag.
            Linha(Resources.Strings.CO(), Resources.Strings.q(), Resources.Strings.q(), nomeDimensionamento, Resources.Strings.q());
            Linha(Resources.Strings.ki(), Resources.Strings.q(), Resources.Strings.q(), m.MethodName + (m.IsDarcyWeisbach ? Resources.Strings.PV() : Resources.Strings.q()), Resources.Strings.q());
            // Darcy-Weisbach is tested first, so if both method flags were set only its rows would
            // appear.
            if (m.IsDarcyWeisbach)
            {
                // Roughness and viscosity use their own format strings, jx() and JT(), with
                // Cultura rather than Formatar's fixed-decimal format.
                Linha(Resources.Strings.Pv() + m.MaterialName + Resources.Strings.dt(), Resources.Strings.q(), Resources.Strings.q(), m.Roughness.ToString(Resources.Strings.jx(), Cultura), Resources.Strings.ly());
                Linha(Resources.Strings.PW() + Formatar(m.WaterTemperature, 1) + Resources.Strings.Kp(), Resources.Strings.q(), Resources.Strings.q(), m.KinematicViscosity.ToString(Resources.Strings.JT(), Cultura), Resources.Strings.Pw());
            }
            else if (m.IsHazenWilliams)
            {
                Linha(Resources.Strings.PX(), Resources.Strings.q(), Resources.Strings.q(), Formatar(m.HazenWilliamsC, 0), Resources.Strings.q());
                Linha(Resources.Strings.Px(), Resources.Strings.q(), Resources.Strings.q(), Formatar(m.HazenWilliamsK, 3) + Resources.Strings.gL() + Formatar(m.HazenWilliamsFlowExponent, 3) + Resources.Strings.gL() + Formatar(m.HazenWilliamsDiameterExponent, 2), Resources.Strings.q());
            }
            else
            {
                Linha(Resources.Strings.PY(), Resources.Strings.q(), Resources.Strings.q(), m.UsePlasticPipe ? Resources.Strings.Kn() : Resources.Strings.KN(), Resources.Strings.q());
            }
            Linha(Resources.Strings.Py(), Resources.Strings.q(), Resources.Strings.q(), Formatar(m.DefaultDiameter, 2) + Resources.Strings.ni() + Formatar(m.MaxVelocity, 1) + Resources.Strings.Gi(), Resources.Strings.q());
            Linha(Resources.Strings.PZ(), Resources.Strings.q(), Resources.Strings.q(), m.IncludeLocalLosses ? Resources.Strings.JD() : Resources.Strings.Jc(), Resources.Strings.q());
            Linha(Resources.Strings.Pz(), Resources.Strings.q(), Resources.Strings.q(), m.CheckVelocity ? Resources.Strings.JD() : Resources.Strings.Jc(), Resources.Strings.q());
            // The timestamp is formatted with iS() and no explicit culture, unlike the numeric
            // cells.
            Linha(Resources.Strings.pA(), Resources.Strings.q(), Resources.Strings.q(), r.CreatedAt.ToString(Resources.Strings.iS()), Resources.Strings.q());
            // The local functions below append to lista as they are called, so the order of the
            // calls above is the row order in the schedule.
            return lista;

            // A section row puts the title in column 0 and q() in the other four; these cells do
            // not pass through ValorOuPadrao.
            void Secao(string titulo)
            {
                lista.Add(new ScheduleRow
                {
                    Type = TipoLinha.Secao,
                    Cells = new[] { titulo, Resources.Strings.q(), Resources.Strings.q(), Resources.Strings.q(), Resources.Strings.q() }
                });
            }

            // Cells 1 to 4 pass through ValorOuPadrao so blanks become the placeholder, while the
            // label in column 0 is kept as given; the row is returned so a caller can set
            // Background on it.
            ScheduleRow Linha(string parametro, string casa, string barrilete, string valor, string referencia, bool total = false)
            {
                var linha = new ScheduleRow
                {
                    Type = TipoLinha.Dado,
                    IsHighlighted = total,
                    Cells = new[] { parametro, ValorOuPadrao(casa), ValorOuPadrao(barrilete), ValorOuPadrao(valor), ValorOuPadrao(referencia) }
                };
                lista.Add(linha);
                return linha;
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only values become Dt(); TextoLinhaUnica compares cells
        /// against Dt() to leave such cells out.
        /// </summary>
        private static string ValorOuPadrao(string valor)
        {
            if (!string.IsNullOrWhiteSpace(valor))
            {
                return valor;
            }
            return Resources.Strings.Dt();
        }

        /// <summary>
        /// Fills or recreates the schedule named from the tag. Diagnostics go to Log, anything the
        /// user should see goes to Warnings, and exceptions from row insertion in PreencherTabela
        /// reach the caller.
        /// </summary>
        public void WriteSchedule(HydraulicAnalysis resultado, string tag)
        {
            tag = (tag ?? Resources.Strings.q()).Trim();
            ScheduleName = PrefixName(tag);
            // Exact name match among non-template schedules; the first match is used.
            ViewSchedule tabela = ObterRelatorioBombaPorChave(ScheduleName);
            Category categoria;
            ScheduleDefinition definicao;
            // Only a key schedule is deleted and recreated; a regular schedule with this name is
            // kept and its table refilled in place.
            if (tabela != null && EhTabelaChave(tabela))
            {
                // Sheet placements are collected before Delete so the warning can still name every
                // sheet that showed the removed schedule.
                List<string> folhas = new FilteredElementCollector(documento)
                    .OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .Where(s => s.ScheduleId == tabela.Id)
                    .Select(s => documento.GetElement(s.OwnerViewId) as ViewSheet)
                    .Where(f => f != null)
                    .Select(f => f.SheetNumber + Resources.Strings.alm() + f.Name)
                    .Distinct()
                    .ToList();
                Log.Add(Resources.Strings.pa() + ScheduleName + Resources.Strings.pB());
                documento.Delete(tabela.Id);
                // Clearing tabela sends the flow into the creation branch below, making the
                // deleted schedule count as both replaced and newly created.
                tabela = null;
                ReplacedExisting = true;
                if (folhas.Count > 0)
                {
                    Warnings.Add(Resources.Strings.pb() + string.Join(Resources.Strings.dr(), folhas) + Resources.Strings.pC());
                }
            }
            if (tabela == null)
            {
                // A new schedule always uses the category returned by ObterCategoriaTubos.
                categoria = ObterCategoriaTubos();
                tabela = ViewSchedule.CreateSchedule(documento, categoria.Id);
                tabela.Name = ScheduleName;
                CreatedNew = true;
                Log.Add(Resources.Strings.pc() + categoria.Name + Resources.Strings.pD());
            }
            else
            {
                // For a reused schedule the category comes from its definition; the log uses Ke()
                // when it cannot be resolved.
                categoria = Category.GetCategory(documento, tabela.Definition.CategoryId);
                Log.Add(Resources.Strings.pd() + (categoria?.Name ?? Resources.Strings.Ke()) + Resources.Strings.Lt());
            }
            ScheduleId = tabela.Id;
            definicao = tabela.Definition;
            // The field must be ensured before the filter, because GarantirFiltroPorPrimeiraColuna
            // looks up the same field and only warns when it is missing.
            GarantirCampoComentarios(definicao);
            GarantirFiltroPorPrimeiraColuna(definicao);
            // Each display flag is set in its own try, so a flag the definition rejects does not
            // stop the others; the first two failures are logged, the last two are ignored.
            try
            {
                definicao.ShowTitle = true;
            }
            catch (Exception ex)
            {
                Log.Add(Resources.Strings.pE() + ex.Message);
            }
            try
            {
                definicao.ShowHeaders = false;
            }
            catch (Exception ex)
            {
                Log.Add(Resources.Strings.pe() + ex.Message);
            }
            try
            {
                definicao.ShowGrandTotal = false;
            }
            catch
            {
            }
            try
            {
                definicao.IsItemized = true;
            }
            catch
            {
            }
            // Regenerating here makes the table data read by PreencherTabela reflect the field,
            // filter and flag changes made above.
            documento.Regenerate();
            PreencherTabela(tabela, BuildRows(resultado, tag));
            Log.Add(Resources.Strings.pF() + RowsWritten.ToString() + Resources.Strings.F());
            // Final header size is logged for diagnosis only; any failure reading it is ignored.
            try
            {
                TableSectionData secao = tabela.GetTableData().GetSectionData(SectionType.Header);
                Log.Add(Resources.Strings.pf() + secao.NumberOfRows.ToString() + Resources.Strings.pG() + secao.NumberOfColumns.ToString() + Resources.Strings.pg());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false when the definition cannot be read, so WriteSchedule reuses such a
        /// schedule instead of deleting it.
        /// </summary>
        private static bool EhTabelaChave(ViewSchedule tabela)
        {
            try
            {
                return tabela.Definition.IsKeySchedule;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// String equality is ordinal and case-sensitive; a view that throws while being read
        /// counts as a non-match.
        /// </summary>
        private ViewSchedule ObterRelatorioBombaPorChave(string nome)
        {
            return new FilteredElementCollector(documento).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(delegate (ViewSchedule v)
            {
                try
                {
                    return !v.IsTemplate && v.Name == nome;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Categoria da tabela nova: a dos tubos do recalque.
        /// </summary>
        private Category ObterCategoriaTubos()
        {
            return Category.GetCategory(documento, BuiltInCategory.OST_PipeCurves);
        }

        /// <summary>
        /// Poe na definicao o campo de comentarios, pelo qual GarantirFiltroPorPrimeiraColuna
        /// filtra o corpo da tabela, quando ela ainda nao tem esse campo nem o de marca.
        /// </summary>
        private void GarantirCampoComentarios(ScheduleDefinition definicao)
        {
            // Nothing is added when either of the two recognised fields already exists, which
            // avoids duplicating the field on a reused schedule.
            if (ObterPrimeiroCampoRtul(definicao) != null)
            {
                return;
            }
            try
            {
                // A failure is only logged; GarantirFiltroPorPrimeiraColuna then finds no field
                // and adds a warning.
                definicao.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
            }
            catch (Exception ex)
            {
                Log.Add(ex.Message);
            }
        }

        /// <summary>
        /// Scans the fields by index and returns the first whose ParameterId value equals one of
        /// two fixed ids; fields whose id cannot be read are skipped, and null means none matched.
        /// </summary>
        private ScheduleField ObterPrimeiroCampoRtul(ScheduleDefinition definicao)
        {
            for (int i = 0; i < definicao.GetFieldCount(); i++)
            {
                ScheduleField campo = definicao.GetField(i);
                try
                {
                    if (campo.ParameterId.Value == -1010106L || campo.ParameterId.Value == -1001203L)
                    {
                        return campo;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Adds an Equal filter on that field with the value pM(), unless an identical string
        /// filter already exists, so running again on a reused schedule does not stack filters.
        /// </summary>
        private void GarantirFiltroPorPrimeiraColuna(ScheduleDefinition definicao)
        {
            ScheduleField campo = ObterPrimeiroCampoRtul(definicao);
            if (campo == null)
            {
                Warnings.Add(Resources.Strings.pl());
                return;
            }
            // A filter that throws while being read is ignored and does not count as a match.
            for (int i = 0; i < definicao.GetFilterCount(); i++)
            {
                try
                {
                    ScheduleFilter filtro = definicao.GetFilter(i);
                    if (filtro.FieldId == campo.FieldId && filtro.IsStringValue && filtro.GetStringValue() == Resources.Strings.pM())
                    {
                        return;
                    }
                }
                catch
                {
                }
            }
            try
            {
                definicao.AddFilter(new ScheduleFilter(campo.FieldId, ScheduleFilterType.Equal, Resources.Strings.pM()));
                Log.Add(Resources.Strings.pm());
            }
            catch (Exception ex)
            {
                Warnings.Add(Resources.Strings.pN() + ex.Message);
            }
        }

        /// <summary>
        /// Works only on the header section. Row 0 of the section (its first row) stays as the
        /// merged title, and each ScheduleRow is written to the row just below the previous one.
        /// </summary>
        private void PreencherTabela(ViewSchedule tabela, List<ScheduleRow> linhas)
        {
            TableSectionData secao = ObterSecaoTabela(tabela);
            int numberOfColumns = secao.NumberOfColumns;
            // With fewer than five columns each row collapses into one text in the first column
            // via TextoLinhaUnica, and a warning is added.
            bool colunaUnica = numberOfColumns < ColunasResultado;
            if (colunaUnica)
            {
                Log.Add(Resources.Strings.pn() + numberOfColumns.ToString() + Resources.Strings.pO());
                Warnings.Add(Resources.Strings.po());
            }
            int firstColumnNumber = secao.FirstColumnNumber;
            ScheduleDefinition definition = tabela.Definition;
            // Visible fields in display order; widths are applied by position, so the first gets
            // 72 mm, the fifth 18 mm and any later one 5 mm.
            List<ScheduleField> list = new List<ScheduleField>();
            foreach (ScheduleFieldId fieldOrder in definition.GetFieldOrder())
            {
                ScheduleField field = definition.GetField(fieldOrder);
                if (!field.IsHidden)
                {
                    list.Add(field);
                }
            }
            for (int j = 0; j < list.Count; j++)
            {
                // Revit stores lengths in feet, so 72 mm becomes 72 / 304.8 ≈ 0.236 before it is
                // assigned to both the grid and sheet widths.
                double millimeters = UnitUtils.ConvertToInternalUnits((j < ColunasResultado) ? ColunaLarguraMm[j] : 5.0, UnitTypeId.Millimeters);
                try
                {
                    list[j].GridColumnWidth = millimeters;
                    list[j].SheetColumnWidth = millimeters;
                }
                catch
                {
                }
            }
            int firstRowNumber = secao.FirstRowNumber;
            // Rows are removed from the bottom up, stopping short of the first row, so the title
            // row survives and the remaining indices do not shift during the loop; the first
            // failure ends the loop and leaves the rest.
            for (int k = secao.LastRowNumber; k > firstRowNumber; k--)
            {
                try
                {
                    secao.RemoveRow(k);
                }
                catch (Exception ex)
                {
                    Log.Add(Resources.Strings.pP() + k.ToString() + Resources.Strings.eg() + ex.Message);
                    break;
                }
            }
            // The surviving first row becomes a title bar styled like the column header and merged
            // across every column.
            AplicarEstilo(secao, firstRowNumber, firstColumnNumber, true, false, new Autodesk.Revit.DB.Color(byte.MaxValue, byte.MaxValue, byte.MaxValue), new Autodesk.Revit.DB.Color(31, 78, 121), HorizontalAlignmentStyle.Center);
            try
            {
                secao.MergeCells(new TableMergedCell(firstRowNumber, firstColumnNumber, firstRowNumber, firstColumnNumber + numberOfColumns - 1));
            }
            catch
            {
            }
            // All rows are inserted before any text is written: ScheduleRow l goes to
            // firstRowNumber + 1 + l, so with a first row of 0 they occupy 1, 2, 3 and so on; a
            // refused insert throws and aborts the fill.
            for (int l = 0; l < linhas.Count; l++)
            {
                int numeroLinha = firstRowNumber + 1 + l;
                if (!secao.CanInsertRow(numeroLinha))
                {
                    throw new InvalidOperationException(Resources.Strings.pp() + (l + 1).ToString() + Resources.Strings.pQ());
                }
                secao.InsertRow(numeroLinha);
            }
            Autodesk.Revit.DB.Color color = new Autodesk.Revit.DB.Color(31, 78, 121);
            Autodesk.Revit.DB.Color color2 = new Autodesk.Revit.DB.Color(byte.MaxValue, byte.MaxValue, byte.MaxValue);
            Autodesk.Revit.DB.Color color3 = new Autodesk.Revit.DB.Color(0, 0, 0);
            Autodesk.Revit.DB.Color color4 = new Autodesk.Revit.DB.Color(221, 235, 247);
            Autodesk.Revit.DB.Color color5 = new Autodesk.Revit.DB.Color(byte.MaxValue, 242, 204);
            Autodesk.Revit.DB.Color color6 = new Autodesk.Revit.DB.Color(160, 120, 10);
            // RowsWritten counts every iteration, including rows whose SetCellText calls failed
            // silently.
            for (int m = 0; m < linhas.Count; RowsWritten++, m++)
            {
                int numeroLinha = firstRowNumber + 1 + m;
                ScheduleRow linhaTabela = linhas[m];
                // Data and column-header rows are first reduced to single cells in case the row
                // lies in a merged range; section rows are merged further down instead.
                if (!colunaUnica && (linhaTabela.Type == TipoLinha.Dado || linhaTabela.Type == TipoLinha.Colunas))
                {
                    DesfazerMesclagemLinha(secao, numeroLinha, firstColumnNumber, numberOfColumns);
                }
                if (colunaUnica)
                {
                    try
                    {
                        secao.SetCellText(numeroLinha, firstColumnNumber, TextoLinhaUnica(linhaTabela));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    for (int n = 0; n < numberOfColumns; n++)
                    {
                        try
                        {
                            // Columns past the fifth and null cells receive q().
                            secao.SetCellText(numeroLinha, firstColumnNumber + n, (n < ColunasResultado) ? (linhaTabela.Cells[n] ?? Resources.Strings.q()) : Resources.Strings.q());
                        }
                        catch
                        {
                        }
                    }
                }
                // Column-header and section rows are fully styled inside the switch and skip the
                // rest of the iteration; data rows fall through to the styling below.
                switch (linhaTabela.Type)
                {
                    case TipoLinha.Colunas:
                        for (int coluna = 0; coluna < numberOfColumns; coluna++)
                        {
                            AplicarEstilo(secao, numeroLinha, firstColumnNumber + coluna, true, false, color2, color, (coluna == 0 || colunaUnica) ? HorizontalAlignmentStyle.Left : HorizontalAlignmentStyle.Center);
                        }
                        continue;
                    case TipoLinha.Secao:
                        for (int coluna = 0; coluna < numberOfColumns; coluna++)
                        {
                            AplicarEstilo(secao, numeroLinha, firstColumnNumber + coluna, true, false, color, color4, HorizontalAlignmentStyle.Left);
                        }
                        try
                        {
                            secao.MergeCells(new TableMergedCell(numeroLinha, firstColumnNumber, numeroLinha, firstColumnNumber + numberOfColumns - 1));
                        }
                        catch
                        {
                        }
                        continue;
                    case TipoLinha.Assinatura:
                        for (int coluna = 0; coluna < numberOfColumns; coluna++)
                        {
                            AplicarEstilo(secao, numeroLinha, firstColumnNumber + coluna, false, true, color6, color2, HorizontalAlignmentStyle.Right);
                        }
                        try
                        {
                            secao.MergeCells(new TableMergedCell(numeroLinha, firstColumnNumber, numeroLinha, firstColumnNumber + numberOfColumns - 1));
                        }
                        catch
                        {
                        }
                        continue;
                }
                // Highlighted rows get the color5 background, all other data rows color2.
                Autodesk.Revit.DB.Color color7 = linhaTabela.IsHighlighted ? color5 : color2;
                if (colunaUnica)
                {
                    // In single-column mode the whole text takes the Background colour when one is
                    // set, and is bold when the row is highlighted or coloured.
                    AplicarEstilo(secao, numeroLinha, firstColumnNumber, linhaTabela.IsHighlighted || linhaTabela.Background != null, false, linhaTabela.Background ?? color3, color7, HorizontalAlignmentStyle.Left);
                    continue;
                }
                for (int coluna = 0; coluna < numberOfColumns; coluna++)
                {
                    // Only columns 1 to 3 take the Background colour and bold; the label and
                    // reference columns stay color3. For example, the velocity-check row from
                    // BuildRows shows the branch verdicts in vermeOk or vermeMal.
                    Autodesk.Revit.DB.Color corTexto = (coluna >= 1 && coluna <= 3 && linhaTabela.Background != null) ? linhaTabela.Background : color3;
                    AplicarEstilo(secao, numeroLinha, firstColumnNumber + coluna, linhaTabela.IsHighlighted || (coluna >= 1 && coluna <= 3 && linhaTabela.Background != null), false, corTexto, color7, (coluna == 0) ? HorizontalAlignmentStyle.Left : HorizontalAlignmentStyle.Center);
                }
            }
        }

        /// <summary>
        /// Returns the header section after trying progressively stronger steps while it has fewer
        /// than five columns: regenerate and refresh the schedule, then refresh the header and body
        /// sections, then insert columns. Each stage logs the table state. A section that is still
        /// narrow is returned anyway, and PreencherTabela switches to single-column mode; an
        /// exception is thrown only when the section is null.
        /// </summary>
        private TableSectionData ObterSecaoTabela(ViewSchedule tabela)
        {
            // The visible-field count is only logged and does not affect the result.
            int camposVisiveis = 0;
            ScheduleDefinition definition = tabela.Definition;
            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                try
                {
                    if (!definition.GetField(i).IsHidden)
                    {
                        camposVisiveis++;
                    }
                }
                catch
                {
                }
            }
            Log.Add(Resources.Strings.pq() + camposVisiveis.ToString() + Resources.Strings.F());
            RegistrarEstado(Resources.Strings.pR());
            if (ContarColunasTabela() < ColunasResultado)
            {
                try
                {
                    documento.Regenerate();
                }
                catch
                {
                }
                try
                {
                    tabela.RefreshData();
                }
                catch (Exception ex)
                {
                    Log.Add(Resources.Strings.pr() + ex.Message);
                }
                RegistrarEstado(Resources.Strings.pS());
            }
            if (ContarColunasTabela() < ColunasResultado)
            {
                try
                {
                    tabela.GetTableData().GetSectionData(SectionType.Header).RefreshData();
                }
                catch (Exception ex2)
                {
                    Log.Add(Resources.Strings.ps() + ex2.Message);
                }
                try
                {
                    tabela.GetTableData().GetSectionData(SectionType.Body).RefreshData();
                }
                catch
                {
                }
                RegistrarEstado(Resources.Strings.pT());
            }
            if (ContarColunasTabela() < ColunasResultado)
            {
                TableSectionData sectionData = tabela.GetTableData().GetSectionData(SectionType.Header);
                int tentativas = 0;
                // At most five insertions: tentativas++ < 5 passes for 0 to 4. A section with two
                // columns gets three inserts and stops on the column check.
                while (sectionData.NumberOfColumns < ColunasResultado && tentativas++ < 5)
                {
                    // Appends after the last column when possible, otherwise inserts before the
                    // first; if neither is allowed the loop gives up and logs.
                    int posicao = sectionData.LastColumnNumber + 1;
                    bool podeInserir = false;
                    try
                    {
                        podeInserir = sectionData.CanInsertColumn(posicao);
                    }
                    catch
                    {
                    }
                    if (!podeInserir)
                    {
                        try
                        {
                            posicao = sectionData.FirstColumnNumber;
                            podeInserir = sectionData.CanInsertColumn(posicao);
                        }
                        catch
                        {
                        }
                    }
                    if (!podeInserir)
                    {
                        Log.Add(Resources.Strings.pt());
                        break;
                    }
                    try
                    {
                        sectionData.InsertColumn(posicao);
                    }
                    catch (Exception ex3)
                    {
                        Log.Add(Resources.Strings.pU() + ex3.Message);
                        break;
                    }
                    // Re-read after each insert so NumberOfColumns and LastColumnNumber reflect
                    // the new column.
                    sectionData = tabela.GetTableData().GetSectionData(SectionType.Header);
                }
                RegistrarEstado(Resources.Strings.pu());
            }
            TableSectionData tableSectionData = tabela.GetTableData().GetSectionData(SectionType.Header);
            if (ReferenceEquals(tableSectionData, null))
            {
                throw new InvalidOperationException(Resources.Strings.pV());
            }
            return tableSectionData;

            // Logs the label with the header and body sizes as rows and columns, using -1 for a
            // missing section, or the exception message if reading fails; returns the label
            // unchanged.
            string RegistrarEstado(string texto)
            {
                try
                {
                    TableData tableData = tabela.GetTableData();
                    TableSectionData sectionData = tableData.GetSectionData(SectionType.Header);
                    TableSectionData sectionData2 = tableData.GetSectionData(SectionType.Body);
                    string text = texto + Resources.Strings.Qb() + (sectionData?.NumberOfRows ?? -1).ToString() + Resources.Strings.pG() + (sectionData?.NumberOfColumns ?? -1).ToString() + Resources.Strings.QC() + (sectionData2?.NumberOfRows ?? -1).ToString() + Resources.Strings.pG() + (sectionData2?.NumberOfColumns ?? -1).ToString() + Resources.Strings.Qc();
                    Log.Add(text);
                }
                catch (Exception ex)
                {
                    Log.Add(texto + Resources.Strings.QD() + ex.Message + Resources.Strings.dt());
                }
                return texto;
            }

            // Returns 0 when the table cannot be read, which counts as too few columns and lets
            // the next stage run.
            int ContarColunasTabela()
            {
                try
                {
                    return tabela.GetTableData().GetSectionData(SectionType.Header).NumberOfColumns;
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Acts only when the cell at (linha, coluna) lies in a merge spanning two or more columns
        /// (Right minus Left at least 1); it then sets a one-cell merge on each of the colunas
        /// cells. Only the first result or failure per builder is logged.
        /// </summary>
        private void DesfazerMesclagemLinha(TableSectionData secao, int linha, int coluna, int colunas)
        {
            try
            {
                TableMergedCell mergedCell = secao.GetMergedCell(linha, coluna);
                if (ReferenceEquals(mergedCell, null) || mergedCell.Right - mergedCell.Left < 1)
                {
                    return;
                }
                for (int i = 0; i < colunas; i++)
                {
                    secao.MergeCells(new TableMergedCell(linha, coluna + i, linha, coluna + i));
                }
                TableMergedCell mergedCell2 = secao.GetMergedCell(linha, coluna);
                if (!dumpLinhaTipoColunasApos)
                {
                    Log.Add(Resources.Strings.pv() + linha.ToString() + Resources.Strings.pW() + mergedCell.Left.ToString() + Resources.Strings.pw() + mergedCell.Right.ToString() + Resources.Strings.pX() + mergedCell2.Left.ToString() + Resources.Strings.pw() + mergedCell2.Right.ToString() + Resources.Strings.F());
                    dumpLinhaTipoColunasApos = true;
                }
            }
            catch (Exception ex)
            {
                if (!dumpLinhaTipoColunasApos)
                {
                    Log.Add(Resources.Strings.px() + ex.Message);
                    dumpLinhaTipoColunasApos = true;
                }
            }
        }

        /// <summary>
        /// Builds the single-column text: a fixed pY() text for the column header, the first cell
        /// for section and signature rows. A data row gives its label, QA(), then the branch cells
        /// prefixed py() and pZ(), the value, and the reference after es(), leaving out placeholder
        /// cells. If only the value is set, it appears without the pz() separator, which is added
        /// only after a branch value.
        /// </summary>
        private static string TextoLinhaUnica(ScheduleRow linha)
        {
            switch (linha.Type)
            {
                case TipoLinha.Colunas:
                    return Resources.Strings.pY();
                case TipoLinha.Secao:
                case TipoLinha.Assinatura:
                    return linha.Cells[0];
                default:
                    {
                        List<string> list = new List<string>();
                        if (linha.Cells[1] != Resources.Strings.Dt())
                        {
                            list.Add(Resources.Strings.py() + linha.Cells[1]);
                        }
                        if (linha.Cells[2] != Resources.Strings.Dt())
                        {
                            list.Add(Resources.Strings.pZ() + linha.Cells[2]);
                        }
                        if (linha.Cells[3] != Resources.Strings.Dt())
                        {
                            list.Add(((list.Count > 0) ? Resources.Strings.pz() : Resources.Strings.q()) + linha.Cells[3]);
                        }
                        string text = (linha.Cells[4] != Resources.Strings.Dt()) ? Resources.Strings.es() + linha.Cells[4] : Resources.Strings.q();
                        return linha.Cells[0] + Resources.Strings.QA() + string.Join(Resources.Strings.Qa(), list) + text;
                    }
            }
        }

        /// <summary>
        /// All five override options are enabled so the values set below take effect on the cell;
        /// on failure the cell keeps its previous style and only the first failure is logged.
        /// </summary>
        private void AplicarEstilo(TableSectionData secao, int linha, int coluna, bool negrito, bool italico, Autodesk.Revit.DB.Color corTexto, Autodesk.Revit.DB.Color corFundo, HorizontalAlignmentStyle alinhamento)
        {
            try
            {
                TableCellStyle estilo = secao.GetTableCellStyle(linha, coluna);
                TableCellStyleOverrideOptions opcoes = estilo.GetCellStyleOverrideOptions();
                opcoes.Bold = true;
                opcoes.Italics = true;
                opcoes.FontColor = true;
                opcoes.BackgroundColor = true;
                opcoes.HorizontalAlignment = true;
                estilo.SetCellStyleOverrideOptions(opcoes);
                estilo.IsFontBold = negrito;
                estilo.IsFontItalic = italico;
                estilo.TextColor = corTexto;
                estilo.BackgroundColor = corFundo;
                estilo.FontHorizontalAlignment = alinhamento;
                secao.SetCellStyle(linha, coluna, estilo);
            }
            catch (Exception ex)
            {
                if (!falhaEstiloRegistrada)
                {
                    Log.Add(Resources.Strings.QB() + ex.Message);
                    falhaEstiloRegistrada = true;
                }
            }
        }

        /// <summary>
        /// Formats with JS() under Cultura; BuildRows uses it for friction factor and unit head
        /// loss.
        /// </summary>
        internal static string FormatDecimal(double valor)
        {
            return valor.ToString(Resources.Strings.JS(), Cultura);
        }

        /// <summary>
        /// Cells holds one entry per result column in column order; a null Background means the
        /// row's value columns are not coloured.
        /// </summary>
        internal sealed class ScheduleRow
        {
            public TipoLinha Type;
            public string[] Cells;
            public bool IsHighlighted;
            public Autodesk.Revit.DB.Color Background;
        }

        /// <summary>
        /// The row kind chooses styling and merging in PreencherTabela and the text built by
        /// TextoLinhaUnica.
        /// </summary>
        internal enum TipoLinha
        {
            Colunas = 0,
            Secao = 1,
            Dado = 2,
            Assinatura = 3,
        }
    }
}
