using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace Analysis;

internal static partial class CommandDispatch
{
    // ---- parâmetros filtráveis em comum às categorias ----
    private static List<(ElementId, string)> GetFilterableParameters(Document ae, ICollection<ElementId> af)
    {
        DocumentElementPairer ag = new DocumentElementPairer();
        ag.document = ae;
        return ParameterFilterUtilities.GetFilterableParametersInCommon(ag.document, af)
            .Where<ElementId>(DelegateCache.Instance.IsPositiveBuiltInId)
            .Select<ElementId, (ElementId, string)>(ag.PairIdWithName)
            .ToList();
    }

    // Primeiro parâmetro encontrado numa instância ou no seu tipo (até 3000 elementos).
    private static Parameter? FindMatchingParameter(Document ae, ICollection<ElementId> af, ElementId ag)
    {
        SharedParameterResolver ah = new SharedParameterResolver();
        ah.parameterId = ag;
        ah.document = ae;
        List<BuiltInCategory> ai = af.Select<ElementId, BuiltInCategory>(DelegateCache.Instance.ElementIdAsCategory).ToList();
        Func<Element, Parameter?> aj = ah.ResolveParameter;
        int ak = 0;
        foreach (Element al in new FilteredElementCollector(ah.document).WherePasses(new ElementMulticategoryFilter(ai)).WhereElementIsNotElementType())
        {
            // The scan stops after 3000 instances; if none of them carries the parameter the
            // result is null.
            if (++ak > 3000) break;
            Parameter? am = aj(al);
            if (am != null) return am;
            // When the instance lacks the parameter, its type is checked before moving to the next
            // instance.
            Element? an = ah.document.GetElement(al.GetTypeId());
            if (an != null && (am = aj(an)) != null) return am;
        }
        return null;
    }

