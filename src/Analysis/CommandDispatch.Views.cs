using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Strings = Resources.Strings;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        /// <summary>
        /// Isometric of a run: the connected path from the start element (or the selection) to
        /// the water tank, found by the target id or, without one, by name through the
        /// connections. The path is shown in a new 3D view with everything else hidden.
        /// </summary>
        private static object CreatePipingSchedule(UIDocument uiDocument, Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            ValidateKeys(args, Strings.cEN(), Strings.cEO(), Strings.cEP());
            EnsureEditableDocument(document);
            long startId = ReadOptionalLong(args, Strings.cEN(), null, 1, long.MaxValue) ?? GetSelectedIds(uiDocument)[0];
            long? targetId = ReadOptionalLong(args, Strings.cEO(), null, 1, long.MaxValue);
            bool open = ReadOptionalBool(args, Strings.cEP(), false);
            Element start = document.GetElement(new ElementId(startId));
            if (start == null)
                throw new AssistantException(Strings.aKW() + startId + Strings.CyV());
            if (targetId != null && document.GetElement(new ElementId(targetId.Value)) == null)
                throw new AssistantException(Strings.aKW() + targetId + Strings.CyV());
            List<long> path = FindConnectedPath(document, start, targetId);
            if (path == null)
                throw new AssistantException(targetId != null
                    ? "Não há ligação pelos conectores entre " + startId + " e " + targetId + "."
                    : "Nenhuma caixa d'água ou reservatório foi encontrado pelas ligações a partir de " + startId + ". Informe o id da caixa (" + Strings.cEO() + ").");
            List<ElementId> ids = path.Select(DelegateCache.Instance.ToElementId).ToList();
            ShowConfirmation("Criar a vista isométrica do trecho " + startId + " → " + path[path.Count - 1] + "?",
                ids.Count + " elementos no caminho; os demais ficam ocultos na nova vista 3D.", context);
            return DescribeCreatedView(uiDocument, document, CreateViewInTransaction(document, ids, SanitizeName("Isométrico " + startId + " - " + path[path.Count - 1])), ids, open, Strings.CZz());
        }

        /// <summary>
        /// A 3D view that shows only the given elements (or the selection), framed by a section
        /// box around them.
        /// </summary>
        private static object CreateElementSchedule(UIDocument uiDocument, Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            ValidateKeys(args, Strings.Cxa(), Strings.BgS());
            EnsureEditableDocument(document);
            List<long> requested = ReadIdList(args, Strings.Cxa()) ?? GetSelectedIds(uiDocument);
            List<ElementId> ids = requested.Select(DelegateCache.Instance.ToElementId).Where(id => document.GetElement(id) != null).ToList();
            if (ids.Count == 0)
                throw new AssistantException(Strings.ceg());
            string name = SanitizeName(ReadOptionalString2(args, Strings.BgS()) ?? "3D elementos");
            ShowConfirmation("Criar a vista 3D " + FormatInlineValue(name) + "?", ids.Count + " elementos visíveis; os demais ficam ocultos na nova vista.", context);
            return DescribeCreatedView(uiDocument, document, CreateViewInTransaction(document, ids, name), ids, true, Strings.CzA());
        }

        private static object DescribeCreatedView(UIDocument uiDocument, Document document, View3DContext created, List<ElementId> ids, bool open, string tool)
        {
            if (open)
                RequestView(uiDocument, created.View);
            double length = MeasurePipeLength(document, ids, out int pipes);
            LogError(tool, ids.Count, created.View.Name);
            return ToDictionary(new object[]
            {
                Strings.CRd(), "Vista " + created.View.Name + " criada" + (open ? " e aberta." : "."),
                Strings.ts(), created.View.Name,
                Strings.Bgr(), created.View.Id.Value,
                Strings.CxN(), ids.Count,
                "ocultos", created.ViewIndex,
                "tubos", pipes,
                Strings.CvT(), length,
                Strings.Cxa(), ids.Take(200).Select(id => (object)id.Value).ToArray()
            });
        }

        /// <summary>
        /// Breadth-first search over the connector graph, so the path found is the one with the
        /// fewest elements. Without a target, the first element whose name marks a water tank
        /// ends the search. Null when nothing is reached.
        /// </summary>
        private static List<long> FindConnectedPath(Document document, Element start, long? targetId)
        {
            Dictionary<long, long> previous = new Dictionary<long, long> { { start.Id.Value, -1L } };
            Queue<Element> queue = new Queue<Element>();
            queue.Enqueue(start);
            while (queue.Count > 0 && previous.Count < 20000)
            {
                Element element = queue.Dequeue();
                bool reached = targetId != null ? element.Id.Value == targetId.Value : element.Id != start.Id && IsWaterTank(element);
                if (reached)
                {
                    List<long> path = new List<long>();
                    for (long id = element.Id.Value; id != -1L; id = previous[id])
                        path.Insert(0, id);
                    return path;
                }
                foreach (Connector connector in EnumerateConnectors(element))
                {
                    ConnectorSet references;
                    try
                    {
                        if (!connector.IsConnected) continue;
                        references = connector.AllRefs;
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (Connector reference in references)
                    {
                        Element owner = reference.Owner;
                        if (owner == null || previous.ContainsKey(owner.Id.Value)) continue;
                        previous[owner.Id.Value] = element.Id.Value;
                        queue.Enqueue(owner);
                    }
                }
            }
            return null;
        }

        private static bool IsWaterTank(Element element)
        {
            if (element is MEPCurve) return false;
            string name = GetElementLabel(element) + Strings.es() + element.Name;
            return DelegateCache.Instance.StartsWithKnownPrefix(Helpers.NormalizeText(GetElementLabel(element))) || DelegateCache.Instance.ContainsFilterText(name);
        }

        /// <summary>
        /// The fields a schedule of the category can show, read from a schedule made for the
        /// purpose and then discarded.
        /// </summary>
        private static object DescribeCategory(Document document, Dictionary<string, object> args)
        {
            ValidateKeys(args, Strings.cdG());
            var category = ReadScheduleCategory(args);
            List<(string, string, bool)> fields = ReadSchedulableFields(document, category.Item2)
                .Select(entry => DescribeScheduleEntry(document, entry))
                .OrderBy(DelegateCache.Instance.DescribeOptionalRow)
                .ThenBy(DelegateCache.Instance.CategoryItemName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            return ToDictionary(new object[]
            {
                Strings.cdG(), category.Item1,
                Strings.aum(), fields.Count,
                Strings.BMc(), fields.Take(MaxRowCount).Select(DelegateCache.Instance.DescribeBoolRow).ToArray(),
                Strings.CxY(), fields.Count > MaxRowCount
            });
        }

        /// <summary>
        /// Creates a schedule of the category with the given fields, filters, sorting, grouping
        /// and totals. Every name is checked against the category's fields before the user is
        /// asked, and fields used only to filter, sort or group are added hidden.
        /// </summary>
        private static object CreateSchedule(UIDocument uiDocument, Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            ValidateKeys(args, Strings.cdG(), Strings.BgS(), Strings.cEV(), Strings.cEW(), Strings.cEx(), Strings.cEy(), Strings.cEz(), Strings.cea(), Strings.ceb());
            EnsureEditableDocument(document);
            var category = ReadScheduleCategory(args);
            string name = SanitizeName(ReadOptionalString2(args, Strings.BgS()) ?? throw new AssistantException(Strings.Cyh()));
            List<string> shown = ReadStringList(args, Strings.cEV(), 40);
            if (shown.Count == 0)
                throw new AssistantException(Strings.RB() + Strings.cEV() + Strings.ced());
            List<ScheduleFieldEntry> filters = GetList(args, Strings.cEW(), MaxFieldCount)?.Select(DelegateCache.Instance.AsDictionary).Select(ReadScheduleFilter).ToList() ?? new List<ScheduleFieldEntry>();
            List<(string, bool, bool)> sorts = ReadStringList(args, Strings.cEx(), 4).Select(DelegateCache.Instance.ParseFlagPlain).ToList();
            List<(string, bool, bool)> groups = ReadStringList(args, Strings.cEy(), 4).Select(DelegateCache.Instance.ParseFlagForced).ToList();
            bool totals = ReadOptionalBool(args, Strings.cEz(), true);
            List<string> totalled = ReadStringList(args, Strings.cea(), 40);
            bool open = ReadOptionalBool(args, Strings.ceb(), false);

            List<ScheduleEntry> entries = ReadSchedulableFields(document, category.Item2);
            string[] names = shown.Concat(filters.Select(DelegateCache.Instance.ScheduleFieldName)).Concat(groups.Select(DelegateCache.Instance.DescribeBoolRow))
                .Concat(sorts.Select(DelegateCache.Instance.DescribeBoolRow)).Concat(totalled).Distinct().ToArray();
            Dictionary<string, ScheduleEntry> matches = MatchByName(names, entries, DelegateCache.Instance.ScheduleEntryName, DelegateCache.Instance.ScheduleEntryOrdinal, out List<string> missing);
            if (missing.Count > 0)
                throw new AssistantException(Strings.qo() + string.Join(Strings.dr(), missing.Select(DelegateCache.Instance.QuotedText)) + Strings.crx() + " " + JoinLimited(entries.Select(DelegateCache.Instance.ScheduleEntryName).Distinct(), 60));
            ScheduleValueFormatter formatter = new ScheduleValueFormatter
            {
                values = matches.ToDictionary(pair => pair.Key, pair => DescribeScheduleEntry(document, pair.Value)),
                culture = InvariantCulture
            };

            List<string> details = new List<string> { "Categoria: " + category.Item1, "Campos: " + string.Join(Strings.dr(), shown.Select(formatter.FormatName)) };
            details.AddRange(filters.Select(formatter.FormatField).Select(text => "Filtro: " + text));
            if (groups.Count > 0) details.Add("Agrupar: " + string.Join(Strings.dr(), groups.Select(formatter.FormatTupleWithFlag)));
            if (sorts.Count > 0) details.Add("Ordenar: " + string.Join(Strings.dr(), sorts.Select(formatter.FormatTupleWithFlag)));
            if (totalled.Count > 0) details.Add("Totais: " + string.Join(Strings.dr(), totalled.Select(formatter.FormatValue)));
            ShowReportDialog("Criar a tabela " + FormatInlineValue(name) + "?", "A tabela será criada no projeto.", details, new List<string>(), context);

            ViewSchedule schedule = null;
            RunInTransactionGroup(document, Strings.cEt(), () =>
            {
                schedule = ViewSchedule.CreateSchedule(document, new ElementId(category.Item2));
                schedule.Name = MakeUniqueName(name, GetViewNames(document));
                ScheduleFieldResolver resolver = new ScheduleFieldResolver { fieldCache = new Dictionary<string, ScheduleField>(), fields = entries, definition = schedule.Definition, formatter = formatter };
                foreach (string key in shown)
                    resolver.GetOrAddField(key, false);
                foreach (ScheduleFieldEntry filter in filters)
                    schedule.Definition.AddFilter(CreateScheduleFilter(resolver.GetOrAddField(filter.FieldName, true), filter));
                foreach ((string, bool, bool) sort in groups.Concat(sorts))
                {
                    ScheduleSortGroupField sortField = new ScheduleSortGroupField(resolver.GetOrAddField(sort.Item1, true).FieldId, sort.Item2 ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending);
                    sortField.ShowHeader = sort.Item3;
                    sortField.ShowFooter = sort.Item3 && totals;
                    schedule.Definition.AddSortGroupField(sortField);
                }
                foreach (string key in totalled)
                    resolver.GetOrAddField(key, false).DisplayType = ScheduleFieldDisplayType.Totals;
                schedule.Definition.ShowGrandTotal = totals;
            });
            if (open)
                RequestView(uiDocument, schedule);
            LogError(Strings.CZy(), shown.Count, schedule.Name);
            return ToDictionary(new object[]
            {
                Strings.CRd(), "Tabela " + schedule.Name + " criada" + (open ? " e aberta." : "."),
                Strings.Bgr(), schedule.Id.Value,
                Strings.akK(), schedule.Name,
                Strings.cdG(), category.Item1,
                Strings.cEV(), shown.Select(formatter.GetValue).ToArray(),
                Strings.cEW(), filters.Select(formatter.FormatField).ToArray()
            });
        }

        private static (string, BuiltInCategory, string, string[]) ReadScheduleCategory(Dictionary<string, object> args)
        {
            string name = ReadOptionalString2(args, Strings.cdG()) ?? throw new AssistantException(Strings.RB() + Strings.cdG() + Strings.up());
            int index = TextUtils.FindCategoryIndex(name);
            if (index < 0 || CategoryDefinitions[index].Item2 == BuiltInCategory.INVALID)
                throw new AssistantException(Strings.cCj() + Truncate(name, 40) + Strings.cCK() + string.Join(Strings.dr(), CategoryDefinitions.Select(DelegateCache.Instance.CategoryItemName)) + Strings.F());
            return CategoryDefinitions[index];
        }

        private static List<ScheduleEntry> ReadSchedulableFields(Document document, BuiltInCategory category)
        {
            using (Transaction transaction = new Transaction(document, Strings.cEt()))
            {
                transaction.Start();
                ViewSchedule schedule = ViewSchedule.CreateSchedule(document, new ElementId(category));
                List<ScheduleEntry> entries = schedule.Definition.GetSchedulableFields()
                    .Select(field => new ScheduleEntry { Name = field.GetName(document), FieldType = field.FieldType, SchedulableField = field })
                    .Where(entry => !string.IsNullOrEmpty(entry.Name))
                    .ToList();
                document.Delete(schedule.Id);
                transaction.RollBack();
                return entries;
            }
        }

        /// <summary>Name, field type and whether the field holds a number that can be totalled.</summary>
        private static (string, string, bool) DescribeScheduleEntry(Document document, ScheduleEntry entry)
        {
            bool numeric = entry.FieldType == ScheduleFieldType.Count;
            try
            {
                ElementId id = entry.SchedulableField.ParameterId;
                StorageType storage = id.Value < 0L ? document.get_TypeOfStorage((BuiltInParameter)id.Value) : ((document.GetElement(id) as ParameterElement)?.GetDefinition()?.GetDataType() is ForgeTypeId type && UnitUtils.IsMeasurableSpec(type) ? StorageType.Double : StorageType.None);
                numeric |= storage == StorageType.Double || storage == StorageType.Integer;
            }
            catch
            {
            }
            return (entry.Name, entry.FieldType.ToString(), numeric);
        }

        private static ScheduleFieldEntry ReadScheduleFilter(Dictionary<string, object> spec)
        {
            ValidateKeys(spec, Strings.cEw(), Strings.cbc(), Strings.CxJ());
            ScheduleFieldEntry entry = new ScheduleFieldEntry
            {
                FieldName = ReadOptionalString2(spec, Strings.cEw()) ?? throw new AssistantException(Strings.cbL()),
                Condition = ReadOptionalString2(spec, Strings.cbc()) ?? Strings.cbp(),
                Value = spec.ContainsKey(Strings.CxJ()) ? spec[Strings.CxJ()] : null
            };
            if (!FilterTypeByName.ContainsKey(entry.Condition))
                throw new AssistantException(Strings.cbl() + Truncate(entry.FieldName, 60) + Strings.cbM() + string.Join(Strings.dr(), FilterTypeByName.Keys) + Strings.F());
            if (entry.Value == null || (entry.Value is string text && text.Trim().Length == 0))
                throw new AssistantException(Strings.cbm() + Truncate(entry.FieldName, 60) + Strings.cbN());
            return entry;
        }

        /// <summary>Numbers filter as numbers except for the text-only conditions.</summary>
        private static ScheduleFilter CreateScheduleFilter(ScheduleField field, ScheduleFieldEntry entry)
        {
            ScheduleFilterType type = FilterTypeByName[entry.Condition];
            double? number = entry.Value is string ? null : Helpers.ParseNumber(entry.Value);
            if (number != null && type != ScheduleFilterType.Contains && type != ScheduleFilterType.BeginsWith)
                return new ScheduleFilter(field.FieldId, type, number.Value);
            return new ScheduleFilter(field.FieldId, type, Convert.ToString(entry.Value, InvariantCulture));
        }

        /// <summary>Instance fields first, then type fields, the count and the rest.</summary>
        private static int MapFieldType(ScheduleFieldType type)
        {
            switch (type)
            {
                case ScheduleFieldType.Instance: return 0;
                case ScheduleFieldType.ElementType: return 1;
                case ScheduleFieldType.Count: return 2;
                default: return 3;
            }
        }

        /// <summary>
        /// Finds each name among the items, first ignoring case, then also ignoring accents and
        /// spacing; among several matches the lowest rank wins. Names found nowhere go to
        /// missing.
        /// </summary>
        private static Dictionary<string, T> MatchByName<T>(string[] names, List<T> items, Func<T, string> nameOf, Func<T, int> rank, out List<string> missing)
        {
            KeySelector<T> selector = new KeySelector<T> { Selector = nameOf };
            Dictionary<string, T> result = new Dictionary<string, T>();
            missing = new List<string>();
            foreach (string name in names)
            {
                ValueMatcher<T> matcher = new ValueMatcher<T> { expected = name, keySelector = selector };
                List<T> found = items.Where(matcher.MatchesExact).ToList();
                if (found.Count == 0)
                    found = items.Where(matcher.MatchesNormalized).ToList();
                if (found.Count == 0)
                    missing.Add(name);
                else
                    result[name] = found.OrderBy(rank).First();
            }
            return result;
        }
    }
}
