/*
 * Gathers small projection, predicate and row-building functions for the CommandDispatch commands.
 * They turn Revit elements, hydraulic and irrigation results, catalog entries, schedule fields and
 * view filters into dictionaries, string arrays, keys or flags. DelegateCache holds stateless
 * methods behind one shared Instance, so they can be handed out as delegates;
 * FilterOverrideRowBuilder does this with ColorHexText. The other nested classes carry state in
 * public fields (a document, view, id or name) that the caller must set before calling their
 * methods, and ParameterFilterCreator writes its result back into createdFilter. Row dictionaries
 * come from alternating key/value arrays passed to CommandDispatch.ToDictionary, with numbers
 * rounded per column.
 */
using System.Linq;

namespace Analysis {
    internal static partial class CommandDispatch {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// The one shared instance. No method of DelegateCache reads or writes instance state,
            /// so this single object can back any number of method-group delegates at once.
            /// </summary>
            internal static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Score goes out unrounded, while Weight passes through CommandDispatch.RoundFinite
            /// with 4 places, so the loss column keeps four decimals.
            /// </summary>
            internal object BuildRowData(global::Hydraulics.TagRecord record)
            {
                // One fitting of the pump line: its branch, id, family, equivalent length and loss.
                return CommandDispatch.ToDictionary(new object[] { "ramal", record.Title, Resources.Strings.Bgr(), record.ElementIdValue, Resources.Strings.akK(), record.Owner, "acessorio", record.IsAccessory, "rotulo", record.Tags, "leq_m", record.Score, "perda_mca", CommandDispatch.RoundFinite(record.Weight, 4), "erro", record.Error });
            }

            /// <summary>
            /// Builds "Code: Description (Unit)". For example, code "A1", description "Tee" and
            /// unit "m" give "A1: Tee (m)". A null part concatenates as empty text.
            /// </summary>
            internal string DescribeEntry(global::Calculator.Standards.CatalogItem item)
            {
                return item.Code + ": " + item.Description + " (" + item.Unit + ")";
            }

            /// <summary>
            /// The item's Code alone serves as its key, so two items with the same Code share a
            /// key.
            /// </summary>
            internal string GetEntryKey(global::Calculator.Standards.CatalogItem item)
            {
                return item.Code;
            }

            /// <summary>
            /// Hands back the unit's own Pendencias sequence without copying it.
            /// </summary>
            internal global::System.Collections.Generic.IEnumerable<string> GetPendencies(global::Calculator.TankSizing.Unidade unit)
            {
                return unit.Pendencias;
            }

            /// <summary>
            /// The value comes from the item's ScaledValue() call, not from a stored field.
            /// </summary>
            internal double GetValue(global::Hydraulics.DataItem item)
            {
                return item.ScaledValue();
            }

            /// <summary>
            /// Returns entry.Clone() instead of the entry itself, so later edits made through the
            /// result act on the clone.
            /// </summary>
            internal global::Calculator.Standards.ProfileEntry Resolve(global::Calculator.Standards.ProfileEntry entry)
            {
                return entry.Clone();
            }

            /// <summary>
            /// Informative alerts (the lowest severity) are the ones merged when a reply is too long.
            /// </summary>
            internal bool IsPrefixed(string text)
            {
                // Comparison is ordinal, so case and culture never change the match. The prefix is
                // rebuilt by MessageLog.AlertPrefix on every call.
                return text.StartsWith(MessageLog.AlertPrefix(Resources.Strings.CVC()), global::System.StringComparison.Ordinal);
            }

            internal bool IsPrefixedObject(object value)
            {
                // A null or any non-string value yields false before IsPrefixed is reached.
                return value is string text && IsPrefixed(text);
            }

            internal string StripPrefix(string text)
            {
                // Drops exactly as many leading characters as the prefix has, whether or not they
                // match, so callers must check IsPrefixed first. Text shorter than the prefix
                // makes Substring throw ArgumentOutOfRangeException.
                return text.Substring(MessageLog.AlertPrefix(Resources.Strings.CVC()).Length);
            }