    // ---- normalizar/validar a condição ----
    private static FilterRuleEntry BuildParameterFilterRule(Document ae, ICollection<ElementId> af, List<(ElementId, string)> filt, Dictionary<string, object?> ag)
    {
        ParameterNameMatcher ah = new ParameterNameMatcher();
        foreach (string @as in ag.Keys)
        {
            // Only three keys are accepted; any other key throws with its name.
            if (@as != Resources.Strings.cbC() && @as != Resources.Strings.cbc() && @as != Resources.Strings.CxJ())
                throw new AssistantException((Resources.Strings.cbk() + @as) + Resources.Strings.up());
        }
        string? ai = ag.ContainsKey(Resources.Strings.cbC()) ? ag[Resources.Strings.cbC()] as string : null;
        // The parameter name must be non-blank and at most 200 characters.
        if (string.IsNullOrWhiteSpace(ai) || ai.Length > 200)
            throw new AssistantException(Resources.Strings.cbL());
        string aj = TextUtils.ClassifyCategory((ag.ContainsKey(Resources.Strings.cbc()) ? ag[Resources.Strings.cbc()] as string : null))
            ?? throw new AssistantException(Resources.Strings.cbl() + Truncate(ai, 60) + Resources.Strings.cbM() + string.Join(Resources.Strings.dr(), TextUtils.KnownStates) + Resources.Strings.F());
        if (!ag.ContainsKey(Resources.Strings.CxJ()) || ag[Resources.Strings.CxJ()] == null) throw new AssistantException(Resources.Strings.cbm() + Truncate(ai, 60) + Resources.Strings.cbN());
        object? ak = ag[Resources.Strings.CxJ()];
        ah.targetName = Helpers.NormalizeText(ai);
        List<(ElementId, string)> am = filt.Where<(ElementId, string)>(ah.MatchesNameOrBuiltIn).ToList();
        if (am.Count == 0)
            throw new AssistantException(Resources.Strings.qI() + Truncate(ai, 60) + Resources.Strings.cbn() + JoinLimited(filt.Select<(ElementId, string), string>(DelegateCache.Instance.DescribeBoolRow).Distinct().OrderBy<string, string>(DelegateCache.Instance.PassThroughText, StringComparer.CurrentCultureIgnoreCase), 60));
        // When several filterable parameters match the name, the first one is used.
        var (auo, amo) = am[0];
        Parameter? an = FindMatchingParameter(ae, af, auo);
        // Storage type comes from a parameter actually found on an element; failing that, a
        // negative id is treated as built-in and asked of the document, and anything else gets
        // None, which the default case rejects.
        StorageType ao = an != null ? an.StorageType : (auo.Value < 0L ? ae.get_TypeOfStorage((BuiltInParameter)auo.Value) : StorageType.None);
        string ap = ao.ToString();
        // Rejects operators that do not suit the storage type before any rule is built.
        if (!TextUtils.StatusMatches(aj, ap))
            throw new AssistantException(Resources.Strings.cbO() + aj + Resources.Strings.cbo() + amo + Resources.Strings.aMP() + ap + Resources.Strings.Lt());
        FilterRuleEntry aq = new FilterRuleEntry { Field = amo, Operator = aj, ParameterId = auo };

        switch (ao)
        {
            case StorageType.String:
            {
                // Doubles and decimals are formatted with the invariant culture, so 1.5 never
                // becomes "1,5" under a comma-decimal culture.
                string at = Convert.ToString(ak is double au ? au.ToString(CultureInfo.InvariantCulture) : (ak is decimal av ? av.ToString(CultureInfo.InvariantCulture) : ak), CultureInfo.InvariantCulture)?.Trim() ?? Resources.Strings.q();
                if (at.Length == 0 || at.Length > 200) throw new AssistantException((Resources.Strings.cbP() + aq.Field) + Resources.Strings.up());
                aq.Value = Resources.Strings.aMC() + at + Resources.Strings.aMC();
                // Any operator not matched earlier falls through to the less-than rule.
                aq.Rule = aj == Resources.Strings.cbp() ? ParameterFilterRuleFactory.CreateEqualsRule(auo, at)
                    : aj == Resources.Strings.cbQ() ? ParameterFilterRuleFactory.CreateNotEqualsRule(auo, at)
                    : aj == Resources.Strings.cbq() ? ParameterFilterRuleFactory.CreateContainsRule(auo, at)
                    : aj == Resources.Strings.cbR() ? ParameterFilterRuleFactory.CreateBeginsWithRule(auo, at)
                    : aj == Resources.Strings.cbr() ? ParameterFilterRuleFactory.CreateGreaterRule(auo, at)
                    : ParameterFilterRuleFactory.CreateLessRule(auo, at);
                break;
            }
            case StorageType.Integer:
            {
                bool aw = false;
                // If reading the data type throws, the parameter is treated as a plain integer,
                // not yes/no.
                try { aw = an != null && an.Definition.GetDataType() == SpecTypeId.Boolean.YesNo; } catch { }
                int ax;
                if (aw)
                {
                    int? ay = Helpers.ParseBooleanFlag(ak);
                    if (!ay.HasValue) throw new AssistantException((Resources.Strings.RB() + aq.Field) + Resources.Strings.cbS());
                    ax = ay.Value;
                    aq.Value = ax == 1 ? Resources.Strings.JD() : Resources.Strings.Jc();
                }
                else
                {
                    double? az = Helpers.ParseNumber(ak);
                    // Accepts only whole numbers within ±int.MaxValue, so 3.0 becomes 3 while 2.5
                    // or 3e10 is rejected before the cast.
                    if (!(az.HasValue && az == Math.Floor(az.Value) && Math.Abs(az.Value) <= int.MaxValue))
                        throw new AssistantException((Resources.Strings.RB() + aq.Field) + Resources.Strings.cbs());
                    ax = (int)az.Value;
                    aq.Value = ax.ToString(CultureInfo.InvariantCulture);
                }
                aq.Rule = aj == Resources.Strings.cbp() ? ParameterFilterRuleFactory.CreateEqualsRule(auo, ax)
                    : aj == Resources.Strings.cbQ() ? ParameterFilterRuleFactory.CreateNotEqualsRule(auo, ax)
                    : aj == Resources.Strings.cbr() ? ParameterFilterRuleFactory.CreateGreaterRule(auo, ax)
                    : ParameterFilterRuleFactory.CreateLessRule(auo, ax);
                break;
            }
            case StorageType.Double:
            {
                // Doubles need a concrete parameter because its definition supplies the unit spec.
                if (an == null) throw new AssistantException((Resources.Strings.cbT() + aq.Field) + Resources.Strings.cbt());
                double? ba = Helpers.ParseNumber(ak);
                if (!ba.HasValue) throw new AssistantException((Resources.Strings.RB() + aq.Field) + Resources.Strings.cbU());
                // Without a measurable spec the value is used as typed, with a fixed tolerance of
                // 1e-06.
                double bb = ba.Value, bc = 1e-06;
                ForgeTypeId? bd = null;
                try { bd = an.Definition.GetDataType(); } catch { }
                if (bd != null && UnitUtils.IsMeasurableSpec(bd))
                {
                    ForgeTypeId be = ae.GetUnits().GetFormatOptions(bd!).GetUnitTypeId();
                    // The typed value is read in the document's display unit and converted to
                    // internal units, so 100 with millimetres becomes about 0.328 feet.
                    bb = UnitUtils.ConvertToInternalUnits(ba.Value, be);
                    // Tolerance is one thousandth of the display unit in internal units, floored
                    // at 1e-09; with millimetres as the display unit this is 0.001 / 304.8 ≈
                    // 3.3e-06 feet.
                    bc = Math.Max(1e-09, Math.Abs(UnitUtils.ConvertToInternalUnits(0.001, be)));
                    try { aq.Label = LabelUtils.GetLabelForUnit(be); } catch { }
                }
                aq.Value = ba.Value.ToString(Resources.Strings.Ly(), InvariantCulture) + (aq.Label != null ? Resources.Strings.es() + aq.Label : Resources.Strings.q());
                aq.Rule = aj == Resources.Strings.cbp() ? ParameterFilterRuleFactory.CreateEqualsRule(auo, bb, bc)
                    : aj == Resources.Strings.cbQ() ? ParameterFilterRuleFactory.CreateNotEqualsRule(auo, bb, bc)
                    : aj == Resources.Strings.cbr() ? ParameterFilterRuleFactory.CreateGreaterRule(auo, bb, bc)
                    : ParameterFilterRuleFactory.CreateLessRule(auo, bb, bc);
                break;
            }
            case StorageType.ElementId:
            {
                // A value that is not a string becomes empty and is rejected.
                string bh = ((ak as string) ?? Resources.Strings.q()).Trim();
                if (bh.Length == 0) throw new AssistantException((Resources.Strings.RB() + aq.Field) + Resources.Strings.cbu());
                ElementId? bi = FindElementIdByName(ae, an, bh);
                if (bi == null) throw new AssistantException(Resources.Strings.cbV() + Truncate(bh, 60) + Resources.Strings.BDQ() + aq.Field + Resources.Strings.cbv());
                string bj = ae.GetElement(bi)?.Name ?? bh;
                aq.Value = Resources.Strings.aMC() + Truncate(bj, 80) + Resources.Strings.aMC();
                aq.Rule = aj == Resources.Strings.cbp() ? ParameterFilterRuleFactory.CreateEqualsRule(auo, bi)
                    : ParameterFilterRuleFactory.CreateNotEqualsRule(auo, bi);
                break;
            }
            default:
                throw new AssistantException((Resources.Strings.RB() + aq.Field) + Resources.Strings.cbW());
        }
        return aq;
    }

