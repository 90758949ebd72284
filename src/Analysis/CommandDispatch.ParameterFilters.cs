/*
 * Turns loosely typed condition and override dictionaries into Revit view-filter rules and graphic
 * overrides, and lists the document's parameter filters. GetFilterableParameters supplies the
 * id/name pairs that BuildParameterFilterRule matches a requested parameter name against.
 * BuildParameterFilterRule then samples a real element through FindMatchingParameter to learn the
 * storage type, parses the value for that type, and returns a FilterRuleEntry holding both a
 * display value and the Revit rule. ParseOverrideSettings produces a ColorFilterSpec,
 * ResolveOverrideView picks the view or its controlling template, and ApplyFilterOverrides writes
 * the spec to that view. Bad input is reported by throwing AssistantException with messages built
 * from resource strings.
 */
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
    private static List<(ElementId, string)> GetFilterableParameters(Document document, ICollection<ElementId> categoryIds)
    {
        // The pairer carries the document so its PairIdWithName method can be passed as a Select
        // delegate. The ids Revit reports as filterable for every given category are narrowed by a
        // cached predicate, and each remaining id is paired with a name.
        DocumentElementPairer pairer = new DocumentElementPairer();
        pairer.document = document;
        return ParameterFilterUtilities.GetFilterableParametersInCommon(pairer.document, categoryIds)
            .Where<ElementId>(DelegateCache.Instance.IsPositiveBuiltInId)
            .Select<ElementId, (ElementId, string)>(pairer.PairIdWithName)
            .ToList();
    }

    // Primeiro parâmetro encontrado numa instância ou no seu tipo (até 3000 elementos).
    private static Parameter? FindMatchingParameter(Document document, ICollection<ElementId> categoryIds, ElementId parameterId)
    {
        // The resolver holds the target id and document so ResolveParameter can serve as the
        // per-element reader below.
        SharedParameterResolver resolver = new SharedParameterResolver();
        resolver.parameterId = parameterId;
        resolver.document = document;
        // The multicategory filter takes BuiltInCategory values, so each category id is converted
        // through a cached delegate.
        List<BuiltInCategory> categories = categoryIds.Select<ElementId, BuiltInCategory>(DelegateCache.Instance.ElementIdAsCategory).ToList();
        Func<Element, Parameter?> readParameter = resolver.ResolveParameter;
        int scanned = 0;
        foreach (Element element in new FilteredElementCollector(resolver.document).WherePasses(new ElementMulticategoryFilter(categories)).WhereElementIsNotElementType())
        {
            // Pre-increment means the 3001st instance ends the loop before it is read, so at most
            // 3000 instances and their types are examined; null is returned when none of them
            // carries the parameter.
            if (++scanned > 3000) break;
            Parameter? parameter = readParameter(element);
            if (parameter != null) return parameter;
            // Type parameters live on the element type, so when an instance lacks the parameter
            // its type is checked before moving to the next instance.
            Element? elementType = resolver.document.GetElement(element.GetTypeId());
            if (elementType != null && (parameter = readParameter(elementType)) != null) return parameter;
        }
        return null;
    }

    // ---- normalizar/validar a condição ----
    private static FilterRuleEntry BuildParameterFilterRule(Document document, ICollection<ElementId> categoryIds, List<(ElementId, string)> filt, Dictionary<string, object?> condition)
    {
        ParameterNameMatcher matcher = new ParameterNameMatcher();
        // Any key other than the three recognised ones is rejected with its name in the message,
        // so a misspelt key fails instead of being ignored.
        foreach (string key in condition.Keys)
        {
            if (key != Resources.Strings.cbC() && key != Resources.Strings.cbc() && key != Resources.Strings.CxJ())
                throw new AssistantException((Resources.Strings.cbk() + key) + Resources.Strings.up());
        }
        string? parameterName = condition.ContainsKey(Resources.Strings.cbC()) ? condition[Resources.Strings.cbC()] as string : null;
        // A missing key, a non-string value, whitespace only, or a name longer than 200 characters
        // all end here with the same error.
        if (string.IsNullOrWhiteSpace(parameterName) || parameterName.Length > 200)
            throw new AssistantException(Resources.Strings.cbL());
        // The raw operator text is mapped by TextUtils.ClassifyCategory; a null result means it is
        // not recognised, and the error lists TextUtils.KnownStates as the choices.
        string operatorName = TextUtils.ClassifyCategory((condition.ContainsKey(Resources.Strings.cbc()) ? condition[Resources.Strings.cbc()] as string : null))
            ?? throw new AssistantException(Resources.Strings.cbl() + Truncate(parameterName, 60) + Resources.Strings.cbM() + string.Join(Resources.Strings.dr(), TextUtils.KnownStates) + Resources.Strings.F());
        // The value must be present and non-null here; whether its type fits is only checked
        // later, once the storage type is known.
        if (!condition.ContainsKey(Resources.Strings.CxJ()) || condition[Resources.Strings.CxJ()] == null) throw new AssistantException(Resources.Strings.cbm() + Truncate(parameterName, 60) + Resources.Strings.cbN());
        object? value = condition[Resources.Strings.CxJ()];
        matcher.targetName = Helpers.NormalizeText(parameterName);
        // The name is normalised once and compared against every filterable pair; when several
        // match, the first in GetFilterableParameters order is used.
        List<(ElementId, string)> matches = filt.Where<(ElementId, string)>(matcher.MatchesNameOrBuiltIn).ToList();
        if (matches.Count == 0)
            throw new AssistantException(Resources.Strings.qI() + Truncate(parameterName, 60) + Resources.Strings.cbn() + JoinLimited(filt.Select<(ElementId, string), string>(DelegateCache.Instance.DescribeBoolRow).Distinct().OrderBy<string, string>(DelegateCache.Instance.PassThroughText, StringComparer.CurrentCultureIgnoreCase), 60));
        var (parameterId, fieldName) = matches[0];
        Parameter? parameter = FindMatchingParameter(document, categoryIds, parameterId);
        // The storage type comes from the sampled parameter when one was found. Otherwise a
        // negative id is treated as a built-in parameter and the document is asked for its
        // storage, and any other id gets StorageType.None, which reaches the default case and
        // throws.
        StorageType storageType = parameter != null ? parameter.StorageType : (parameterId.Value < 0L ? document.get_TypeOfStorage((BuiltInParameter)parameterId.Value) : StorageType.None);
        string storageName = storageType.ToString();
        // The operator is checked against the storage type name before any value is parsed, so an
        // operator the type does not support fails early.
        if (!TextUtils.StatusMatches(operatorName, storageName))
            throw new AssistantException(Resources.Strings.cbO() + operatorName + Resources.Strings.cbo() + fieldName + Resources.Strings.aMP() + storageName + Resources.Strings.Lt());
        FilterRuleEntry entry = new FilterRuleEntry { Field = fieldName, Operator = operatorName, ParameterId = parameterId };

        switch (storageType)
        {
            case StorageType.String:
            {
                // Doubles and decimals are formatted with the invariant culture, so 2.5 becomes
                // "2.5" whatever the system locale. Other values go through Convert.ToString and
                // are trimmed, and null becomes the fallback resource string.
                string text = Convert.ToString(value is double doubleValue ? doubleValue.ToString(CultureInfo.InvariantCulture) : (value is decimal decimalValue ? decimalValue.ToString(CultureInfo.InvariantCulture) : value), CultureInfo.InvariantCulture)?.Trim() ?? Resources.Strings.q();
                if (text.Length == 0 || text.Length > 200) throw new AssistantException((Resources.Strings.cbP() + entry.Field) + Resources.Strings.up());
                // The display value wraps the text in the same resource string on both sides,
                // while the rule receives the unwrapped text.
                entry.Value = Resources.Strings.aMC() + text + Resources.Strings.aMC();
                // Each operator string is compared in turn; an operator that matches none of the
                // first five falls through to a less-than rule.
                entry.Rule = operatorName == Resources.Strings.cbp() ? ParameterFilterRuleFactory.CreateEqualsRule(parameterId, text)
                    : operatorName == Resources.Strings.cbQ() ? ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, text)
                    : operatorName == Resources.Strings.cbq() ? ParameterFilterRuleFactory.CreateContainsRule(parameterId, text)
                    : operatorName == Resources.Strings.cbR() ? ParameterFilterRuleFactory.CreateBeginsWithRule(parameterId, text)
                    : operatorName == Resources.Strings.cbr() ? ParameterFilterRuleFactory.CreateGreaterRule(parameterId, text)
                    : ParameterFilterRuleFactory.CreateLessRule(parameterId, text);
                break;
            }
            case StorageType.Integer:
            {
                bool isYesNo = false;
                // GetDataType can throw for some definitions; the exception is swallowed and the
                // parameter is then handled as a plain integer. Without a sampled parameter the
                // value is never treated as yes/no.
                try { isYesNo = parameter != null && parameter.Definition.GetDataType() == SpecTypeId.Boolean.YesNo; } catch { }
                int integer;
                if (isYesNo)
                {
                    // For yes/no parameters the value goes through ParseBooleanFlag; the display
                    // text uses one resource string for a flag of 1 and the other for any other
                    // flag.
                    int? flag = Helpers.ParseBooleanFlag(value);
                    if (!flag.HasValue) throw new AssistantException((Resources.Strings.RB() + entry.Field) + Resources.Strings.cbS());
                    integer = flag.Value;
                    entry.Value = integer == 1 ? Resources.Strings.JD() : Resources.Strings.Jc();
                }
                else
                {
                    double? number = Helpers.ParseNumber(value);
                    // Only whole numbers whose magnitude fits int.MaxValue pass. 2.5 fails because
                    // Math.Floor gives 2, and -2147483648 fails because its absolute value exceeds
                    // int.MaxValue.
                    if (!(number.HasValue && number == Math.Floor(number.Value) && Math.Abs(number.Value) <= int.MaxValue))
                        throw new AssistantException((Resources.Strings.RB() + entry.Field) + Resources.Strings.cbs());
                    integer = (int)number.Value;
                    entry.Value = integer.ToString(CultureInfo.InvariantCulture);
                }
                // Integers have four outcomes: equals, not-equals, greater, and less for every
                // other operator.
                entry.Rule = operatorName == Resources.Strings.cbp() ? ParameterFilterRuleFactory.CreateEqualsRule(parameterId, integer)
                    : operatorName == Resources.Strings.cbQ() ? ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, integer)
                    : operatorName == Resources.Strings.cbr() ? ParameterFilterRuleFactory.CreateGreaterRule(parameterId, integer)
                    : ParameterFilterRuleFactory.CreateLessRule(parameterId, integer);
                break;
            }
            case StorageType.Double:
            {
                // A double rule needs the parameter's definition to find its units, so a built-in
                // parameter with no sampled instance is rejected here.
                if (parameter == null) throw new AssistantException((Resources.Strings.cbT() + entry.Field) + Resources.Strings.cbt());
                double? number = Helpers.ParseNumber(value);
                if (!number.HasValue) throw new AssistantException((Resources.Strings.RB() + entry.Field) + Resources.Strings.cbU());
                // These defaults hold when the spec is not measurable: the number is used
                // unconverted and compared with a tolerance of 1e-06.
                double internalValue = number.Value, tolerance = 1e-06;
                ForgeTypeId? dataType = null;
                try { dataType = parameter.Definition.GetDataType(); } catch { }
                if (dataType != null && UnitUtils.IsMeasurableSpec(dataType))
                {
                    // The input is read as being in the document's display unit for this spec and
                    // converted to Revit internal units. The tolerance is 0.001 display units
                    // converted the same way, floored at 1e-09; for millimetres, 0.001 mm is about
                    // 3.28e-06 internal feet.
                    ForgeTypeId unitId = document.GetUnits().GetFormatOptions(dataType!).GetUnitTypeId();
                    internalValue = UnitUtils.ConvertToInternalUnits(number.Value, unitId);
                    tolerance = Math.Max(1e-09, Math.Abs(UnitUtils.ConvertToInternalUnits(0.001, unitId)));
                    // The unit label only decorates the display value; if it fails, Label stays
                    // null and the value is shown without it.
                    try { entry.Label = LabelUtils.GetLabelForUnit(unitId); } catch { }
                }
                // The display keeps the number as given, not the converted internal value.
                entry.Value = number.Value.ToString(Resources.Strings.Ly(), InvariantCulture) + (entry.Label != null ? Resources.Strings.es() + entry.Label : Resources.Strings.q());
                entry.Rule = operatorName == Resources.Strings.cbp() ? ParameterFilterRuleFactory.CreateEqualsRule(parameterId, internalValue, tolerance)
                    : operatorName == Resources.Strings.cbQ() ? ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, internalValue, tolerance)
                    : operatorName == Resources.Strings.cbr() ? ParameterFilterRuleFactory.CreateGreaterRule(parameterId, internalValue, tolerance)
                    : ParameterFilterRuleFactory.CreateLessRule(parameterId, internalValue, tolerance);
                break;
            }
            case StorageType.ElementId:
            {
                // Non-string values become empty and are rejected, so element references must be
                // given by name.
                string name = ((value as string) ?? Resources.Strings.q()).Trim();
                if (name.Length == 0) throw new AssistantException((Resources.Strings.RB() + entry.Field) + Resources.Strings.cbu());
                ElementId? elementId = FindElementIdByName(document, parameter, name);
                if (elementId == null) throw new AssistantException(Resources.Strings.cbV() + Truncate(name, 60) + Resources.Strings.BDQ() + entry.Field + Resources.Strings.cbv());
                // The display uses the found element's own name, falling back to the requested
                // text if the element cannot be fetched.
                string elementName = document.GetElement(elementId)?.Name ?? name;
                entry.Value = Resources.Strings.aMC() + Truncate(elementName, 80) + Resources.Strings.aMC();
                // Only the first operator gives an equals rule; every other operator that reaches
                // this case yields not-equals.
                entry.Rule = operatorName == Resources.Strings.cbp() ? ParameterFilterRuleFactory.CreateEqualsRule(parameterId, elementId)
                    : ParameterFilterRuleFactory.CreateNotEqualsRule(parameterId, elementId);
                break;
            }
            default:
                throw new AssistantException((Resources.Strings.RB() + entry.Field) + Resources.Strings.cbW());
        }
        return entry;
    }

    // Procura pelo nome entre elementos do tipo já referenciado pelo parâmetro, sistemas de tubulação e níveis.
    private static ElementId? FindElementIdByName(Document document, Parameter? parameter, string name)
    {
        // The filter holds the normalised name so MatchesElementName can be passed to
        // FirstOrDefault.
        NamedElementFilter filter = new NamedElementFilter();
        List<Type> types = new();
        // When the parameter already points at an element, that element's class is searched first.
        // Failures while reading it are ignored, and only the fixed classes remain.
        try
        {
            ElementId? currentId = parameter?.AsElementId();
            Element? current = currentId != null && currentId != ElementId.InvalidElementId ? document.GetElement(currentId) : null;
            if (current != null) types.Add(current.GetType());
        }
        catch { }
        // Piping system types and levels are always searched, after the referenced class. Distinct
        // keeps first occurrences, so for a level-valued parameter Level is searched once, ahead
        // of PipingSystemType.
        types.Add(typeof(PipingSystemType));
        types.Add(typeof(Level));
        filter.elementName = Helpers.NormalizeText(name);
        foreach (Type type in types.Distinct())
        {
            List<Element> elements;
            // A class the collector refuses throws and is skipped, so the search continues with
            // the next class.
            try { elements = new FilteredElementCollector(document).OfClass(type).ToList(); }
            catch { continue; }
            // The first element whose name matches is used, taken from the first class that has
            // any match.
            Element? match = elements.FirstOrDefault<Element>(filter.MatchesElementName);
            if (match != null) return match.Id;
        }
        return null;
    }

    // ---- ler o 'override' ----
    private static Color ParseColor(string text, string key)
    {
        // A null parse result throws, quoting the key and up to 30 characters of the text. The
        // first three entries are each cast to byte to build the Revit Color.
        int[]? rgb = TextUtils.ParseRgbColor(text) ?? throw new AssistantException(Resources.Strings.cbw() + key + Resources.Strings.BJV() + Truncate(text, 30) + Resources.Strings.cbX());
        return new Color((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]);
    }

    /// <summary>
    /// Reads the optional override dictionary from the arguments into a ColorFilterSpec. A missing
    /// or null entry yields an empty spec, and each field that is set also appends a readable
    /// description to spec.Values.
    /// </summary>
    private static ColorFilterSpec ParseOverrideSettings(Dictionary<string, object?> args)
    {
        ColorFilterSpec spec = new();
        if (!args.ContainsKey(Resources.Strings.cbG()) || args[Resources.Strings.cbG()] == null)
            return spec;
        // A value that is present but not a string-keyed dictionary is rejected rather than
        // ignored, and ValidateKeys then limits it to the six known keys.
        if (args[Resources.Strings.cbG()] is not Dictionary<string, object?> overrides) throw new AssistantException(Resources.Strings.cbx());
        ValidateKeys(overrides, new[] { Resources.Strings.cBs(), Resources.Strings.cBt(), Resources.Strings.cBu(), Resources.Strings.cBv(), Resources.Strings.cBw(), Resources.Strings.cBx() });
        string? text;
        // Each colour is read only when ReadOptionalString2 returns text, and ParseColor throws on
        // text it cannot parse, so one bad colour aborts the whole spec.
        if ((text = ReadOptionalString2(overrides, Resources.Strings.cBs())) != null) { spec.ForegroundColor = ParseColor(text, Resources.Strings.cBs()); spec.Values.Add(Resources.Strings.cbY() + text); }
        if ((text = ReadOptionalString2(overrides, Resources.Strings.cBt())) != null) { spec.BackgroundColor = ParseColor(text, Resources.Strings.cBt()); spec.Values.Add(Resources.Strings.cby() + text); }
        if ((text = ReadOptionalString2(overrides, Resources.Strings.cBu())) != null) { spec.TextColor = ParseColor(text, Resources.Strings.cBu()); spec.Values.Add(Resources.Strings.cbZ() + text); }
        // The key is confirmed present and non-null before ReadOptionalLong is called with null, 1
        // and 16; its result is cast to int.
        if (overrides.ContainsKey(Resources.Strings.cBv()) && overrides[Resources.Strings.cBv()] != null) { spec.Priority = (int)ReadOptionalLong(overrides, Resources.Strings.cBv(), null, 1, 16)!.Value; spec.Values.Add(Resources.Strings.cbz() + spec.Priority); }
        if (overrides.ContainsKey(Resources.Strings.cBw()) && overrides[Resources.Strings.cBw()] != null) { spec.IsVisible = ReadOptionalBool(overrides, Resources.Strings.cBw(), true); spec.Values.Add(spec.IsVisible.Value ? Resources.Strings.cCa() : Resources.Strings.cCA()); }
        // Bold adds a description only when true; a false value is stored but not listed.
        if (overrides.ContainsKey(Resources.Strings.cBx()) && overrides[Resources.Strings.cBx()] != null) { spec.IsBold = ReadOptionalBool(overrides, Resources.Strings.cBx(), false); if (spec.IsBold.Value) spec.Values.Add(Resources.Strings.cCB()); }
        return spec;
    }

    // ---- vista que recebe os overrides: o modelo de vista, quando este controla os filtros ----
    private static View? ResolveOverrideView(Document document, View? view, bool allowTemplate, out string? notice)
    {
        // notice stays null unless the template is the view returned.
        notice = null;
        // Null views, templates and schedules are refused outright.
        if (view == null || view.IsTemplate || view is ViewSchedule) throw new AssistantException(Resources.Strings.cCb());
        bool allowed;
        // A check that throws counts as not allowed.
        try { allowed = view.AreGraphicsOverridesAllowed(); } catch { allowed = false; }
        if (!allowed) throw new AssistantException((Resources.Strings.cCC() + view.Name) + Resources.Strings.cCc());
        if (view.ViewTemplateId == ElementId.InvalidElementId) return view;
        if (document.GetElement(view.ViewTemplateId) is not View template) return view;
        // When VIS_GRAPHICS_FILTERS is among the template's non-controlled parameters, the view's
        // own filters can be edited, so the view itself is returned.
        if (template.GetNonControlledTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS)))
            return view; // gestão de filtros não controlada → edição direta ok
        // Filters controlled by the template can only be changed on the template, and that happens
        // only when the caller allows it; the notice then names the template being changed.
        if (!allowTemplate) throw new AssistantException((((Resources.Strings.cCD() + template.Name) + Resources.Strings.cCd()) + template.Name) + Resources.Strings.cCE());
        notice = ((Resources.Strings.cCe() + template.Name) + Resources.Strings.cCF());
        return template;
    }

    /// <summary>
    /// Adds the filter to the view if needed, then merges the spec into the existing overrides, so
    /// spec fields that are not set leave the current settings as they are.
    /// </summary>
    private static void ApplyFilterOverrides(Document document, View view, ElementId filterId, ColorFilterSpec spec)
    {
        // Adding the filter first means GetFilterOverrides and SetFilterOverrides act on a filter
        // the view already holds.
        if (!view.GetFilters().Contains(filterId)) view.AddFilter(filterId);
        OverrideGraphicSettings overrides = view.GetFilterOverrides(filterId) ?? new OverrideGraphicSettings();
        // The solid fill pattern is looked up once, and only when a fill colour is requested. If
        // none is found, colours and visibility are still set but the pattern is left unchanged.
        ElementId solidFillId = (spec.BackgroundColor != null || spec.TextColor != null) ? FindSolidFillPatternId(document) : ElementId.InvalidElementId;
        if (spec.ForegroundColor != null) overrides.SetProjectionLineColor(spec.ForegroundColor);
        if (spec.BackgroundColor != null)
        {
            overrides.SetSurfaceForegroundPatternColor(spec.BackgroundColor);
            if (solidFillId != ElementId.InvalidElementId) overrides.SetSurfaceForegroundPatternId(solidFillId);
            overrides.SetSurfaceForegroundPatternVisible(true);
        }
        if (spec.TextColor != null)
        {
            overrides.SetCutForegroundPatternColor(spec.TextColor);
            if (solidFillId != ElementId.InvalidElementId) overrides.SetCutForegroundPatternId(solidFillId);
            overrides.SetCutForegroundPatternVisible(true);
        }
        // Priority is applied as the projection line weight, and IsBold as halftone.
        if (spec.Priority.HasValue) overrides.SetProjectionLineWeight(spec.Priority.Value);
        if (spec.IsBold.HasValue) overrides.SetHalftone(spec.IsBold.Value);
        view.SetFilterOverrides(filterId, overrides);
        // Visibility is set separately, after the overrides, and only when the spec specifies it.
        if (spec.IsVisible.HasValue) view.SetFilterVisibility(filterId, spec.IsVisible.Value);
    }

    private static string JoinCategoryNames(Document document, ICollection<ElementId> categoryIds)
    {
        CategoryNameResolver resolver = new CategoryNameResolver();
        resolver.document = document;
        // Names are joined in the order of the given ids, using the same separator resource as the
        // other lists here.
        return string.Join(Resources.Strings.dr(), categoryIds.Select<ElementId, string>(resolver.ResolveCategoryName));
    }

    // ---- listar os filtros do documento e os da vista ativa ----
    private static object ListParameterFilters(UIDocument uiDocument, Document document, Dictionary<string, object?> args)
    {
        ParameterFilterRowBuilder filterRows = new ParameterFilterRowBuilder();
        filterRows.document = document;
        // This command takes no arguments, so any key is rejected.
        ValidateKeys(args, Array.Empty<string>());
        List<ParameterFilterElement> filters = new FilteredElementCollector(filterRows.document).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
            .OrderBy<ParameterFilterElement, string>(DelegateCache.Instance.FilterElementName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Only the first 300 filters by name are described, while the count reports all of them.
        object[] rows = filters.Take(300).Select<ParameterFilterElement, object>(filterRows.DescribeParameterFilter).ToArray();
        Dictionary<string, object> result = ToDictionary(new object[] { Resources.Strings.aum(), filters.Count, Resources.Strings.cCf(), rows });
        View? activeView = uiDocument.ActiveView;
        try
        {
            FilterOverrideRowBuilder overrideRows = new FilterOverrideRowBuilder();
            overrideRows.parameterRows = filterRows;
            overrideRows.view = activeView;
            string? templateNote = null;
            // Follows the same rule as ResolveOverrideView: when the active view's template
            // controls filters, the template's filters are listed and a note naming it is added.
            if (activeView != null && activeView.ViewTemplateId != ElementId.InvalidElementId && overrideRows.parameterRows.document.GetElement(activeView.ViewTemplateId) is View template && !template.GetNonControlledTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS)))
            {
                overrideRows.view = template;
                templateNote = Resources.Strings.cCG() + template.Name + Resources.Strings.up();
            }
            // When there is no active view or the chosen view cannot take overrides, the else
            // branch reports only a name with an explanatory suffix.
            if (overrideRows.view != null && overrideRows.view.AreGraphicsOverridesAllowed())
            {
                // overrideRows.view is non-null only when activeView is, since it is activeView or its template.
                result[Resources.Strings.CzH()] = activeView!.Name;
                if (templateNote != null) result[Resources.Strings.cCg()] = templateNote;
                // Rows cover every filter applied to the chosen view, with no 300 limit.
                result[Resources.Strings.cCH()] = overrideRows.view.GetFilters().Select<ElementId, object>(overrideRows.DescribeFilterOverrideRow).ToArray();
            }
            else
            {
                result[Resources.Strings.CzH()] = (activeView?.Name ?? Resources.Strings.Ke()) + Resources.Strings.cCh();
            }
        }
        catch (Exception ex)
        {
            // Any failure in the view section is recorded, truncated to 200 characters, so the
            // document-wide listing is still returned.
            result[Resources.Strings.cCI()] = Truncate(ex.Message, 200);
        }
        return result;
    }

    // Até 'max' nomes, separados; quando há mais, termina com reticências.
    private static string JoinLimited(IEnumerable<string> names, int max)
    {
        // The sequence is materialised once so it can be both counted and taken. For 65 names and
        // max 60, the first 60 are joined and the ellipsis resource is appended, while for exactly
        // 60 the other resource string is appended.
        List<string> list = names.ToList();
        return string.Join(Resources.Strings.dr(), list.Take(max)) + (list.Count > max ? Resources.Strings.abg() : Resources.Strings.q());
    }
}