            /// <summary>
            /// One irrigation zone row. Precision differs by column: flow, hourly volume and
            /// segment flow keep 3 decimals; demand, pressure flow, flow per outlet and margin keep
            /// 2; head loss keeps 1. Pressure, outlet counts and classification pass through
            /// unchanged. The zone's Hydraulics object appears twice, once serialized by
            /// SerializeElementReport and once as a nested dictionary holding its Minimum and
            /// rounded Margin.
            /// </summary>
            internal object MapConnectorRow(global::Hydraulics.IrrigationDesigner.ZoneResult zone)
            {
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.akK(), zone.Name, Resources.Strings.CUx(), CommandDispatch.RoundFinite(zone.Flow, 3), Resources.Strings.cRt(), CommandDispatch.RoundFinite(zone.Demand, 2), Resources.Strings.cRU(), CommandDispatch.RoundFinite(zone.HourlyVolume, 3), Resources.Strings.CUy(), zone.Pressure, Resources.Strings.cRu(), CommandDispatch.RoundFinite(zone.PressureFlow, 2), Resources.Strings.cRV(), zone.OutletCount, Resources.Strings.cRv(), zone.MinOutlets, Resources.Strings.cRW(), zone.SpacedOutlets, Resources.Strings.cRw(), zone.Classification, Resources.Strings.cRX(), CommandDispatch.RoundFinite(zone.FlowPerOutlet, 2), Resources.Strings.cRx(), CommandDispatch.RoundFinite(zone.FlowOnSegment, 3), Resources.Strings.cRY(), CommandDispatch.RoundFinite(zone.HeadLoss, 1), Resources.Strings.abx(), CommandDispatch.SerializeElementReport(zone.Hydraulics), Resources.Strings.cRy(), CommandDispatch.ToDictionary(new object[] { Resources.Strings.Cur(), zone.Hydraulics.Minimum, Resources.Strings.CuU(), CommandDispatch.RoundFinite(zone.Hydraulics.Margin, 2) }) });
            }

            /// <summary>
            /// One monthly water-balance row. Evapotranspiration is left as is, the five volume
            /// columns are rounded to 3 decimals, and HasShortfall goes out as a bool.
            /// </summary>
            internal object HydraulicItemLabel(global::Hydraulics.IrrigationDesigner.MonthlyRow row)
            {
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.cRZ(), row.Month, Resources.Strings.cRz(), row.Evapotranspiration, Resources.Strings.crA(), CommandDispatch.RoundFinite(row.Requirement, 3), Resources.Strings.cra(), CommandDispatch.RoundFinite(row.Rainfall, 3), Resources.Strings.crB(), CommandDispatch.RoundFinite(row.Storage, 3), Resources.Strings.crb(), CommandDispatch.RoundFinite(row.Overflow, 3), Resources.Strings.crC(), CommandDispatch.RoundFinite(row.Deficit, 3), Resources.Strings.crc(), row.HasShortfall });
            }

            /// <summary>
            /// ElementId.Value is the 64-bit integer id, so the result fits a long without
            /// narrowing.
            /// </summary>
            internal long ElementIdValue(Autodesk.Revit.DB.ElementId id)
            {
                return id.Value;
            }

            /// <summary>
            /// Collapses the text to one line and caps it at 200 characters through
            /// TextFormatter.CleanSingleLine.
            /// </summary>
            internal string TruncateText(string text)
            {
                return TextFormatter.CleanSingleLine(text, 200);
            }

            /// <summary>
            /// Applies the same CleanSingleLine call and 200-character cap as TruncateText.
            /// </summary>
            internal string TruncateLongText(string text)
            {
                return TextFormatter.CleanSingleLine(text, 200);
            }

            /// <summary>
            /// DescribeBoolRow, CategoryItemName and DescribeOptionalRow are overloaded and told
            /// apart only by their tuple parameter type, so each call binds by the element type
            /// being projected. This overload is true when the third component is at most 2: 2.0
            /// gives true, 2.01 gives false.
            /// </summary>
            internal bool DescribeBoolRow(global::System.ValueTuple<int, int, double> t)
            {
                return t.Item3 <= 2;
            }

            /// <summary>
            /// Spreads an id pair into a two-element sequence, first id then second.
            /// </summary>
            internal global::System.Collections.Generic.IEnumerable<long> DescribeBoolRow(global::System.ValueTuple<long, long> pair)
            {
                return new long[] { pair.Item1, pair.Item2 };
            }

            /// <summary>
            /// Takes the third component of the connector pair as the pair's numeric measure.
            /// </summary>
            internal double DescribeBoolRow(global::System.ValueTuple<ConnectorInfo, ConnectorInfo, double> t)
            {
                return t.Item3;
            }

            /// <summary>
            /// One readable line per connector pair. Each side shows its element id and a label cut
            /// to 40 characters. Only the first connector's Length is printed, formatted with Kq,
            /// followed by the pair's third value formatted with KP.
            /// </summary>
            internal string CategoryItemName(global::System.ValueTuple<ConnectorInfo, ConnectorInfo, double> t)
            {
                return Resources.Strings.sk() + t.Item1.Element.Id.Value + Resources.Strings.eF() + CommandDispatch.Truncate(CommandDispatch.GetElementLabel(t.Item1.Element), 40) + Resources.Strings.crD() + t.Item2.Element.Id.Value + Resources.Strings.eF() + CommandDispatch.Truncate(CommandDispatch.GetElementLabel(t.Item2.Element), 40) + Resources.Strings.crd() + CommandDispatch.FormatNumber(t.Item1.Length, Resources.Strings.Kq()) + Resources.Strings.dr() + CommandDispatch.FormatNumber(t.Item3, Resources.Strings.KP()) + Resources.Strings.IG();
            }

            /// <summary>
            /// Joins the two element ids with the pw separator, first connector first.
            /// </summary>
            internal string DescribeOptionalRow(global::System.ValueTuple<ConnectorInfo, ConnectorInfo, double> t)
            {
                return t.Item1.Element.Id.Value + Resources.Strings.pw() + t.Item2.Element.Id.Value;
            }

            internal object FieldLabel(global::System.ValueTuple<ConnectorInfo, ConnectorInfo, double> t)
            {
                // A two-element object array holding both element ids as boxed longs.
                return new object[] { t.Item1.Element.Id.Value, t.Item2.Element.Id.Value };
            }

            /// <summary>
            /// Revit stores lengths in internal feet. This multiplies NominalDiameter by
            /// MillimetersPerFoot and rounds to one decimal.
            /// </summary>
            internal double NominalDiameterInches(Autodesk.Revit.DB.MEPSize size)
            {
                return global::System.Math.Round(size.NominalDiameter * MillimetersPerFoot, 1);
            }

            /// <summary>
            /// The pipe's system name falls back to crE when the pipe has no MEPSystem. Otherwise
            /// the name is cut to 40 characters, and both measures are formatted with Kq.
            /// </summary>
            internal string DescribeBoolRow(global::System.ValueTuple<Autodesk.Revit.DB.Plumbing.Pipe, double, double> m)
            {
                return Resources.Strings.sk() + m.Item1.Id.Value + Resources.Strings.eF() + CommandDispatch.Truncate(m.Item1.MEPSystem?.Name ?? Resources.Strings.crE(), 40) + Resources.Strings.cre() + CommandDispatch.FormatNumber(m.Item2, Resources.Strings.Kq()) + Resources.Strings.crF() + CommandDispatch.FormatNumber(m.Item3, Resources.Strings.Kq());
            }

            internal long CategoryItemName(global::System.ValueTuple<Autodesk.Revit.DB.Plumbing.Pipe, double, double> m)
            {
                // Sorts or groups the pipe tuple by the pipe's element id alone.
                return m.Item1.Id.Value;
            }

            internal object DescribeOptionalRow(global::System.ValueTuple<Autodesk.Revit.DB.Plumbing.Pipe, double, double> m)
            {
                // Dictionary form of the same pipe tuple: the id under Bgr and both measures
                // unrounded.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), m.Item1.Id.Value, Resources.Strings.crf(), m.Item2, Resources.Strings.crG(), m.Item3 });
            }

            internal string DescribePipingSystemType(Autodesk.Revit.DB.Plumbing.PipingSystemType systemType)
            {
                // SystemClassification is written as its enum member name, between the system type
                // name and the closing dt text.
                return systemType.Name + Resources.Strings.eF() + systemType.SystemClassification.ToString() + Resources.Strings.dt();
            }

            internal long DescribeBoolRow(global::System.ValueTuple<Autodesk.Revit.DB.MEPCurve, string> m)
            {
                // Keys the curve/text tuple by the curve's element id only; the text is ignored.
                return m.Item1.Id.Value;
            }

            internal long DescribeBoolRow(global::System.ValueTuple<Autodesk.Revit.DB.Plumbing.Pipe, Autodesk.Revit.DB.Line, double, double, double> m)
            {
                // Keys the pipe/line tuple by the pipe id; the line and the three measures are
                // ignored.
                return m.Item1.Id.Value;
            }

            internal int CategoryItemName(global::System.ValueTuple<Autodesk.Revit.DB.Plumbing.Pipe, Autodesk.Revit.DB.Line, double, double, double> m)
            {
                // Counts the pipe's connected connectors through
                // CommandDispatch.CountConnectedConnectors. This is computed on each call, not
                // read from the tuple.
                return CommandDispatch.CountConnectedConnectors(m.Item1);
            }

            internal long DescribeOptionalRow(global::System.ValueTuple<Autodesk.Revit.DB.Plumbing.Pipe, Autodesk.Revit.DB.Line, double, double, double> m)
            {
                // Keys the pipe/line tuple by the pipe id, the same key as the DescribeBoolRow
                // overload for this tuple type.
                return m.Item1.Id.Value;
            }

            /// <summary>
            /// Builds a change line: element id, element label cut to 40, then the third and fifth
            /// strings each cut to 60. The Parameter and the Action in the tuple are not shown in
            /// the text.
            /// </summary>
            internal string DescribeBoolRow(global::System.ValueTuple<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Parameter, string, global::System.Action, string> m)
            {
                return Resources.Strings.sk() + m.Item1.Id.Value + Resources.Strings.eF() + CommandDispatch.Truncate(CommandDispatch.GetElementLabel(m.Item1), 40) + Resources.Strings.IM() + CommandDispatch.Truncate(m.Item3, 60) + Resources.Strings.cG() + CommandDispatch.Truncate(m.Item5, 60);
            }

            internal long CategoryItemName(global::System.ValueTuple<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Parameter, string, global::System.Action, string> m)
            {
                return m.Item1.Id.Value;
            }

            /// <summary>
            /// Pairs the id list with the crg label. The tuple holds the same List reference, so
            /// later changes to the list show through the group.
            /// </summary>
            internal global::System.ValueTuple<string, global::System.Collections.Generic.List<long>> WrapIdListAsGroup(global::System.Collections.Generic.List<long> ids)
            {
                return new global::System.ValueTuple<string, global::System.Collections.Generic.List<long>>(Resources.Strings.crg(), ids);
            }

            /// <summary>
            /// Same as WrapIdListAsGroup but labelled with crH. The list is still shared, not
            /// copied.
            /// </summary>
            internal global::System.ValueTuple<string, global::System.Collections.Generic.List<long>> WrapIdListAsAltGroup(global::System.Collections.Generic.List<long> ids)
            {
                return new global::System.ValueTuple<string, global::System.Collections.Generic.List<long>>(Resources.Strings.crH(), ids);
            }

            /// <summary>
            /// Unwraps a labelled group back to its id list, which suits flattening several groups
            /// into one id sequence.
            /// </summary>
            internal global::System.Collections.Generic.IEnumerable<long> DescribeBoolRow(global::System.ValueTuple<string, global::System.Collections.Generic.List<long>> g)
            {
                return g.Item2;
            }

            internal object BoxId(long id)
            {
                // Boxes the long so it can sit in an object-typed collection.
                return id;
            }

            internal double LevelElevation(Autodesk.Revit.DB.Level level)
            {
                // Elevation in Revit internal units (feet). DescribeLevelRow converts it with
                // ToMeters for output.
                return level.Elevation;
            }

            internal object DescribeLevelRow(Autodesk.Revit.DB.Level level)
            {
                // The level row gives its id, its name, and its elevation converted by
                // CommandDispatch.ToMeters.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), level.Id.Value, Resources.Strings.akK(), level.Name, Resources.Strings.crh(), CommandDispatch.ToMeters(level.Elevation) });
            }

            internal string PipingSystemName(Autodesk.Revit.DB.Plumbing.PipingSystem system)
            {
                return system.Name;
            }

            internal string UnitLabel(global::Analysis.PipeToolSupport.ResultMetric metric)
            {
                return metric.Label;
            }

            internal int UnitSortOrder(global::Analysis.PipeToolSupport.ResultMetric metric)
            {
                // Every metric gets the same key 0. LINQ OrderBy is stable, so ordering by this
                // key keeps the input order.
                return 0;
            }

            internal string ParameterDefinitionName(Autodesk.Revit.DB.Parameter parameter)
            {
                // Returns null when the parameter has no Definition, instead of throwing.
                return parameter.Definition?.Name;
            }

            internal bool IsInvalidElementHandle(ElementHandle handle)
            {
                // Any exception while reading the handle's document counts as invalid. A failure
                // here therefore makes the handle be treated as unusable rather than stopping the
                // caller.
                try
                {
                    return !handle.Document.IsValidObject;
                }
                catch
                {
                    return true;
                }
            }

            internal long ElementIdLongValue(Autodesk.Revit.DB.ElementId id)
            {
                return id.Value;
            }

            internal bool ContainsFilterText(string text)
            {
                // Null text is replaced by q() before the search. The match is ordinal and
                // case-insensitive, and it can occur anywhere in the text.
                return (text ?? Resources.Strings.q()).IndexOf(Resources.Strings.anA(), global::System.StringComparison.OrdinalIgnoreCase) >= 0;
            }

            internal string HydraulicItemLabel(global::Catalog.SampleResult result)
            {
                // A null Description falls back to q().
                return result.Description ?? Resources.Strings.q();
            }

            internal string GroupKey(global::System.Linq.IGrouping<string, global::Catalog.SampleResult> group)
            {
                return group.Key;
            }

            internal double HydraulicItemLength(global::Catalog.SampleResult result)
            {
                // Both this and HydraulicItemValue return result.Minimum.
                return result.Minimum;
            }

            internal double HydraulicItemValue(global::Catalog.SampleResult result)
            {
                return result.Minimum;
            }

            internal object DescribeHydraulicItemRow(global::Catalog.SampleResult result)
            {
                // The code is cut to 120 characters, and Minimum is rounded by RoundToHundredths.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), result.Id, Resources.Strings.akK(), CommandDispatch.Truncate(result.Code, 120), Resources.Strings.cAU(), CommandDispatch.RoundToHundredths(result.Minimum) });
            }

            internal bool DescribeBoolRow(global::System.ValueTuple<long, string, string, string, double> x)
            {
                // True when the fourth component equals alj, compared ordinally and
                // case-sensitively with ==.
                return x.Item4 == Resources.Strings.alj();
            }

            internal bool StartsWithKnownPrefix(string text)
            {
                // Null is replaced by q(), and surrounding whitespace is removed before the prefix
                // tests.
                string trimmed = (text ?? Resources.Strings.q()).Trim();
                // Ten prefixes are checked in order, and the first match ends the check.
                // string.StartsWith(string) without a comparison argument uses culture-sensitive
                // comparison.
                return trimmed.StartsWith(Resources.Strings.crI()) || trimmed.StartsWith(Resources.Strings.nT()) || trimmed.StartsWith(Resources.Strings.cri()) || trimmed.StartsWith(Resources.Strings.crJ()) || trimmed.StartsWith(Resources.Strings.crj()) || trimmed.StartsWith(Resources.Strings.crK()) || trimmed.StartsWith(Resources.Strings.cPT()) || trimmed.StartsWith(Resources.Strings.crk()) || trimmed.StartsWith(Resources.Strings.crL()) || trimmed.StartsWith(Resources.Strings.crl());
            }

            internal object CategoryItemName(global::System.ValueTuple<long, string, string, string, double> x)
            {
                // The fourth tuple component is left out of this dictionary. The name is cut to
                // 120 characters and the last value is rounded to hundredths.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), x.Item1, Resources.Strings.akK(), CommandDispatch.Truncate(x.Item2, 120), Resources.Strings.auO(), x.Item3, Resources.Strings.crM(), CommandDispatch.RoundToHundredths(x.Item5) });
            }

            internal object TrimmedTextCell(string text)
            {
                // Trims before the 300-character cut, so surrounding whitespace does not use up
                // the limit. A null string throws on Trim.
                return CommandDispatch.Truncate(text.Trim(), 300);
            }

            internal bool IsNotDefaultText(string text)
            {
                // Ordinal inequality with aSq: only an exact match is rejected.
                return text != Resources.Strings.aSq();
            }

            internal object TextCell(string text)
            {
                // Same 300-character cut as TrimmedTextCell, without trimming.
                return CommandDispatch.Truncate(text, 300);
            }

            internal string CatalogItemName(global::Charting.ComponentType component)
            {
                // CatalogItemName, CatalogItemCode and CatalogItemDisplayName all return
                // component.Identifier.
                return component.Identifier;
            }

            internal string CatalogItemCode(global::Charting.ComponentType component)
            {
                return component.Identifier;
            }

            internal global::System.Collections.Generic.IEnumerable<string> CatalogItemOptions(global::Charting.ComponentType component)
            {
                // Passes through the component's EmptyOptions sequence. CatalogItemOptionList
                // returns the same sequence.
                return component.EmptyOptions;
            }

            internal string CatalogNameCode(global::Charting.MaterialInfo material)
            {
                // CatalogNameCode and CatalogNameLabel both return material.Key.
                return material.Key;
            }

            internal global::System.Collections.Generic.IEnumerable<string> CatalogItemOptionList(global::Charting.ComponentType component)
            {
                return component.EmptyOptions;
            }

            internal string CatalogNameLabel(global::Charting.MaterialInfo material)
            {
                return material.Key;
            }

            internal string CatalogItemDisplayName(global::Charting.ComponentType component)
            {
                return component.Identifier;
            }

            internal bool HasOptionalValue(global::Catalog.ValueRecord record)
            {
                // True only when the nullable Tolerance holds a value.
                return record.Tolerance.HasValue;
            }

            internal bool IsNotBlankCondition(global::Charting.Options2 options)
            {
                // Exact complement of IsBlankCondition: for any options, exactly one of the two is
                // true.
                return options.Prefix != Resources.Strings.BRX();
            }

            internal bool IsBlankCondition(global::Charting.Options2 options)
            {
                return options.Prefix == Resources.Strings.BRX();
            }

            internal global::System.Collections.Generic.Dictionary<string, object> DescribeFilterCondition(global::Charting.ViewState state)
            {
                // Reports Filter, the ShowGrid flag and Query, each under its own key.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.crm(), state.Filter, Resources.Strings.crN(), state.ShowGrid, Resources.Strings.Bgx(), state.Query });
            }

            internal bool FilterConditionFlag(global::Charting.ViewState state)
            {
                // FilterConditionFlag, IsFilterNegated, IsEnabledUnchecked and IsEnabledChecked
                // track the branches of DescribeFilterState. Only IsEnabledChecked excludes the
                // IsLoaded case; IsFilterNegated and IsEnabledUnchecked can be true while IsLoaded
                // is true.
                return state.IsLoaded;
            }

            internal bool IsFilterNegated(global::Charting.ViewState state)
            {
                return !state.ShowGrid;
            }

            internal bool IsEnabledUnchecked(global::Charting.ViewState state)
            {
                return state.ShowGrid && !state.ShowLabels;
            }

            internal bool IsEnabledChecked(global::Charting.ViewState state)
            {
                return state.ShowGrid && state.ShowLabels && !state.IsLoaded;
            }

            internal global::System.Collections.Generic.Dictionary<string, object> DescribeFilterState(global::Charting.ViewState state)
            {
                // The state text is picked in order. IsLoaded wins and gives sC. Otherwise, with
                // ShowGrid off, it is COA followed by Query. Otherwise, with ShowLabels off, it is
                // crO. Otherwise it is SortBy. For example, IsLoaded false, ShowGrid true and
                // ShowLabels false gives crO.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.crm(), state.Filter, Resources.Strings.crn(), state.IsLoaded ? Resources.Strings.sC() : (!state.ShowGrid ? Resources.Strings.COA() + state.Query : (!state.ShowLabels ? Resources.Strings.crO() : state.SortBy)) });
            }

            internal string DescribeBoolRow(global::System.ValueTuple<string, string, string, string[]> c)
            {
                // Keys the four-part tuple by its first string.
                return c.Item1;
            }

            internal string DescribeBoolRow(global::System.ValueTuple<string, string> pair)
            {
                // For string pairs, DescribeBoolRow yields the first element and CategoryItemName
                // the second.
                return pair.Item1;
            }

            internal string CategoryItemName(global::System.ValueTuple<string, string> pair)
            {
                return pair.Item2;
            }

            internal bool IsPositiveBuiltInId(Autodesk.Revit.DB.ElementId id)
            {
                // Negative ids stand for built-in parameters. Those are cast to BuiltInParameter
                // and rejected when the enum name passes PipeToolSupport.IsHydraulicResultName.
                // Ids of zero or more always pass. A negative value with no enum member turns into
                // its number as text.
                if (id.Value < 0L)
                {
                    return !PipeToolSupport.IsHydraulicResultName(((global::Autodesk.Revit.DB.BuiltInParameter)id.Value).ToString());
                }
                return true;
            }

            internal global::Autodesk.Revit.DB.BuiltInCategory ElementIdAsCategory(global::Autodesk.Revit.DB.ElementId id)
            {
                // A direct cast of the id value. An id that is not a built-in category yields an
                // enum value with no named member.
                return (Autodesk.Revit.DB.BuiltInCategory)id.Value;
            }

            internal string DescribeBoolRow(global::System.ValueTuple<global::Autodesk.Revit.DB.ElementId, string> f)
            {
                // Takes the name part of the id/name pair.
                return f.Item2;
            }

            internal string PassThroughText(string text)
            {
                return text;
            }

            internal string FilterElementName(Autodesk.Revit.DB.ParameterFilterElement filter)
            {
                return filter.Name;
            }

            internal string ColorHexText(Autodesk.Revit.DB.Color color)
            {
                // A null or invalid Color gives null, so a filter with no colour override shows
                // null rather than a code.
                if (color == null || !color.IsValid)
                {
                    return null;
                }
                // Writes the Kz prefix, then red, green and blue in that order, each byte
                // formatted with the same aYY format string.
                return Resources.Strings.Kz() + color.Red.ToString(Resources.Strings.aYY()) + color.Green.ToString(Resources.Strings.aYY()) + color.Blue.ToString(Resources.Strings.aYY());
            }

            internal string CategoryItemName(global::System.ValueTuple<string, string, string, string[]> c)
            {
                return c.Item1;
            }

            internal string DescribeOptionalRow(global::System.ValueTuple<string, string, string, string[]> x)
            {
                return x.Item1;
            }

            internal global::System.Collections.Generic.Dictionary<string, object> AsDictionary(object value)
            {
                // Anything that is not exactly a Dictionary<string, object>, null included, raises
                // AssistantException with the cro message instead of returning null.
                return value as global::System.Collections.Generic.Dictionary<string, object> ?? throw new AssistantException(Resources.Strings.cro());
            }

            internal Autodesk.Revit.DB.FilterRule RuleFilterRule(FilterRuleEntry entry)
            {
                return entry.Rule;
            }

            internal Autodesk.Revit.DB.ElementFilter BuildElementParameterFilter(FilterRuleEntry entry)
            {
                // Wraps the single rule in its own ElementParameterFilter.
                return new Autodesk.Revit.DB.ElementParameterFilter(entry.Rule);
            }

            internal string ElementName(Autodesk.Revit.DB.Element element)
            {
                return element.Name;
            }

            internal string RuleDescriptionText(FilterRuleEntry entry)
            {
                // Field, operator label and value are joined with es, behind the clN lead-in.
                // RuleDescriptionValue builds the same text without the lead-in.
                return Resources.Strings.clN() + entry.Field + Resources.Strings.es() + CommandDispatch.GetOperatorLabel(entry.Operator) + Resources.Strings.es() + entry.Value;
            }

            internal object RuleDescriptionValue(FilterRuleEntry entry)
            {
                return entry.Field + Resources.Strings.es() + CommandDispatch.GetOperatorLabel(entry.Operator) + Resources.Strings.es() + entry.Value;
            }

            internal bool HasProviderFile(string path)
            {
                // A path counts as supported when TextUtils.ClassifyFileExtension returns any
                // non-null value.
                return TextUtils.ClassifyFileExtension(path) != null;
            }

            internal long FileSizeBytes(string path)
            {
                // Reads the size from disk on each call. A missing file makes FileInfo.Length
                // throw FileNotFoundException.
                return new System.IO.FileInfo(path).Length;
            }

            internal string FormatDoubleText(double value)
            {
                return CommandDispatch.FormatNumber(value, Resources.Strings.Kq());
            }

            internal string[] SplitTakeTwelveIds(global::System.Collections.Generic.Dictionary<string, object> entry)
            {
                // Expects the SO key to hold a string and the Cxa key a long[]. A missing key
                // throws KeyNotFoundException, and a wrong type throws InvalidCastException. At
                // most the first 12 ids are joined with dr, so an array of 5 ids gives all 5.
                return new string[] { (string)entry[Resources.Strings.SO()], string.Join(Resources.Strings.dr(), ((long[])entry[Resources.Strings.Cxa()]).Take(12)) };
            }

            internal double DescribeBoolRow(global::System.ValueTuple<long, double, double, double, string> x)
            {
                // The third component minus the fourth; for example 3.5 and 1.25 give 2.25.
                return x.Item3 - x.Item4;
            }

            internal string[] DescribeBoolRow(global::System.ValueTuple<long, double, string> x)
            {
                // Four cells: id, text, the value formatted with aDS, and the velocity metric
                // header.
                return new string[] { x.Item1.ToString(), x.Item3, CommandDispatch.FormatNumber(x.Item2, Resources.Strings.aDS()), PipeToolSupport.ToMetricHeader(PipeToolSupport.VelocityMetric) };
            }

            internal double DescribeBoolRow(global::System.ValueTuple<long, string, string, global::System.Nullable<double>, string> x)
            {
                // A missing value counts as 0, so rows without one sort together with real zeros.
                return x.Item4.GetValueOrDefault();
            }

            internal string[] CategoryItemName(global::System.ValueTuple<long, string, string, global::System.Nullable<double>, string> x)
            {
                // Five cells in tuple order. A missing value is replaced by the short flow metric
                // header instead of a number. DescribeStringRow reads arrays of this five-cell
                // shape.
                return new string[] { x.Item1.ToString(), x.Item2, x.Item3, x.Item4.HasValue ? CommandDispatch.FormatNumber(x.Item4.Value, Resources.Strings.aDS()) : PipeToolSupport.ToMetricHeaderShort(PipeToolSupport.FlowMetric), x.Item5 };
            }

            internal string[] DescribeBoolRow(global::System.ValueTuple<long, long, string, string> x)
            {
                // The two longs are split around the first string: the cell order is Item1, Item3,
                // Item2, Item4.
                return new string[] { x.Item1.ToString(), x.Item3, x.Item2.ToString(), x.Item4 };
            }

            internal object DescribeBoolRow(global::System.ValueTuple<string, string[], global::System.Collections.Generic.List<string[]>, int> s)
            {
                // Only the first string and the final count go into the dictionary. The header
                // array and the row list in the tuple are left out.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.crP(), s.Item1, Resources.Strings.BMc(), s.Item4 });
            }

            internal object DescribeStringRow(string[] row)
            {
                // Needs at least five cells and a first cell that long.Parse accepts. A
                // non-numeric id throws FormatException, and a shorter array throws
                // IndexOutOfRangeException.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), long.Parse(row[0]), Resources.Strings.aAi(), row[1], Resources.Strings.akK(), row[2], Resources.Strings.aTd(), row[3], Resources.Strings.CWd(), row[4] });
            }

            internal object CategoryItemName(global::System.ValueTuple<long, double, double, double, string> x)
            {
                // Only the third component is rounded to 2 places. Math.Round's default midpoint
                // rule is round-half-to-even. The second and fourth values go out as they are.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), x.Item1, Resources.Strings.aTd(), x.Item5, Resources.Strings.CWd(), x.Item2, Resources.Strings.crp(), System.Math.Round(x.Item3, 2), Resources.Strings.crQ(), x.Item4 });
            }

            internal object CategoryItemName(global::System.ValueTuple<long, double, string> x)
            {
                // Dictionary twin of the (long, double, string) string-array row. The value is
                // rounded to 2 places and the velocity header is added.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), x.Item1, Resources.Strings.aTd(), x.Item3, Resources.Strings.crq(), System.Math.Round(x.Item2, 2), Resources.Strings.CFy(), PipeToolSupport.ToMetricHeader(PipeToolSupport.VelocityMetric) });
            }

            internal object DescribeOptionalRow(global::System.ValueTuple<long, string, string, global::System.Nullable<double>, string> x)
            {
                // A missing value becomes the short flow metric header in the same column that
                // otherwise holds the rounded number, so that column mixes number and text.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), x.Item1, Resources.Strings.aAi(), x.Item2, Resources.Strings.auO(), x.Item3, Resources.Strings.cAU(), x.Item4.HasValue ? (object)System.Math.Round(x.Item4.Value, 2) : PipeToolSupport.ToMetricHeaderShort(PipeToolSupport.FlowMetric), Resources.Strings.akS(), x.Item5 });
            }

            internal object CategoryItemName(global::System.ValueTuple<long, long, string, string> x)
            {
                // The keys keep the crossed order of the string-array form: first long, first
                // string, second long, second string.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.crR(), x.Item1, Resources.Strings.crr(), x.Item3, Resources.Strings.crS(), x.Item2, Resources.Strings.crs(), x.Item4 });
            }

            internal string DescribeOptionalRow(global::System.ValueTuple<string, string> x)
            {
                return x.Item1;
            }

            internal bool IsNamedNonTemplateSchedule(Autodesk.Revit.DB.ViewSchedule schedule)
            {
                // Template schedules are skipped. The name must equal QF exactly, with ordinal,
                // case-sensitive == comparison.
                return !schedule.IsTemplate && schedule.Name == Resources.Strings.QF();
            }

            internal string KeyValueKey(global::System.Collections.Generic.KeyValuePair<string, string> pair)
            {
                // Only the key is formatted, through FormatInlineValue; the pair's value is
                // ignored.
                return CommandDispatch.FormatInlineValue((object)pair.Key);
            }

            internal global::System.Threading.Tasks.Task<global::ALVARIX.Norralin.Familias.Catalogo> LoadCatalog()
            {
                // Returns the task without awaiting it, so the caller awaits and sees any failure.
                return global::Catalog.ALVARIXApi.CatalogoAsync();
            }

            internal object DescribeFamilyInfo(global::ALVARIX.Norralin.Familias.FamiliaInfo family)
            {
                // The family is put into a CacheChecker so that its IsCached method can be passed
                // as a Func<bool> to CommandDispatch.SafeInvoke rather than called inline.
                CacheChecker checker = new CacheChecker();
                checker.info = family;
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), checker.info.id, Resources.Strings.akK(), CommandDispatch.Truncate(checker.info.name), Resources.Strings.aAi(), CommandDispatch.Truncate(checker.info.category), Resources.Strings.BhG(), CommandDispatch.Truncate(checker.info.manufacturer), Resources.Strings.BLb(), checker.info.version, Resources.Strings.crT(), CommandDispatch.SafeInvoke(new global::System.Func<bool>(checker.IsCached)) });
            }

            internal object TextValue(string text)
            {
                // Uses the default length of the one-argument Truncate overload.
                return CommandDispatch.Truncate(text);
            }

            internal object DescribeBoolRow(global::System.ValueTuple<string, Autodesk.Revit.DB.BuiltInCategory, string, string[]> c)
            {
                return c.Item1;
            }

            internal string ViewNameSafe(Autodesk.Revit.DB.View view)
            {
                try
                {
                    // Any exception while reading the view's name gives q() in its place.
                    return view.Name;
                }
                catch
                {
                    return Resources.Strings.q();
                }
            }

            internal long ElementIdLongValueAlt(Autodesk.Revit.DB.ElementId id)
            {
                return id.Value;
            }

            internal bool IsSchedulingFamilyType(Autodesk.Revit.DB.ViewFamilyType familyType)
            {
                // True only for view family types in the ThreeDimensional family.
                return familyType.ViewFamily == Autodesk.Revit.DB.ViewFamily.ThreeDimensional;
            }

            internal long ElementIdLongValueSecond(Autodesk.Revit.DB.ElementId id)
            {
                return id.Value;
            }

            internal global::System.ValueTuple<Autodesk.Revit.DB.ElementId, int> PairElementWithIndex(Autodesk.Revit.DB.ElementId id, int index)
            {
                // Pairs an id with its position in the sequence.
                return new global::System.ValueTuple<Autodesk.Revit.DB.ElementId, int>(id, index);
            }

            internal int DescribeBoolRow(global::System.ValueTuple<Autodesk.Revit.DB.ElementId, int> t)
            {
                // Integer division gives runs of 200 consecutive indices the same key: indices 0
                // to 199 give 0, 200 to 399 give 1, and 450 gives 2.
                return t.Item2 / 200;
            }

            internal Autodesk.Revit.DB.ElementId CategoryItemName(global::System.ValueTuple<Autodesk.Revit.DB.ElementId, int> t)
            {
                // Drops the index again and returns the id alone.
                return t.Item1;
            }

            internal Autodesk.Revit.DB.ElementId ToElementId(long id)
            {
                return new Autodesk.Revit.DB.ElementId(id);
            }

            internal string CategoryItemName(global::System.ValueTuple<string, Autodesk.Revit.DB.BuiltInCategory, string, string[]> x)
            {
                return x.Item1;
            }

            internal string IdentityText(string text)
            {
                return text;
            }

            internal object DescribeBoolRow(global::System.ValueTuple<string, string, bool> x)
            {
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.akK(), x.Item1, Resources.Strings.SO(), x.Item2, Resources.Strings.crt(), x.Item3 });
            }

            internal global::System.ValueTuple<string, bool, bool> ParseFlagPlain(string text)
            {
                // Leading dashes are stripped before whitespace is trimmed, so " -x" keeps its
                // dash and yields "-x". The second flag tests the untrimmed text against pw with
                // culture-sensitive StartsWith. The third flag is fixed at false here and at true
                // in ParseFlagForced.
                return new global::System.ValueTuple<string, bool, bool>(text.TrimStart('-').Trim(), text.StartsWith(Resources.Strings.pw()), false);
            }

            internal global::System.ValueTuple<string, bool, bool> ParseFlagForced(string text)
            {
                return new global::System.ValueTuple<string, bool, bool>(text.TrimStart('-').Trim(), text.StartsWith(Resources.Strings.pw()), true);
            }

            internal string ScheduleFieldName(ScheduleFieldEntry entry)
            {
                return entry.FieldName;
            }

            internal string DescribeBoolRow(global::System.ValueTuple<string, bool, bool> o)
            {
                return o.Item1;
            }

            internal string CategoryItemName(global::System.ValueTuple<string, string, bool> d)
            {
                return d.Item1;
            }

            internal int DescribeOptionalRow(global::System.ValueTuple<string, string, bool> d)
            {
                // Item2 must be an exact, case-sensitive ScheduleFieldType member name, or
                // Enum.Parse throws ArgumentException. The parsed value is then mapped the same
                // way as in ScheduleEntryOrdinal.
                return CommandDispatch.MapFieldType((Autodesk.Revit.DB.ScheduleFieldType)global::System.Enum.Parse(typeof(Autodesk.Revit.DB.ScheduleFieldType), d.Item2));
            }

            internal string QuotedText(string text)
            {
                // Puts RB on both sides of the text, which is first cut to 60 characters.
                return Resources.Strings.RB() + CommandDispatch.Truncate(text, 60) + Resources.Strings.RB();
            }

            internal string FieldLabel(global::System.ValueTuple<string, string, bool> d)
            {
                return d.Item1;
            }

            internal string ScheduleEntryName(ScheduleEntry entry)
            {
                return entry.Name;
            }

            internal int ScheduleEntryOrdinal(ScheduleEntry entry)
            {
                // Maps the entry's field type through CommandDispatch.MapFieldType, the same
                // mapping the string-tuple DescribeOptionalRow applies after parsing.
                return CommandDispatch.MapFieldType(entry.FieldType);
            }
        }

        /// <summary>
        /// Looks up option flags in a dictionary set by the caller. values must be set before use,
        /// or the lookup throws NullReferenceException.
        /// </summary>
        private sealed class ParameterLookup
        {
            public global::System.Collections.Generic.Dictionary<string, object> values;

            internal bool IsTruthyFlag(string key)
            {
                object value;
                // A missing key or a null value both read as false.
                if (this.values.TryGetValue(key, out value) && value != null)
                {
                    if (value is bool)
                    {
                        bool flag = (bool)value;
                        return flag;
                    }
                    // Any non-null value that is not a bool reads as true, so a string "false" or
                    // the number 0 also counts as set.
                    return true;
                }
                return false;
            }
        }

        private sealed class DocumentElementPairer
        {
            public Autodesk.Revit.DB.Document document;

            /// <summary>
            /// Labels the id with GetElementLabel against the captured document; document must be
            /// set first.
            /// </summary>
            internal global::System.ValueTuple<Autodesk.Revit.DB.ElementId, string> PairIdWithName(Autodesk.Revit.DB.ElementId id)
            {
                return new global::System.ValueTuple<Autodesk.Revit.DB.ElementId, string>(id, CommandDispatch.GetElementLabel(this.document, id));
            }
        }

        private sealed class SharedParameterResolver
        {
            public Autodesk.Revit.DB.ElementId parameterId;

            public Autodesk.Revit.DB.Document document;

            /// <summary>
            /// Resolves a parameter on an element from a stored id in three ways: a built-in
            /// parameter, then a shared parameter by GUID, then a scan by id.
            /// </summary>
            internal Autodesk.Revit.DB.Parameter ResolveParameter(Autodesk.Revit.DB.Element element)
            {
                try
                {
                    // Negative ids are built-in parameters and are read directly through the enum
                    // overload of get_Parameter.
                    if (this.parameterId.Value < 0L)
                    {
                        return element.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)this.parameterId.Value);
                    }
                    // For a shared parameter, the lookup goes by the parameter's GUID rather than
                    // its id.
                    Autodesk.Revit.DB.SharedParameterElement sharedParameterElement = this.document.GetElement(this.parameterId) as Autodesk.Revit.DB.SharedParameterElement;
                    if (sharedParameterElement != null)
                    {
                        return element.get_Parameter(sharedParameterElement.GuidValue);
                    }
                    // For any other parameter, the element's parameters are scanned for a matching
                    // Id. The first match wins, and no match falls through to null.
                    foreach (Autodesk.Revit.DB.Parameter item in element.Parameters)
                    {
                        if (item.Id == this.parameterId)
                        {
                            return item;
                        }
                    }
                }
                catch
                {
                }
                // Reached when nothing matched or when any step threw, since the empty catch
                // swallows every exception.
                return null;
            }
        }

        private sealed class ParameterNameMatcher
        {
            /// <summary>
            /// Compared against normalized text without being normalized here, so the caller must
            /// store an already normalized name.
            /// </summary>
            public string targetName;

            internal bool MatchesNameOrBuiltIn(global::System.ValueTuple<Autodesk.Revit.DB.ElementId, string> f)
            {
                // The displayed name is tried first. For a built-in parameter (negative id), the
                // normalized enum member name is tried as a second chance, so either form of the
                // name matches.
                if (!(Helpers.NormalizeText(f.Item2) == this.targetName))
                {
                    if (f.Item1.Value < 0L)
                    {
                        return Helpers.NormalizeText(((Autodesk.Revit.DB.BuiltInParameter)f.Item1.Value).ToString()) == this.targetName;
                    }
                    return false;
                }
                return true;
            }
        }

        private sealed class NamedElementFilter
        {
            /// <summary>
            /// elementName must already be normalized, because only the element's side goes through
            /// NormalizeText.
            /// </summary>
            public string elementName;

            public global::System.Func<Autodesk.Revit.DB.Element, bool> matchPredicate;

            internal bool MatchesElementName(Autodesk.Revit.DB.Element element)
            {
                try
                {
                    // An element whose Name throws counts as no match.
                    return Helpers.NormalizeText(element.Name) == this.elementName;
                }
                catch
                {
                    return false;
                }
            }
        }

        private sealed class CategoryNameResolver
        {
            public Autodesk.Revit.DB.Document document;

            /// <summary>
            /// Falls back to the numeric id as text when the category is not found, has no name, or
            /// the lookup throws; for example, id -2000011 gives "-2000011".
            /// </summary>
            internal string ResolveCategoryName(Autodesk.Revit.DB.ElementId categoryId)
            {
                try
                {
                    string text = Autodesk.Revit.DB.Category.GetCategory(this.document, categoryId)?.Name;
                    if (text == null)
                    {
                        text = categoryId.Value.ToString();
                    }
                    string text2 = text;
                    return text2;
                }
                catch
                {
                    return categoryId.Value.ToString();
                }
            }
        }

        private sealed class ParameterFilterRowBuilder
        {
            public Autodesk.Revit.DB.Document document;

            /// <summary>
            /// Describes a parameter filter element as a row with its id, name, categories and rule
            /// count.
            /// </summary>
            internal object DescribeParameterFilter(Autodesk.Revit.DB.ParameterFilterElement filter)
            {
                int num = 0;
                try
                {
                    // Rules are counted only for an ElementParameterFilter. A null filter, another
                    // filter type or a null rule list leads to -1.
                    int? num2 = (filter.GetElementFilter() as Autodesk.Revit.DB.ElementParameterFilter)?.GetRules()?.Count;
                    num = num2 ?? (-1);
                }
                catch
                {
                    // -1 marks a rule count that could not be read, here because GetRules or
                    // GetElementFilter threw.
                    num = -1;
                }
                // Category names are joined against the captured document and cut to 300
                // characters. A rule count of -1 is shown as crU text instead of a number.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), filter.Id.Value, Resources.Strings.akK(), CommandDispatch.Truncate(filter.Name, 100), Resources.Strings.cCv(), CommandDispatch.Truncate(CommandDispatch.JoinCategoryNames(document, filter.GetCategories()), 300), Resources.Strings.cCW(), (num >= 0) ? ((object)num) : ((object)Resources.Strings.crU()) });
            }
        }

        private sealed class FilterOverrideRowBuilder
        {
            /// <summary>
            /// view and parameterRows must both be set. The element is looked up in
            /// parameterRows.document, so that builder's document is reused here.
            /// </summary>
            public Autodesk.Revit.DB.View view;

            public ParameterFilterRowBuilder parameterRows;

            internal object DescribeFilterOverrideRow(Autodesk.Revit.DB.ElementId filterId)
            {
                // Reads the filter's graphic overrides and visibility from the captured view.
                Autodesk.Revit.DB.OverrideGraphicSettings filterOverrides = this.view.GetFilterOverrides(filterId);
                Autodesk.Revit.DB.Element element = this.parameterRows.document.GetElement(filterId);
                System.Func<Autodesk.Revit.DB.Color, string> func = DelegateCache.Instance.ColorHexText;
                // The name is null when the filter id no longer resolves to an element. Colours go
                // through ColorHexText, so an invalid override colour comes out as null. Selection
                // filters get the crW type label; every other filter gets cCW.
                return CommandDispatch.ToDictionary(new object[] { Resources.Strings.Bgr(), filterId.Value, Resources.Strings.akK(), CommandDispatch.Truncate((element != null) ? element.Name : null, 100), Resources.Strings.BVI(), this.view.GetFilterVisibility(filterId), Resources.Strings.cru(), filterOverrides.Halftone, Resources.Strings.crV(), func(filterOverrides.ProjectionLineColor), Resources.Strings.crv(), func(filterOverrides.SurfaceForegroundPatternColor), Resources.Strings.SO(), (element is Autodesk.Revit.DB.SelectionFilterElement) ? Resources.Strings.crW() : Resources.Strings.cCW() });
            }
        }

        private sealed class ParameterFilterCreator
        {
            /// <summary>
            /// All fields except createdFilter must be set by the caller before
            /// CreateParameterFilter runs. Revit only allows that call inside an open transaction.
            /// </summary>
            public Autodesk.Revit.DB.Document document;

            public global::System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> categoryIds;

            public global::System.Collections.Generic.List<global::System.ValueTuple<Autodesk.Revit.DB.ElementId, string>> idNamePairs;

            public Autodesk.Revit.DB.ParameterFilterElement createdFilter;

            public string filterName;

            public Autodesk.Revit.DB.ElementFilter elementFilter;

            public bool applyOverrides;

            public Autodesk.Revit.DB.View view;

            public ColorFilterSpec overrideSettings;

            internal FilterRuleEntry BuildFilterRule(global::System.Collections.Generic.Dictionary<string, object> spec)
            {
                // Passes the captured document, categories and id/name pairs along with one rule
                // spec to CommandDispatch.BuildParameterFilterRule.
                return CommandDispatch.BuildParameterFilterRule(this.document, this.categoryIds, this.idNamePairs, spec);
            }

            internal void CreateParameterFilter()
            {
                // Stores the new filter in createdFilter, so the caller can read its id after the
                // call.
                this.createdFilter = Autodesk.Revit.DB.ParameterFilterElement.Create(this.document, this.filterName, this.categoryIds, this.elementFilter);
                if (this.applyOverrides)
                {
                    // Overrides go onto the captured view only when applyOverrides is set;
                    // otherwise the filter is created without being applied to any view.
                    CommandDispatch.ApplyFilterOverrides(this.document, this.view, this.createdFilter.Id, this.overrideSettings);
                }
            }
        }

        private sealed class FilterRemover
        {
            /// <summary>
            /// filterId, filterName and the three matchers give three ways to find the target
            /// filter. The filter, view, document and action fields must be set before
            /// RemoveOrOverrideFilter runs.
            /// </summary>
            public long filterId;

            public string filterName;

            public string action;

            public Autodesk.Revit.DB.View view;

            public Autodesk.Revit.DB.FilterElement filter;

            public Autodesk.Revit.DB.Document document;

            public ColorFilterSpec overrideSettings;

            internal bool MatchesFilterId(Autodesk.Revit.DB.FilterElement candidate)
            {
                return candidate.Id.Value == this.filterId;
            }

            internal bool MatchesFilterName(Autodesk.Revit.DB.FilterElement candidate)
            {
                // A case-insensitive comparison under the current culture, without normalizing.
                return string.Equals(candidate.Name, this.filterName, global::System.StringComparison.CurrentCultureIgnoreCase);
            }

            internal bool MatchesNormalizedFilterName(Autodesk.Revit.DB.FilterElement candidate)
            {
                // Both names go through NormalizeText, so differences that normalization removes
                // do not block a match.
                return Helpers.NormalizeText(candidate.Name) == Helpers.NormalizeText(this.filterName);
            }

            internal void RemoveOrOverrideFilter()
            {
                // Only an action equal to cbj removes the filter from the view; every other action
                // applies overrideSettings to it.
                if (this.action == Resources.Strings.cbj())
                {
                    this.view.RemoveFilter(this.filter.Id);
                    return;
                }
                CommandDispatch.ApplyFilterOverrides(this.document, this.view, this.filter.Id, this.overrideSettings);
            }
        }

        private sealed class ProjectEntityWriter
        {
            public string firstValue;

            public string secondValue;

            public Autodesk.Revit.DB.Document document;

            internal void WriteProjectEntity()
            {
                // Builds an entity from the schema that GetSettingsSchema(true) returns and fills
                // its two string fields.
                Autodesk.Revit.DB.ExtensibleStorage.Entity entity = new Autodesk.Revit.DB.ExtensibleStorage.Entity(CommandDispatch.GetSettingsSchema(true));
                entity.Set<string>(Resources.Strings.vE(), this.firstValue);
                entity.Set<string>(Resources.Strings.ccU(), this.secondValue);
                // SetEntity replaces any entity of the same schema already on the project
                // information. Like other document changes, it needs an open transaction.
                this.document.ProjectInformation.SetEntity(entity);
            }
        }

        private sealed partial class NameResolver
        {
            /// <summary>
            /// Must be set before either row method runs, since both format their lengths through
            /// it.
            /// </summary>
            public global::System.Func<double, string> formatDouble;

            public Autodesk.Revit.DB.Document document;

            internal string[] DescribePipeRecordRow(ConnectorInfo info)
            {
                // Five cells: id, category name (q() when there is none), label cut to 60, the
                // connector's own label, and its length formatted by formatDouble.
                return new string[] { info.Element.Id.Value.ToString(), CommandDispatch.GetCategoryName(info.Element) ?? Resources.Strings.q(), CommandDispatch.Truncate(CommandDispatch.GetElementLabel(info.Element), 60), info.Label, this.formatDouble(info.Length) };
            }

            internal string[] DescribeMeasuredRow(global::System.ValueTuple<long, double, double, double, string> x)
            {
                // The second and fourth values go through formatDouble, while the third uses
                // FormatNumber with aDS, so the columns can differ in format.
                return new string[] { x.Item1.ToString(), x.Item5, this.formatDouble(x.Item2), CommandDispatch.FormatNumber(x.Item3, Resources.Strings.aDS()), this.formatDouble(x.Item4) };
            }
        }
    }
}