    // Procura pelo nome entre elementos do tipo já referenciado pelo parâmetro, sistemas de tubulação e níveis.
    private static ElementId? FindElementIdByName(Document ae, Parameter? af, string ag)
    {
        NamedElementFilter ah = new NamedElementFilter();
        List<Type> ai = new();
        try
        {
            // The element type of the parameter's current value is searched first, then piping
            // system types, then levels; Distinct drops a repeated class.
            ElementId? aj = af?.AsElementId();
            Element? ak = aj != null && aj != ElementId.InvalidElementId ? ae.GetElement(aj) : null;
            if (ak != null) ai.Add(ak.GetType());
        }
        catch { }
        ai.Add(typeof(PipingSystemType));
        ai.Add(typeof(Level));
        ah.elementName = Helpers.NormalizeText(ag);
        foreach (Type am in ai.Distinct())
        {
            List<Element> an;
            // A class the collector refuses is skipped instead of failing the search.
            try { an = new FilteredElementCollector(ae).OfClass(am).ToList(); }
            catch { continue; }
            Element? ao = an.FirstOrDefault<Element>(ah.MatchesElementName);
            if (ao != null) return ao.Id;
        }
        return null;
    }

    // ---- ler o 'override' ----
    private static Color ParseColor(string ae, string af)
    {
        int[]? ag = TextUtils.ParseRgbColor(ae) ?? throw new AssistantException(Resources.Strings.cbw() + af + Resources.Strings.BJV() + Truncate(ae, 30) + Resources.Strings.cbX());
        return new Color((byte)ag[0], (byte)ag[1], (byte)ag[2]);
    }

