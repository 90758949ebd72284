/*
 * Small helper classes nested in CommandDispatch hold state for one operation: a caller fills
 * their public fields, then either calls one method to run a Revit operation or passes their
 * instance methods on as predicates, projections or actions. Five batch methods share one pattern:
 * ConnectAll, ApplyDiameters, AssignSystems, ApplyCurves and ApplyAll. Each loops over prepared
 * tuples, counts each success in a field and adds each failure as a message to the caller's errors
 * list. Each then throws AssistantException listing at most five messages when nothing succeeded.
 * Counters and error lists are set by the caller before the call and read afterwards.
 * ConnectorEnumerator walks an element's connectors and yields only piping end connectors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Calculator;
using Catalog;
using Hydraulics;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        private sealed partial class NameResolver
        {
            /// <summary>
            /// Returns at most 50 characters, via Truncate. A missing element or a null name falls
            /// back to a resource string. Any exception from the lookup also returns that same
            /// string, so lookup failures do not reach the caller.
            /// </summary>
            internal string ResolveName(long id)
            {
                try
                {
                    return Truncate(document.GetElement(new ElementId(id))?.Name ?? Resources.Strings.Ke(), 50);
                }
                catch
                {
                    return Resources.Strings.Ke();
                }
            }
        }

        /// <summary>
        /// The caller sets document and items and calls Load, then reads result. Load fills both
        /// loader and result.
        /// </summary>
        private sealed class PipeLoader
        {
            public ChecklistBuilder loader;
            public Document document;
            public List<(string, string)> items;
            public ChecklistBuilder.ChecklistResult result;

            internal void Load()
            {
                loader = new ChecklistBuilder(document, items);
                result = loader.Build();
                // The build fails unless it reports a new result and a schedule id that is neither
                // null nor InvalidElementId. Failing any one of the three checks throws
                // AssistantException, so code that runs after Load can rely on a usable
                // ScheduleId.
                if (!result.IsNew || result.ScheduleId == null || result.ScheduleId == ElementId.InvalidElementId)
                {
                    throw new AssistantException(Resources.Strings.crw());
                }
            }
        }

        private sealed class ExportRunner
        {
            public FittingParameterWriter exporter;
            public Document document;
            public HeadLossSettings options;
            public string output;

            /// <summary>
            /// Creates the writer from document and options, then stores the text from
            /// AnalyzeFittings in output. The writer stays in exporter for the caller to use
            /// afterwards.
            /// </summary>
            internal void Run()
            {
                exporter = new FittingParameterWriter(document, options);
                output = exporter.AnalyzeFittings();
            }
        }

        private sealed class FilterBuilder
        {
            public PvCoordinateExporter builder;
            public Document document;
            public string filterName;
            public bool includeHidden;
            public List<KeyValuePair<string, string>> filterPairs;
            public string Output;

            /// <summary>
            /// The fields are copied into the exporter's properties before BuildReport runs, so
            /// filterName, includeHidden and filterPairs must be set before Build is called.
            /// </summary>
            internal void Build()
            {
                builder = new PvCoordinateExporter(document)
                {
                    TargetParamName = filterName,
                    UseActiveViewOnly = includeHidden,
                    ColumnMappings = filterPairs
                };
                Output = builder.BuildReport();
            }
        }

        private sealed class FamilyMatcher
        {
            public string category;
            public string searchText;

            internal bool MatchesCategory(ALVARIX.Norralin.Familias.FamiliaInfo info)
            {
                // The comparison is ordinal and ignores case, so "Pipe Fittings" matches "pipe
                // fittings".
                return string.Equals(info.category, category, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesSearchText(ALVARIX.Norralin.Familias.FamiliaInfo info)
            {
                // Name, category and manufacturer are joined with a resource string between them
                // and lowered with the invariant culture. searchText is not lowered here, so the
                // caller must pass it in lower case to get a case-insensitive search.
                // string.Contains is ordinal, and a null searchText throws ArgumentNullException.
                return (info.name + Resources.Strings.es() + info.category + Resources.Strings.es() + info.manufacturer).ToLowerInvariant().Contains(searchText);
            }
        }

        private sealed class CacheChecker
        {
            public ALVARIX.Norralin.Familias.FamiliaInfo info;

            internal bool IsCached()
            {
                return info.EmCache;
            }
        }

        private sealed class CatalogLoader
        {
            public string id;

            internal bool MatchesId(ALVARIX.Norralin.Familias.FamiliaInfo info)
            {
                // Unlike the category check, the id comparison is ordinal and case-sensitive, so
                // "abc" does not match "ABC".
                return string.Equals(info.id, id, StringComparison.Ordinal);
            }
        }

        private sealed class FamilyLoader
        {
            public string familyName;
            public bool loaded;
            public Document document;
            public AuxiliaryOptions source;
            public Family family;

            /// <summary>
            /// Compares the candidate family's name with familyName, ignoring case.
            /// </summary>
            internal bool MatchesName(Family candidate)
            {
                return string.Equals(candidate.Name, familyName, StringComparison.OrdinalIgnoreCase);
            }

            internal void Load()
            {
                // The bool result of LoadFamily goes to loaded, and the loaded family is written
                // to the family field through the out parameter. The family file path is taken
                // from source.Prefix.
                loaded = document.LoadFamily(source.Prefix, new FamilyLoadOptions(), out family);
            }
        }

        /// <summary>
        /// ValueMatcher reads item keys through this holder's Selector, so the delegate must be set
        /// before either matcher method runs.
        /// </summary>
        private sealed class KeySelector<T0>
        {
            public Func<T0, string> Selector;
        }

        private sealed class ValueMatcher<T0>
        {
            public string expected;
            public KeySelector<T0> keySelector;

            internal bool MatchesExact(T0 item)
            {
                // Applies the shared selector to the item and compares the key with expected,
                // ordinal and ignoring case.
                return string.Equals(keySelector.Selector(item), expected, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesNormalized(T0 item)
            {
                // Both sides go through Helpers.NormalizeText before a case-insensitive
                // comparison. Items that differ from expected only in what NormalizeText changes
                // still match. expected is normalized again on every call.
                return string.Equals(Helpers.NormalizeText(keySelector.Selector(item)), Helpers.NormalizeText(expected), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// values maps each key to a three-part tuple, and every method here reads only its first
        /// item. A key missing from the dictionary throws KeyNotFoundException from the indexer.
        /// </summary>
        private sealed class ScheduleValueFormatter
        {
            public Dictionary<string, (string, string, bool)> values;
            public CultureInfo culture;

            internal string FormatValue(string key)
            {
                return FormatInlineValue(values[key].Item1);
            }

            internal string FormatField(ScheduleFieldEntry entry)
            {
                // Joins three parts with the same resource string: the mapped field name, the
                // condition text, and the entry's value. The value is converted with the stored
                // culture rather than the thread's, so 1.5 under a German culture becomes "1,5".
                return FormatInlineValue(values[entry.FieldName].Item1) + Resources.Strings.es() + entry.Condition + Resources.Strings.es() + FormatInlineValue(Convert.ToString(entry.Value, culture));
            }

            internal string FormatTupleValue((string, bool, bool) field)
            {
                return FormatInlineValue(values[field.Item1].Item1);
            }

            internal string FormatTupleWithFlag((string, bool, bool) field)
            {
                // Item2 picks which of two resource strings follows the formatted name. Item3 is
                // not read.
                return FormatInlineValue(values[field.Item1].Item1) + (field.Item2 ? Resources.Strings.crX() : Resources.Strings.q());
            }

            internal string FormatName(string key)
            {
                return FormatInlineValue(values[key].Item1);
            }

            internal object GetValue(string key)
            {
                // Returns the raw first item without passing it through FormatInlineValue.
                return values[key].Item1;
            }
        }

        private sealed class ScheduleFieldResolver
        {
            public Dictionary<string, ScheduleField> fieldCache;
            public List<ScheduleEntry> fields;
            public ScheduleDefinition definition;
            public ScheduleValueFormatter formatter;

            /// <summary>
            /// The cache is keyed by the resolved field name (values[key].Item1), not by key, so
            /// two keys that map to the same name share one ScheduleField. The hidden flag only
            /// takes effect when the field is first added. A later call that finds the field in
            /// fieldCache returns it unchanged, even with a different hidden value.
            /// </summary>
            internal ScheduleField GetOrAddField(string key, bool hidden)
            {
                string fieldName = formatter.values[key].Item1;
                ScheduleField existing;
                if (fieldCache.TryGetValue(fieldName, out existing))
                {
                    return existing;
                }
                List<string> missing;
                // MatchByName looks up this single name among fields using the two shared
                // delegates. It reports any name it could not match through missing.
                Dictionary<string, ScheduleEntry> matches = MatchByName<ScheduleEntry>(new string[] { fieldName }, fields, DelegateCache.Instance.ScheduleEntryName, DelegateCache.Instance.ScheduleEntryOrdinal, out missing);
                if (missing.Count > 0)
                {
                    // An unmatched name stops the operation with AssistantException naming the
                    // field, before anything is added to the definition.
                    throw new AssistantException(Resources.Strings.qo() + fieldName + Resources.Strings.crx());
                }
                ScheduleField field = definition.AddField(matches[fieldName].SchedulableField);
                if (hidden)
                {
                    field.IsHidden = true;
                }
                // Caching the new field means a second request for the same name returns it
                // instead of adding a duplicate field to the definition.
                fieldCache[fieldName] = field;
                return field;
            }
        }

        private sealed class ParameterMapBuilder
        {
            public PipeSettings options;

            internal Dictionary<string, object> BuildParameterMap(PriceLine line)
            {
                // Each value is rounded to the precision shown beside it. The velocity limits are written as
                // start, separator, end, using the current culture's number format.
                Dictionary<string, object> map = ToDictionary(new object[]
                {
                    Resources.Strings.Cvs(), RoundFinite(line.DiameterMm, 2),
                    Resources.Strings.crY(), RoundFinite(line.Velocity, 3),
                    Resources.Strings.cry(), RoundFinite(line.MinVelocity, 2).ToString() + Resources.Strings.ca() + RoundFinite(line.MaxVelocity, 2).ToString(),
                    Resources.Strings.crZ(), line.IsVelocityWithinLimits(),
                    Resources.Strings.crz(), RoundFinite(line.UnitHeadLoss, 6),
                    Resources.Strings.cSA(), RoundFinite(line.PipeLength, 3),
                    Resources.Strings.CvU(), RoundFinite(line.EquivalentLength(), 3),
                    Resources.Strings.cSa(), RoundFinite(line.TotalLength(), 3),
                    Resources.Strings.cSB(), RoundFinite(line.PipeLoss(), 3),
                    Resources.Strings.cSb(), RoundFinite(line.EquivalentLengthLoss(), 3),
                    Resources.Strings.cSC(), RoundFinite(line.HeadLoss(), 3),
                    Resources.Strings.Cvt(), RoundFinite(line.StaticHeight, 3),
                    Resources.Strings.cSc(), RoundFinite(line.StaticHead, 3),
                    Resources.Strings.cSD(), RoundFinite(line.TotalHead(), 3)
                });
                // Darcy-Weisbach mode adds three more keys: the Reynolds number rounded through
                // RoundFinite with zero decimals, the friction factor with five, and the regime as
                // the line reports it. In other modes these keys are absent from the map, so
                // consumers cannot assume they exist.
                if (options.IsDarcyWeisbach)
                {
                    map[Resources.Strings.cSd()] = RoundFinite(line.Reynolds, 0);
                    map[Resources.Strings.cSE()] = RoundFinite(line.FrictionFactor, 5);
                    map[Resources.Strings.cSe()] = line.Regime;
                }
                return map;
            }
        }

        private sealed class NameTupleMatcher
        {
            public string name;

            internal bool MatchesFirstItem((string, string) pair)
            {
                // Uses ==, so the match is ordinal and case-sensitive, unlike the case-insensitive
                // matchers elsewhere here.
                return pair.Item1 == name;
            }
        }

        private sealed class TypeNameMatcher
        {
            public string name;

            internal bool MatchesTypeName(Standards.CatalogItem item)
            {
                // Exact, case-sensitive comparison of the catalog item's Code with name.
                return item.Code == name;
            }
        }

        private sealed class ContainsMatcher
        {
            public string text;

            internal bool ContainsText(ConnectorInfo info)
            {
                // Case-insensitive substring test on the label. An empty text matches every label,
                // because IndexOf returns 0 for an empty search string.
                return info.Label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class ConnectionJoiner
        {
            public HashSet<long> elementIds;
            public List<(ConnectorInfo, ConnectorInfo, double)> pairs;
            public int connectedCount;
            public List<string> errors;

            internal bool IsInElementSet(Element element)
            {
                // Compares the element's id value against the prepared set of ids.
                return elementIds.Contains(element.Id.Value);
            }

            /// <summary>
            /// Each pair is connected on its own, so one failure does not stop the rest. For
            /// example, 4 pairs where one throws end with connectedCount 3 and one message in
            /// errors, and the method returns normally. It throws only when no pair connects, which
            /// includes an empty pairs list. connectedCount is not reset, so it continues from
            /// whatever value the caller left in it.
            /// </summary>
            internal void ConnectAll()
            {
                foreach ((ConnectorInfo, ConnectorInfo, double) pair in pairs)
                {
                    try
                    {
                        pair.Item1.Connector.ConnectTo(pair.Item2.Connector);
                        connectedCount++;
                    }
                    catch (Exception ex)
                    {
                        // The message names both owning element ids and the exception text.
                        errors.Add(pair.Item1.Element.Id.Value.ToString() + Resources.Strings.CYC() + pair.Item2.Element.Id.Value.ToString() + Resources.Strings.eg() + ex.Message);
                    }
                }
                if (connectedCount == 0)
                {
                    throw new AssistantException(Resources.Strings.cSF() + string.Join(Resources.Strings.KG(), errors.Take(5)));
                }
            }
        }

        private sealed class EndpointMatcher
        {
            /// <summary>
            /// Holds two element id values; each method below checks a connector's owning element
            /// against one of them.
            /// </summary>
            public (long, long) ids;

            internal bool MatchesFirstEndpoint(ConnectorInfo info)
            {
                return info.Element.Id.Value == ids.Item1;
            }

            internal bool MatchesSecondEndpoint(ConnectorInfo info)
            {
                return info.Element.Id.Value == ids.Item2;
            }
        }

        private sealed class PairProjector
        {
            public List<ConnectorInfo> items;

            /// <summary>
            /// A fresh DistanceCalculator is created per call, so each projection keeps its own
            /// origin. Select is lazy: distances are computed only when the result is enumerated,
            /// and items is read at that time.
            /// </summary>
            internal IEnumerable<(ConnectorInfo, ConnectorInfo, double)> ProjectPairs(ConnectorInfo origin)
            {
                DistanceCalculator calculator = new DistanceCalculator();
                calculator.origin = origin;
                return items.Select(calculator.ComputeDistance);
            }
        }

        private sealed class DistanceCalculator
        {
            public ConnectorInfo origin;

            internal (ConnectorInfo, ConnectorInfo, double) ComputeDistance(ConnectorInfo other)
            {
                // DistanceTo returns Revit's internal length unit, and the result is multiplied by
                // MillimetersPerFoot. The tuple keeps origin first and other second.
                return (origin, other, origin.Connector.Origin.DistanceTo(other.Connector.Origin) * MillimetersPerFoot);
            }
        }

        private sealed class PipeDiameterSetter
        {
            public List<(Pipe, double, double)> pipes;
            public int appliedCount;
            public List<string> errors;

            /// <summary>
            /// Item3 is divided by MillimetersPerFoot before Set, the inverse of the scaling in
            /// DistanceCalculator, so Revit receives its internal unit. Item2 is not read. Success
            /// counting and the zero-success throw follow the same pattern as ConnectAll.
            /// </summary>
            internal void ApplyDiameters()
            {
                foreach ((Pipe, double, double) item in pipes)
                {
                    try
                    {
                        item.Item1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(item.Item3 / MillimetersPerFoot);
                        appliedCount++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(string.Concat(Resources.Strings.sk(), item.Item1.Id.Value.ToString(), Resources.Strings.eg(), ex.Message));
                    }
                }
                if (appliedCount == 0)
                {
                    throw new AssistantException(string.Concat(Resources.Strings.cSf(), string.Join(Resources.Strings.KG(), errors.Take(5))));
                }
            }
        }

        private sealed class PipingSystemAssigner
        {
            public string systemName;
            public PipingSystemType systemType;
            public List<(MEPCurve, string)> curves;
            public int assignedCount;
            public List<string> errors;

            internal bool MatchesSystemName(PipingSystemType type)
            {
                // Exact system name match, ignoring case.
                return string.Equals(type.Name, systemName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool ContainsSystemName(PipingSystemType type)
            {
                // A looser match: the normalized type name must contain the normalized system
                // name. The Contains check itself is case-sensitive, so any case folding depends
                // on NormalizeText.
                return Helpers.NormalizeText(type.Name).Contains(Helpers.NormalizeText(systemName));
            }

            internal string DescribeCurve((MEPCurve, string) item)
            {
                // Joins the curve's id, its category, the string carried in Item2 and the target
                // system type's name, with resource strings between them.
                return Resources.Strings.sk() + item.Item1.Id.Value.ToString() + Resources.Strings.eF() + GetCategoryName(item.Item1) + Resources.Strings.IM() + item.Item2 + Resources.Strings.cG() + systemType.Name;
            }

            /// <summary>
            /// Pipes are set through Pipe.SetSystemType; other MEP curves have their system type
            /// parameter set directly. Any exception for one curve, including one from a missing
            /// parameter, is recorded and the loop goes on. It throws only when no curve was
            /// assigned.
            /// </summary>
            internal void AssignSystems()
            {
                foreach ((MEPCurve, string) item in curves)
                {
                    try
                    {
                        Pipe pipe = item.Item1 as Pipe;
                        if (pipe != null)
                        {
                            pipe.SetSystemType(systemType.Id);
                        }
                        else
                        {
                            item.Item1.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).Set(systemType.Id);
                        }
                        assignedCount++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(string.Concat(Resources.Strings.sk(), item.Item1.Id.Value.ToString(), Resources.Strings.eg(), ex.Message));
                    }
                }
                if (assignedCount == 0)
                {
                    throw new AssistantException(string.Concat(Resources.Strings.cSf(), string.Join(Resources.Strings.KG(), errors.Take(5))));
                }
            }

            internal object BuildCurveInfo((MEPCurve, string) item)
            {
                // Returns the same three facts as DescribeCurve, as a dictionary rather than text.
                return ToDictionary(new object[]
                {
                    Resources.Strings.Bgr(), item.Item1.Id.Value,
                    Resources.Strings.cSG(), item.Item2,
                    Resources.Strings.cSg(), systemType.Name
                });
            }
        }

        private sealed class PipeLengthAdjuster
        {
            public Document document;
            public double targetLength;
            /// <summary>
            /// In each tuple, Item2 is the new location line. Item3 and Item4 are lengths printed
            /// by DescribePipe, and Item5 is a signed amount whose sign picks the wording.
            /// </summary>
            public List<(Pipe, Line, double, double, double)> pipes;
            public int appliedCount;
            public List<string> errors;
            public List<long> changedIds;

            internal bool IsNotHvacPipe((Pipe, Line, double, double, double) item)
            {
                try
                {
                    // Returns false only when the pipe's system type has Sanitary classification.
                    // An element that is not a PipingSystemType gives a null classification, and
                    // null != Sanitary is true, so such pipes pass. Any exception, such as one
                    // from a missing parameter, also returns true.
                    MEPSystemClassification? classification = (document.GetElement(item.Item1.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId()) as PipingSystemType)?.SystemClassification;
                    return classification != MEPSystemClassification.Sanitary;
                }
                catch
                {
                    return true;
                }
            }

            internal string DescribePipe((Pipe, Line, double, double, double) item)
            {
                // Item4, Item3 and targetLength share one format string, and Item5 uses another.
                // The sign of Item5 chooses between two resource strings and only its magnitude is
                // printed, so -12.5 and 12.5 show the same number with different words.
                return Resources.Strings.sk() + item.Item1.Id.Value.ToString() + Resources.Strings.BRE() + FormatNumber(item.Item4, Resources.Strings.Kq()) + Resources.Strings.eg() + FormatNumber(item.Item3, Resources.Strings.Kq()) + Resources.Strings.cSH() + FormatNumber(targetLength, Resources.Strings.Kq()) + Resources.Strings.cSh() + (item.Item5 >= 0d ? Resources.Strings.cSi() : Resources.Strings.cSI()) + FormatNumber(Math.Abs(item.Item5), Resources.Strings.KP()) + Resources.Strings.BmX();
            }

            internal void ApplyCurves()
            {
                // Connection counts are captured before any curve changes. They are read back
                // later by each pipe's id value, so every pipe in the list must have an entry.
                Dictionary<long, int> connectedBefore = pipes.ToDictionary<(Pipe, Line, double, double, double), long, int>(DelegateCache.Instance.DescribeBoolRow, DelegateCache.Instance.CategoryItemName);
                // Assigning the location curve moves the pipe. A failed cast or a rejected curve
                // is recorded, and the loop continues with the next pipe.
                foreach ((Pipe, Line, double, double, double) item in pipes)
                {
                    try
                    {
                        ((LocationCurve)item.Item1.Location).Curve = item.Item2;
                        appliedCount++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(Resources.Strings.sk() + item.Item1.Id.Value.ToString() + Resources.Strings.eg() + ex.Message);
                    }
                }
                if (appliedCount == 0)
                {
                    throw new AssistantException(Resources.Strings.cSf() + string.Join(Resources.Strings.KG(), errors.Take(5)));
                }
                // Regenerate brings the model up to date with the new curves before connections
                // are counted a second time.
                document.Regenerate();
                foreach ((Pipe, Line, double, double, double) item in pipes)
                {
                    // A pipe goes into changedIds when it now has fewer connected connectors than
                    // before, for example 2 before and 1 after. Pipes whose curve update failed
                    // are checked as well.
                    if (CountConnectedConnectors(item.Item1) < connectedBefore[item.Item1.Id.Value])
                    {
                        changedIds.Add(item.Item1.Id.Value);
                    }
                }
            }

            internal object BuildPipeRecord((Pipe, Line, double, double, double) item)
            {
                // Item3 is rounded to two places; Item4 and targetLength are reported as given.
                return ToDictionary(new object[]
                {
                    Resources.Strings.Bgr(), item.Item1.Id.Value,
                    Resources.Strings.CWd(), item.Item4,
                    Resources.Strings.cSJ(), Math.Round(item.Item3, 2),
                    Resources.Strings.cSj(), targetLength
                });
            }
        }

        private sealed class ParameterBatchSetter
        {
            public List<(Element, Parameter, string, Action, string)> operations;
            public int appliedCount;
            public List<string> errors;
            public List<object> reportRows;

            internal void ApplyAll()
            {
                foreach ((Element, Parameter, string, Action, string) operation in operations)
                {
                    try
                    {
                        // Each operation's Action performs the actual write. The error message
                        // uses the element from Item1. It throws only if every action failed or
                        // the list was empty.
                        operation.Item4();
                        appliedCount++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(Resources.Strings.sk() + operation.Item1.Id.Value.ToString() + Resources.Strings.eg() + ex.Message);
                    }
                }
                if (appliedCount == 0)
                {
                    throw new AssistantException(Resources.Strings.cSf() + string.Join(Resources.Strings.KG(), errors.Take(5)));
                }
                // The report covers only the first 100 operations in list order, including ones
                // whose action failed. Each parameter's text is read after all writes, so rows
                // show the resulting value.
                foreach ((Element, Parameter, string, Action, string) operation in operations.Take(100))
                {
                    reportRows.Add(ToDictionary(new object[]
                    {
                        Resources.Strings.Bgr(), operation.Item1.Id.Value,
                        Resources.Strings.cSG(), operation.Item3,
                        Resources.Strings.cSg(), GetParameterText(operation.Item2)
                    }));
                }
            }
        }

        private sealed class StringParameterSetter
        {
            public Parameter parameter;
            public string value;

            internal void Apply()
            {
                parameter.Set(value);
            }
        }

        /// <summary>
        /// The int and double setters reach the parameter through owner, so all three setter kinds
        /// write the same Parameter. They differ only in which Set overload the value's type
        /// selects.
        /// </summary>
        private sealed class IntParameterSetter
        {
            public int value;
            public StringParameterSetter owner;

            internal void Apply()
            {
                owner.parameter.Set(value);
            }
        }

        private sealed class DoubleParameterSetter
        {
            public double value;
            public StringParameterSetter owner;

            internal void Apply()
            {
                owner.parameter.Set(value);
            }
        }

        private sealed class ElementInfoFormatter
        {
            public Document document;
            public Func<long, object> idSelector;

            internal object FormatGroup((string, List<long>) group)
            {
                // Returns the full id array but detailed entries for only the first six ids.
                // idSelector is filled with FormatElement on first use and reused on later calls,
                // unless the caller has already supplied another delegate.
                return ToDictionary(new object[]
                {
                    Resources.Strings.SO(), group.Item1,
                    Resources.Strings.Cxa(), group.Item2.ToArray(),
                    Resources.Strings.CxN(), group.Item2.Take(6).Select(idSelector ?? (idSelector = FormatElement)).ToArray()
                });
            }

            internal object FormatElement(long id)
            {
                // Looks up the element by id and reports it with its category name and a label
                // truncated to 60 characters.
                Element element = document.GetElement(new ElementId(id));
                return ToDictionary(new object[]
                {
                    Resources.Strings.Bgr(), id,
                    Resources.Strings.aAi(), GetCategoryName(element),
                    Resources.Strings.akK(), Truncate(GetElementLabel(element), 60)
                });
            }
        }

        private sealed class ReportBuilder
        {
            public string name;
            public string[] fields;

            internal Dictionary<string, object> BuildReport(string kind)
            {
                // Builds a nested request description with five outer entries from
                // CreateToolRequest. The first three include kind in their text, and the fifth
                // names name and holds a nested request. Its first entry carries fields, and its
                // first three keys are marked required. The outer request has no required keys,
                // and its own text also includes kind.
                return CreateRequestWithRequirements(ToDictionary(new object[]
                {
                    Resources.Strings.Cvs(), CreateToolRequest(Resources.Strings.CtA(), Resources.Strings.cSK() + kind + Resources.Strings.cSk(), Array.Empty<object>()),
                    Resources.Strings.CvT(), CreateToolRequest(Resources.Strings.CtA(), Resources.Strings.cSL() + kind + Resources.Strings.cSl(), Array.Empty<object>()),
                    Resources.Strings.Cvt(), CreateToolRequest(Resources.Strings.CtA(), Resources.Strings.cSM() + kind + Resources.Strings.cSm(), Array.Empty<object>()),
                    Resources.Strings.CvU(), CreateToolRequest(Resources.Strings.CtA(), Resources.Strings.cSN(), Array.Empty<object>()),
                    Resources.Strings.Cvu(), CreateToolRequest(Resources.Strings.CUv(), Resources.Strings.cSn() + name + Resources.Strings.F(), new object[]
                    {
                        Resources.Strings.CUw(), CreateRequestWithRequirements(ToDictionary(new object[]
                        {
                            Resources.Strings.SO(), CreateToolRequest(Resources.Strings.CTX(), Resources.Strings.cSO(), new object[] { Resources.Strings.CTY(), fields }),
                            Resources.Strings.CWD(), CreateToolRequest(Resources.Strings.BTj(), Resources.Strings.cSo(), Array.Empty<object>()),
                            Resources.Strings.CWd(), CreateToolRequest(Resources.Strings.CtA(), Resources.Strings.cSP(), Array.Empty<object>()),
                            Resources.Strings.td(), CreateToolRequest(Resources.Strings.CtM(), Resources.Strings.cSp(), Array.Empty<object>())
                        }), null, new string[] { Resources.Strings.SO(), Resources.Strings.CWD(), Resources.Strings.CWd() })
                    })
                }), Resources.Strings.cSQ() + kind + Resources.Strings.F(), Array.Empty<string>());
            }
        }

        private sealed class PipeItem
        {
            public Pipe pipe;
            public Func<PipeToolSupport.ResultMetric, double?> lengthGetter;

            internal double? GetPipeLength(PipeToolSupport.ResultMetric metric)
            {
                // Forwards the metric to ReadLengthParameter with the stored pipe; ElementItem
                // does the same for a general element.
                return ReadLengthParameter(pipe, metric);
            }
        }

        private sealed class ElementItem
        {
            public Element element;

            internal double? GetElementLength(PipeToolSupport.ResultMetric metric)
            {
                return ReadLengthParameter(element, metric);
            }
        }

        private sealed class ConnectorIdMatcher
        {
            public long id;
            public Document document;

            internal bool MatchesIdAndDocument(ElementHandle handle)
            {
                // Matches only when the handle's ViewId equals id and the handle's document equals
                // the stored one.
                return handle.ViewId == id && handle.Document.Equals(document);
            }
        }

        private sealed class ViewScopeMatcher
        {
            public Document document;
            public bool matchAll;
            public View view;

            internal bool IsValidInDocument(ElementHandle handle)
            {
                try
                {
                    // A handle whose document throws when accessed counts as invalid instead of
                    // letting the exception propagate.
                    return handle.Document.IsValidObject && handle.Document.Equals(document);
                }
                catch
                {
                    return false;
                }
            }

            internal bool MatchesViewScope(ElementHandle handle)
            {
                // && binds tighter than ||, so matchAll alone accepts every handle. Otherwise view
                // must be non-null and its id value must equal the handle's ViewId.
                return matchAll || view != null && handle.ViewId == view.Id.Value;
            }
        }

        private sealed class NameFilter
        {
            public Func<string, bool> nameTest;
            public Func<SampleResult, bool> itemTest;

            internal bool MatchesNameFilter(SampleResult item)
            {
                // Applies nameTest to the item's Category.
                return nameTest(item.Category);
            }
        }

        private sealed partial class ConnectorEnumerator : IEnumerable<Connector>, IEnumerable, IEnumerator<Connector>, IEnumerator, IDisposable
        {
            /// <summary>
            /// state drives MoveNext: 0 before the first call, -3 while the connector enumerator is
            /// open, 1 right after yielding a connector, and -1 once finished or disposed. The
            /// constructor takes the starting state and records the creating thread id.
            /// </summary>
            private int state;
            private Connector current;
            private int threadId;
            private Element current2;
            public Element SourceElement;
            private IEnumerator innerEnumerator;

            [DebuggerHidden]
            public ConnectorEnumerator(int state)
            {
                this.state = state;
                threadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Disposal only touches the inner enumerator while one is open (state -3 or 1), so
                // disposing before a run or after a completed one does nothing.
                if (state == -3 || state == 1)
                {
                    DisposeInner();
                }
            }

            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            // The manager comes from current2. A null manager ends the walk
                            // immediately, before any enumerator is opened.
                            ConnectorManager manager = GetConnectorManager(current2);
                            if (manager == null)
                            {
                                finished = true;
                                return false;
                            }
                            innerEnumerator = manager.Connectors.GetEnumerator();
                            state = -3;
                            break;
                        // Resuming after a yield: go back to -3 and continue the same inner
                        // enumerator from where it stopped.
                        case 1:
                            state = -3;
                            break;
                        default:
                            finished = true;
                            return false;
                    }

                    while (innerEnumerator.MoveNext())
                    {
                        Connector connector = (Connector)innerEnumerator.Current;
                        bool isPipeEnd;
                        // If reading Domain or ConnectorType throws, the connector counts as not a
                        // piping end connector, so it is skipped rather than ending the walk.
                        try
                        {
                            isPipeEnd = connector.Domain == Domain.DomainPiping && connector.ConnectorType == ConnectorType.End;
                        }
                        catch
                        {
                            isPipeEnd = false;
                        }
                        if (!isPipeEnd)
                        {
                            continue;
                        }
                        // Only piping connectors of type End get this far. State 1 marks that a
                        // connector is being held for the caller.
                        current = connector;
                        state = 1;
                        finished = true;
                        return true;
                    }

                    // The inner enumerator is exhausted: it is disposed and cleared, leaving state
                    // -1 so later calls return false.
                    DisposeInner();
                    innerEnumerator = null;
                    finished = true;
                    return false;
                }
                finally
                {
                    // finished stays false only when an exception escapes, so the inner enumerator
                    // is disposed before that exception propagates.
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void DisposeInner()
            {
                // Setting state to -1 first means any later MoveNext falls into the default case
                // and returns false.
                state = -1;
                IDisposable disposable = innerEnumerator as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }

            Connector IEnumerator<Connector>.Current
            {
                [DebuggerHidden]
                get
                {
                    // Returns the last connector yielded, or null before any connector was
                    // yielded.
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Restarting is not supported; a new enumeration needs a new instance.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }
    }
}
