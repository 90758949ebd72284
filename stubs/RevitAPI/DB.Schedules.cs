// Stand-in for the host's API (Autodesk.Revit.DB): schedules, their definitions (fields, filters, sorting),
// the table data of their header and body, and schedule placement on sheets. A schedule's rows and fields are
// the elements of its category (of every category for a multi-category schedule), or for a key schedule the key
// elements that its body rows create.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType { Instance, ElementType, Count }

    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, LessThan, Contains, BeginsWith, HasParameter, HasValue, HasNoValue }

    public enum ScheduleSortOrder { Ascending, Descending }

    public enum ScheduleFieldDisplayType { Totals }

    public enum ScheduleHorizontalAlignment { Left, Center }

    public enum SectionType { Header, Body }

    public enum HorizontalAlignmentStyle { Left, Center, Right }

    public class ViewSchedule : View
    {
        private readonly TableData tableData;

        private ViewSchedule(Document document, ElementId categoryId, bool key) : base(document, "Schedule", ViewType.Schedule)
        {
            Definition = new ScheduleDefinition(this, categoryId, key);
            tableData = new TableData(this);
            if (key) KeyScheduleParameterName = "Key Name";
        }

        public ScheduleDefinition Definition { get; }

        public string KeyScheduleParameterName { get; set; } = string.Empty;

        /// <summary>
        /// Any category is accepted here, while Revit throws for a category that cannot be
        /// scheduled.
        /// </summary>
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => new ViewSchedule(document, categoryId, false);

        public static ViewSchedule CreateKeySchedule(Document document, ElementId categoryId)
        {
            if (Category.GetCategory(document, categoryId) == null) throw new Exceptions.ArgumentException("The category is not valid for a key schedule.");
            return new ViewSchedule(document, categoryId, true);
        }

        public TableData GetTableData() => tableData;

        /// <summary>
        /// Does nothing: this stub reads body cells from the elements on every call.
        /// </summary>
        public void RefreshData() { }

        /// <summary>The elements that make the schedule's rows.</summary>
        internal IEnumerable<Element> RowElements()
        {
            if (Definition.IsKeySchedule) return Document.Elements.Where(e => e.OwnerViewId == Id);
            return Document.Elements.Where(e => !(e is ElementType) && e.OwnerViewId == ElementId.InvalidElementId && e.Category != null
                && (Definition.CategoryId == ElementId.InvalidElementId || e.Category.Id == Definition.CategoryId)
                && Definition.Passes(e));
        }

        internal Element AddKeyRow()
        {
            var row = new Element(Document, (BuiltInCategory)Definition.CategoryId.Value) { OwnerViewId = Id, Name = "Key" };
            row.AddParameter(BuiltInParameter.REF_TABLE_ELEM_NAME, StorageType.String);
            return row;
        }
    }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        internal ScheduleFieldId(int value) { IntegerValue = value; }

        public int IntegerValue { get; }

        public bool Equals(ScheduleFieldId other) => !(other is null) && other.IntegerValue == IntegerValue;

        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);

        public override int GetHashCode() => IntegerValue;

        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule schedule;
        private readonly List<ScheduleField> fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> filters = new List<ScheduleFilter>();
        private readonly List<ScheduleSortGroupField> sortGroups = new List<ScheduleSortGroupField>();
        private int nextFieldId;

        internal ScheduleDefinition(ViewSchedule schedule, ElementId categoryId, bool key)
        {
            this.schedule = schedule;
            CategoryId = categoryId;
            IsKeySchedule = key;
        }

        public ElementId CategoryId { get; }

        public bool IsKeySchedule { get; }

        public bool IsItemized { get; set; } = true;

        public bool ShowGrandTotal { get; set; }

        public bool ShowHeaders { get; set; } = true;

        public bool ShowTitle { get; set; } = true;

        public IList<SchedulableField> GetSchedulableFields()
        {
            var result = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId, "Count") };
            var seen = new HashSet<ElementId>();
            IEnumerable<Element> source = IsKeySchedule
                ? schedule.Document.Elements.Where(e => e.OwnerViewId == schedule.Id)
                : schedule.Document.Elements.Where(e => !(e is ElementType) && e.Category != null
                    && (CategoryId == ElementId.InvalidElementId || e.Category.Id == CategoryId));
            IEnumerable<Parameter> parameters = source.SelectMany(e => e.Parameters);
            if (IsKeySchedule)
                parameters = parameters.Concat(schedule.Document.ParameterBindings.ForwardIteratorDefinitions()
                    .Where(d => d.Item2.Categories.Contains(Category.GetCategory(schedule.Document, CategoryId)))
                    .Select(d => new Parameter(null, d.Item1, SpecTypeId.StorageFor(d.Item1.GetDataType()))));
            foreach (Parameter parameter in parameters)
                if (parameter.Definition != null && seen.Add(parameter.Id))
                    result.Add(new SchedulableField(ScheduleFieldType.Instance, parameter.Id, parameter.Definition.Name));
            return result;
        }

        public ScheduleField AddField(SchedulableField field)
        {
            var added = new ScheduleField(new ScheduleFieldId(nextFieldId++), field.FieldType, field.ParameterId, field.Name);
            fields.Add(added);
            return added;
        }

        public ScheduleField AddField(ScheduleFieldType type) =>
            AddField(new SchedulableField(type, ElementId.InvalidElementId, type.ToString()));

        /// <summary>
        /// A parameter that cannot be scheduled still gets a field here, named by its id, while
        /// Revit throws instead.
        /// </summary>
        public ScheduleField AddField(ScheduleFieldType type, ElementId parameterId) =>
            AddField(GetSchedulableFields().FirstOrDefault(f => f.ParameterId == parameterId) ?? new SchedulableField(type, parameterId, parameterId.ToString()));

        public int GetFieldCount() => fields.Count;

        public ScheduleField GetField(int index) => fields[index];

        public ScheduleField GetField(ScheduleFieldId id) => fields.First(f => f.FieldId == id);

        public ScheduleFieldId GetFieldId(int index) => fields[index].FieldId;

        public IList<ScheduleFieldId> GetFieldOrder() => fields.Select(f => f.FieldId).ToList();

        public void SetFieldOrder(IList<ScheduleFieldId> order)
        {
            if (order.Count != fields.Count || order.Distinct().Count() != fields.Count)
                throw new Exceptions.ArgumentException("The order must hold every field once.");
            List<ScheduleField> ordered = order.Select(GetField).ToList();
            fields.Clear();
            fields.AddRange(ordered);
        }

        public void RemoveField(ScheduleFieldId id)
        {
            fields.RemoveAll(f => f.FieldId == id);
            filters.RemoveAll(f => f.FieldId == id);
            sortGroups.RemoveAll(f => f.FieldId == id);
        }

        public void AddFilter(ScheduleFilter filter)
        {
            if (!fields.Any(f => f.FieldId == filter.FieldId)) throw new Exceptions.ArgumentException("The filter's field is not in the schedule.");
            filters.Add(filter);
        }

        public int GetFilterCount() => filters.Count;

        public ScheduleFilter GetFilter(int index) => filters[index];

        public void ClearFilters() => filters.Clear();

        public void AddSortGroupField(ScheduleSortGroupField field) => sortGroups.Add(field);

        public int GetSortGroupFieldCount() => sortGroups.Count;

        public ScheduleSortGroupField GetSortGroupField(int index) => sortGroups[index];

        public void RemoveSortGroupField(int index) => sortGroups.RemoveAt(index);

        public void ClearSortGroupFields() => sortGroups.Clear();

        internal bool Passes(Element element) => filters.All(f => f.Passes(element, GetField(f.FieldId)));
    }

    public class SchedulableField
    {
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name = null)
        {
            FieldType = fieldType;
            ParameterId = parameterId;
            Name = name ?? parameterId.ToString();
        }

        internal string Name { get; }

        public ScheduleFieldType FieldType { get; }

        public ElementId ParameterId { get; }

        public string GetName(Document document) => Name;
    }

    public class ScheduleField
    {
        private string heading;

        internal ScheduleField(ScheduleFieldId id, ScheduleFieldType type, ElementId parameterId, string name)
        {
            FieldId = id;
            FieldType = type;
            ParameterId = parameterId;
            Name = name;
        }

        internal string Name { get; }

        public ScheduleFieldId FieldId { get; }

        public ScheduleFieldType FieldType { get; }

        public ElementId ParameterId { get; }

        public string ColumnHeading { get => heading ?? Name; set => heading = value; }

        public bool IsHidden { get; set; }

        public ScheduleFieldDisplayType DisplayType { get; set; }

        public double GridColumnWidth { get; set; } = 0.1;

        public double SheetColumnWidth { get; set; } = 0.1;

        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; }

        public FormatOptions FormatOptions { get; private set; } = new FormatOptions();

        public string GetName() => Name;

        public void SetFormatOptions(FormatOptions options) { FormatOptions = options; }

        public FormatOptions GetFormatOptions() => FormatOptions;
    }

    public class ScheduleFilter
    {
        private readonly object value;

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType)
        {
            FieldId = fieldId;
            FilterType = filterType;
        }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { this.value = value; }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { this.value = value; }

        public ScheduleFieldId FieldId { get; }

        public ScheduleFilterType FilterType { get; }

        public bool IsStringValue => value is string;

        public string GetStringValue() => value as string;

        internal bool Passes(Element element, ScheduleField field)
        {
            Parameter parameter = element.Parameters.FirstOrDefault(p => p.Id == field.ParameterId);
            string text = parameter == null ? null : parameter.AsString() ?? parameter.AsValueString();
            switch (FilterType)
            {
                case ScheduleFilterType.HasParameter: return parameter != null;
                case ScheduleFilterType.HasValue: return !string.IsNullOrEmpty(text);
                case ScheduleFilterType.HasNoValue: return string.IsNullOrEmpty(text);
                case ScheduleFilterType.Equal: return string.Equals(text ?? string.Empty, Convert.ToString(value), StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotEqual: return !string.Equals(text ?? string.Empty, Convert.ToString(value), StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.Contains: return (text ?? string.Empty).IndexOf(Convert.ToString(value), StringComparison.OrdinalIgnoreCase) >= 0;
                case ScheduleFilterType.BeginsWith: return (text ?? string.Empty).StartsWith(Convert.ToString(value), StringComparison.OrdinalIgnoreCase);
                // GreaterThan and LessThan let every element pass here, while Revit compares the
                // values. The other filter types compare the shown text, ignoring case.
                default: return true;
            }
        }
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder order)
        {
            FieldId = fieldId;
            SortOrder = order;
        }

        public ScheduleFieldId FieldId { get; }

        public ScheduleSortOrder SortOrder { get; set; }

        public bool ShowBlankLine { get; set; }

        public bool ShowFooter { get; set; }

        public bool ShowHeader { get; set; }
    }

    public class ScheduleSheetInstance : Element
    {
        public ScheduleSheetInstance(Document document, ElementId sheetId, ElementId scheduleId) : base(document)
        {
            OwnerViewId = sheetId;
            ScheduleId = scheduleId;
        }

        public ElementId ScheduleId { get; }
    }

    public class TableData
    {
        private readonly TableSectionData header;
        private readonly TableSectionData body;

        internal TableData(ViewSchedule schedule)
        {
            header = new TableSectionData(null);
            body = new TableSectionData(schedule);
        }

        public TableSectionData GetSectionData(SectionType section) =>
            section == SectionType.Header ? header : section == SectionType.Body ? body : null;
    }

    /// <summary>A grid of cells. The body of a schedule shows its rows; inserting a body row of a key schedule adds a key.</summary>
    public class TableSectionData
    {
        private readonly ViewSchedule schedule;
        private readonly List<List<string>> cells = new List<List<string>> { new List<string> { string.Empty } };
        private readonly Dictionary<(int, int), TableCellStyle> styles = new Dictionary<(int, int), TableCellStyle>();
        private readonly List<TableMergedCell> merged = new List<TableMergedCell>();

        internal TableSectionData(ViewSchedule schedule) { this.schedule = schedule; }

        /// <summary>
        /// Here row 0 of the body is the first row element, while in Revit the body section starts
        /// with the column heading rows.
        /// </summary>
        public int NumberOfRows => schedule != null ? BodyRows().Count : cells.Count;

        public int NumberOfColumns => schedule != null ? Math.Max(1, schedule.Definition.GetFieldOrder().Count) : cells[0].Count;

        public int FirstRowNumber => 0;

        public int FirstColumnNumber => 0;

        public int LastRowNumber => NumberOfRows - 1;

        public int LastColumnNumber => NumberOfColumns - 1;

        public void RefreshData() { }

        public bool CanInsertRow(int row) => schedule == null ? row >= 0 && row <= cells.Count : schedule.Definition.IsKeySchedule && row >= 0 && row <= NumberOfRows;

        public bool CanInsertColumn(int column) => schedule == null && column >= 0 && column <= cells[0].Count;

        public void InsertRow(int row)
        {
            if (!CanInsertRow(row)) throw new Exceptions.ArgumentException("A row cannot be inserted here.");
            if (schedule != null) { schedule.AddKeyRow(); return; }
            cells.Insert(row, Enumerable.Repeat(string.Empty, cells[0].Count).ToList());
        }

        public void InsertColumn(int column)
        {
            if (!CanInsertColumn(column)) throw new Exceptions.ArgumentException("A column cannot be inserted here.");
            foreach (List<string> line in cells) line.Insert(column, string.Empty);
        }

        public void RemoveRow(int row)
        {
            if (schedule != null)
            {
                List<Element> rows = BodyRows();
                if (row < 0 || row >= rows.Count) throw new Exceptions.ArgumentOutOfRangeException("row");
                schedule.Document.Delete(rows[row].Id);
                return;
            }
            if (row < 0 || row >= cells.Count || cells.Count == 1) throw new Exceptions.ArgumentOutOfRangeException("row");
            cells.RemoveAt(row);
        }

        public string GetCellText(int row, int column)
        {
            if (schedule == null) return cells[row][column];
            Element element = BodyRows()[row];
            ScheduleField field = schedule.Definition.GetField(schedule.Definition.GetFieldOrder()[column]);
            Parameter parameter = element.Parameters.FirstOrDefault(p => p.Id == field.ParameterId);
            return parameter == null ? string.Empty : parameter.AsString() ?? parameter.AsValueString() ?? string.Empty;
        }

        public void SetCellText(int row, int column, string text)
        {
            if (schedule != null) throw new Exceptions.InvalidOperationException("Body cells show element values.");
            cells[row][column] = text;
        }

        public TableCellStyle GetTableCellStyle(int row, int column) =>
            styles.TryGetValue((row, column), out TableCellStyle style) ? style : new TableCellStyle();

        public void SetCellStyle(int row, int column, TableCellStyle style) { styles[(row, column)] = style; }

        public void MergeCells(TableMergedCell cell)
        {
            merged.RemoveAll(m => m.Top == cell.Top && m.Left == cell.Left);
            merged.Add(cell);
        }

        public TableMergedCell GetMergedCell(int row, int column) =>
            merged.FirstOrDefault(m => row >= m.Top && row <= m.Bottom && column >= m.Left && column <= m.Right)
            ?? new TableMergedCell(row, column, row, column);

        private List<Element> BodyRows() => schedule.RowElements().ToList();
    }

    public class TableMergedCell
    {
        public TableMergedCell(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
    }

    public class TableCellStyle
    {
        private TableCellStyleOverrideOptions options = new TableCellStyleOverrideOptions();

        public Color BackgroundColor { get; set; } = new Color(255, 255, 255);
        public Color TextColor { get; set; } = new Color(0, 0, 0);
        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; }
        public bool IsFontBold { get; set; }
        public bool IsFontItalic { get; set; }

        public TableCellStyleOverrideOptions GetCellStyleOverrideOptions() => options;

        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions overrideOptions) { options = overrideOptions; }
    }

    public class TableCellStyleOverrideOptions
    {
        public bool BackgroundColor { get; set; }
        public bool Bold { get; set; }
        public bool FontColor { get; set; }
        public bool HorizontalAlignment { get; set; }
        public bool Italics { get; set; }
    }
}