    private static ColorFilterSpec ParseOverrideSettings(Dictionary<string, object?> ae)
    {
        ColorFilterSpec af = new();
        // A missing or null override entry yields an empty spec, so nothing is overridden.
        if (!ae.ContainsKey(Resources.Strings.cbG()) || ae[Resources.Strings.cbG()] == null)
            return af;
        if (ae[Resources.Strings.cbG()] is not Dictionary<string, object?> ag) throw new AssistantException(Resources.Strings.cbx());
        ValidateKeys(ag, new[] { Resources.Strings.cBs(), Resources.Strings.cBt(), Resources.Strings.cBu(), Resources.Strings.cBv(), Resources.Strings.cBw(), Resources.Strings.cBx() });
        string? ah;
        if ((ah = ReadOptionalString2(ag, Resources.Strings.cBs())) != null) { af.ForegroundColor = ParseColor(ah, Resources.Strings.cBs()); af.Values.Add(Resources.Strings.cbY() + ah); }
        if ((ah = ReadOptionalString2(ag, Resources.Strings.cBt())) != null) { af.BackgroundColor = ParseColor(ah, Resources.Strings.cBt()); af.Values.Add(Resources.Strings.cby() + ah); }
        if ((ah = ReadOptionalString2(ag, Resources.Strings.cBu())) != null) { af.TextColor = ParseColor(ah, Resources.Strings.cBu()); af.Values.Add(Resources.Strings.cbZ() + ah); }
        // Priority must lie between 1 and 16.
        if (ag.ContainsKey(Resources.Strings.cBv()) && ag[Resources.Strings.cBv()] != null) { af.Priority = (int)ReadOptionalLong(ag, Resources.Strings.cBv(), null, 1, 16)!.Value; af.Values.Add(Resources.Strings.cbz() + af.Priority); }
        if (ag.ContainsKey(Resources.Strings.cBw()) && ag[Resources.Strings.cBw()] != null) { af.IsVisible = ReadOptionalBool(ag, Resources.Strings.cBw(), true); af.Values.Add(af.IsVisible.Value ? Resources.Strings.cCa() : Resources.Strings.cCA()); }
        // Only a true bold flag adds a line to the summary.
        if (ag.ContainsKey(Resources.Strings.cBx()) && ag[Resources.Strings.cBx()] != null) { af.IsBold = ReadOptionalBool(ag, Resources.Strings.cBx(), false); if (af.IsBold.Value) af.Values.Add(Resources.Strings.cCB()); }
        return af;
    }

    // ---- vista que recebe os overrides: o modelo de vista, quando este controla os filtros ----
    private static View? ResolveOverrideView(Document ae, View? af, bool ag, out string? ah)
    {
        ah = null;
        // Templates and schedules cannot receive filter overrides here.
        if (af == null || af.IsTemplate || af is ViewSchedule) throw new AssistantException(Resources.Strings.cCb());
        bool ai;
        try { ai = af.AreGraphicsOverridesAllowed(); } catch { ai = false; }
        if (!ai) throw new AssistantException((Resources.Strings.cCC() + af.Name) + Resources.Strings.cCc());
        // Without a template, or when the template leaves filter management uncontrolled, the view
        // itself is edited.
        if (af.ViewTemplateId == ElementId.InvalidElementId) return af;
        // A template id that does not resolve to a view falls back to the view itself.
        if (ae.GetElement(af.ViewTemplateId) is not View aj) return af;
        if (aj.GetNonControlledTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS)))
            return af; // gestão de filtros não controlada → edição direta ok
        // When the template controls filters, edits go to the template only if the caller allows
        // it; otherwise this throws.
        if (!ag) throw new AssistantException((((Resources.Strings.cCD() + aj.Name) + Resources.Strings.cCd()) + aj.Name) + Resources.Strings.cCE());
        // The notice tells the caller that every view using this template is affected.
        ah = ((Resources.Strings.cCe() + aj.Name) + Resources.Strings.cCF());
        return aj;
    }

    private static void ApplyFilterOverrides(Document ae, View af, ElementId ag, ColorFilterSpec ah)
    {
        // The filter is added first so that reading and setting its overrides below operate on a
        // filter already on the view.
        if (!af.GetFilters().Contains(ag)) af.AddFilter(ag);
        // Starting from the existing overrides keeps every setting this spec leaves unset.
        OverrideGraphicSettings ai = af.GetFilterOverrides(ag) ?? new OverrideGraphicSettings();
        // The solid fill pattern is looked up only when a surface or cut colour is set; if none is
        // found, only the colour is changed.
        ElementId aj = (ah.BackgroundColor != null || ah.TextColor != null) ? FindSolidFillPatternId(ae) : ElementId.InvalidElementId;
        if (ah.ForegroundColor != null) ai.SetProjectionLineColor(ah.ForegroundColor);
        if (ah.BackgroundColor != null)
        {
            ai.SetSurfaceForegroundPatternColor(ah.BackgroundColor);
            if (aj != ElementId.InvalidElementId) ai.SetSurfaceForegroundPatternId(aj);
            ai.SetSurfaceForegroundPatternVisible(true);
        }
        if (ah.TextColor != null)
        {
            ai.SetCutForegroundPatternColor(ah.TextColor);
            if (aj != ElementId.InvalidElementId) ai.SetCutForegroundPatternId(aj);
            ai.SetCutForegroundPatternVisible(true);
        }
        // The 1–16 value read as priority is applied as the projection line weight.
        if (ah.Priority.HasValue) ai.SetProjectionLineWeight(ah.Priority.Value);
        // The bold flag is applied as halftone.
        if (ah.IsBold.HasValue) ai.SetHalftone(ah.IsBold.Value);
        af.SetFilterOverrides(ag, ai);
        // Visibility is set separately, after the graphic overrides are stored.
        if (ah.IsVisible.HasValue) af.SetFilterVisibility(ag, ah.IsVisible.Value);
    }

    private static string JoinElementNames(Document ae, ICollection<ElementId> af)
    {
        CategoryNameResolver ag = new CategoryNameResolver();
        ag.document = ae;
        return string.Join(Resources.Strings.dr(), af.Select<ElementId, string>(ag.ResolveCategoryName));
    }

    // ---- listar os filtros do documento e os da vista ativa ----
    private static object ListParameterFilters(UIDocument ae, Document af, Dictionary<string, object?> ag)
    {
        ParameterFilterRowBuilder ah = new ParameterFilterRowBuilder();
        ah.document = af;
        ValidateKeys(ag, Array.Empty<string>());
        List<ParameterFilterElement> ai = new FilteredElementCollector(ah.document).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
            .OrderBy<ParameterFilterElement, string>(DelegateCache.Instance.FilterElementName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Only the first 300 filters are described, but the count reports the full total.
        object[] aj = ai.Take(300).Select<ParameterFilterElement, object>(ah.DescribeParameterFilter).ToArray();
        Dictionary<string, object> ak = ToDictionary(new object[] { Resources.Strings.aum(), ai.Count, Resources.Strings.cCf(), aj });
        View? al = ae.ActiveView;
        try
        {
            FilterOverrideRowBuilder am = new FilterOverrideRowBuilder();
            am.parameterRows = ah;
            am.view = al;
            string? an = null;
            // Same rule as ResolveOverrideView: when the template controls filters, the rows are
            // read from the template, while the reported name stays the active view's.
            if (al != null && al.ViewTemplateId != ElementId.InvalidElementId && am.parameterRows.document.GetElement(al.ViewTemplateId) is View ao && !ao.GetNonControlledTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS)))
            {
                am.view = ao;
                an = Resources.Strings.cCG() + ao.Name + Resources.Strings.up();
            }
            if (am.view != null && am.view.AreGraphicsOverridesAllowed())
            {
                // am.view is non-null only when al is, since it is al or al's template.
                ak[Resources.Strings.CzH()] = al!.Name;
                if (an != null) ak[Resources.Strings.cCg()] = an;
                ak[Resources.Strings.cCH()] = am.view.GetFilters().Select<ElementId, object>(am.DescribeFilterOverrideRow).ToArray();
            }
            else
            {
                ak[Resources.Strings.CzH()] = (al?.Name ?? Resources.Strings.Ke()) + Resources.Strings.cCh();
            }
        }
        catch (Exception ap)
        {
            // A failure while reading the view is returned in the result, so the document's filter
            // list is still returned.
            ak[Resources.Strings.cCI()] = Truncate(ap.Message, 200);
        }
        return ak;
    }

    // Até 'max' nomes, separados; quando há mais, termina com reticências.
    private static string JoinLimited(IEnumerable<string> names, int max)
    {
        List<string> list = names.ToList();
        return string.Join(Resources.Strings.dr(), list.Take(max)) + (list.Count > max ? Resources.Strings.abg() : Resources.Strings.q());
    }
}
