// Stand-in for the host's API (Autodesk.Revit.DB): parameters, definitions, shared-parameter files, bindings,
// type ids and unit conversion. Written from the add-in's callers. A shared-parameter file is kept as plain
// tab-separated GROUP and PARAM lines; other lines are passed over, so an empty file opens with no groups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Parameter
    {
        private object value;

        internal Parameter(Element element, Definition definition, StorageType storageType)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
        }

        public Element Element { get; }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public bool IsReadOnly { get; set; }

        public bool HasValue => value != null;

        public bool IsShared => Definition is ExternalDefinition;

        public Guid GUID => Definition is ExternalDefinition e ? e.GUID : throw new InvalidOperationException("The parameter is not shared.");

        public ElementId Id => Definition is InternalDefinition i ? i.Id : (Definition as ExternalDefinition)?.Id ?? ElementId.InvalidElementId;

        /// <summary>A value computed from the element (length, diameter); such a parameter reads it live.</summary>
        internal Func<object> Getter { get; set; }

        internal Action<object> Setter { get; set; }

        private object Current => Getter != null ? Getter() : value;

        public double AsDouble() => Current is double d ? d : Current is int i ? i : 0.0;

        public int AsInteger() => Current is int i ? i : Current is double d ? (int)d : 0;

        public string AsString() => StorageType == StorageType.String ? Current as string : null;

        public ElementId AsElementId() => Current as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            object current = Current;
            switch (current)
            {
                case null: return null;
                // A double is written in internal units with at most three decimals, with no unit
                // conversion or unit symbol. Revit's AsValueString formats the value by the
                // document's units.
                case double d: return d.ToString("0.###", CultureInfo.InvariantCulture);
                case ElementId id: return Element?.Document?.GetElement(id)?.Name ?? (id.Value < 0 ? null : id.ToString());
                default: return Convert.ToString(current, CultureInfo.InvariantCulture);
            }
        }

        public bool Set(double newValue) => Store(StorageType.Double, newValue);

        public bool Set(int newValue) => StorageType == StorageType.Double ? Store(StorageType.Double, (double)newValue) : Store(StorageType.Integer, newValue);

        public bool Set(string newValue) => Store(StorageType.String, newValue);

        public bool Set(ElementId newValue) => Store(StorageType.ElementId, newValue);

        public bool ClearValue()
        {
            if (IsReadOnly) return false;
            value = null;
            return true;
        }

        /// <summary>Sets the value without the read-only check (how the model holds values the host computes).</summary>
        public void SetValue(object newValue)
        {
            if (Setter != null) Setter(newValue);
            else value = newValue;
        }

        private bool Store(StorageType type, object newValue)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            if (type != StorageType) throw new Exceptions.InvalidOperationException("The parameter's storage type is " + StorageType + ".");
            SetValue(newValue);
            return true;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> items;

        internal ParameterSet(IEnumerable<Parameter> items) { this.items = items.ToList(); }

        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType ?? new ForgeTypeId();
        }

        public string Name { get; internal set; }

        internal ForgeTypeId DataType { get; }

        internal ForgeTypeId GroupTypeId { get; set; } = new ForgeTypeId();

        public ForgeTypeId GetDataType() => DataType;

        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }

    public class InternalDefinition : Definition
    {
        private static long nextId = 500000;

        public InternalDefinition(string name, StorageType storageType, ForgeTypeId dataType = null)
            : base(name, dataType ?? SpecTypeId.ForStorage(storageType))
        {
            Id = new ElementId(nextId++);
        }

        private InternalDefinition(BuiltInParameter builtIn, StorageType storageType)
            : base(builtIn.ToString(), SpecTypeId.ForBuiltIn(builtIn, storageType))
        {
            BuiltInParameter = builtIn;
            Id = new ElementId(builtIn);
        }

        private static readonly Dictionary<BuiltInParameter, InternalDefinition> builtIns = new Dictionary<BuiltInParameter, InternalDefinition>();

        internal static InternalDefinition ForBuiltIn(BuiltInParameter builtIn, StorageType storageType)
        {
            lock (builtIns)
            {
                if (!builtIns.TryGetValue(builtIn, out InternalDefinition definition))
                    builtIns[builtIn] = definition = new InternalDefinition(builtIn, storageType);
                return definition;
            }
        }

        internal static StorageType DefaultStorage(BuiltInParameter parameter)
        {
            switch (parameter)
            {
                case BuiltInParameter.INVALID: return StorageType.None;
                case BuiltInParameter.CURVE_ELEM_LENGTH:
                case BuiltInParameter.RBS_PIPE_DIAMETER_PARAM:
                case BuiltInParameter.RBS_PIPE_OUTER_DIAMETER:
                case BuiltInParameter.RBS_PIPE_SLOPE:
                case BuiltInParameter.RBS_START_OFFSET_PARAM:
                    return StorageType.Double;
                case BuiltInParameter.ELEM_TYPE_PARAM:
                case BuiltInParameter.ELEM_FAMILY_PARAM:
                case BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM:
                case BuiltInParameter.FAMILY_LEVEL_PARAM:
                case BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM:
                case BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM:
                    return StorageType.ElementId;
                default: return StorageType.String;
            }
        }

        public BuiltInParameter BuiltInParameter { get; } = BuiltInParameter.INVALID;

        public ElementId Id { get; }

        public bool VariesAcrossGroups { get; private set; }

        public void SetAllowVaryBetweenGroups(Document document, bool allow) { VariesAcrossGroups = allow; }

        public void SetGroupTypeId(ForgeTypeId groupTypeId) { GroupTypeId = groupTypeId ?? new ForgeTypeId(); }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid) : base(name, dataType)
        {
            GUID = guid;
        }

        public Guid GUID { get; }

        public bool Visible { get; internal set; } = true;

        public bool UserModifiable { get; internal set; } = true;

        public string Description { get; internal set; } = string.Empty;

        internal ElementId Id { get; set; } = ElementId.InvalidElementId;
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; set; }

        public ForgeTypeId Type { get; set; }

        public Guid GUID { get; set; } = Guid.Empty;

        public bool Visible { get; set; } = true;

        public bool UserModifiable { get; set; } = true;

        public string Description { get; set; } = string.Empty;
    }

    /// <summary>A shared-parameter file, read from and written back to its text file.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Filename = path;
            Groups = new DefinitionGroups(this);
        }

        public string Filename { get; }

        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile(path);
            var groupNames = new Dictionary<string, DefinitionGroup>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] cells = line.Split('\t');
                // A PARAM row takes its group id from the fifth cell, because this stub has no
                // DATACATEGORY column. Revit's own files put DATACATEGORY in the fifth cell and
                // the group in the sixth. That cell is usually empty there, so a file Revit wrote
                // loads here with its groups but none of its parameters. Revit's header and *META
                // lines start with other words and are passed over.
                if (cells[0] == "GROUP" && cells.Length >= 3)
                    groupNames[cells[1]] = file.Groups.Add(cells[2]);
                else if (cells[0] == "PARAM" && cells.Length >= 5 && Guid.TryParse(cells[1], out Guid guid)
                         && groupNames.TryGetValue(cells[4], out DefinitionGroup group))
                    group.Definitions.Add(new ExternalDefinition(cells[2], new ForgeTypeId(cells[3]), guid)
                    {
                        Visible = cells.Length < 6 || cells[5] != "0",
                        Description = cells.Length > 6 ? cells[6] : string.Empty,
                        UserModifiable = cells.Length < 8 || cells[7] != "0",
                    });
            }
            return file;
        }

        /// <summary>
        /// Writes no header or *META lines and no DATACATEGORY or HIDEWHENNOVALUE column. The saved
        /// file keeps this stub's column order, not that of the files Revit writes.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            int id = 1;
            var ids = new Dictionary<DefinitionGroup, int>();
            foreach (DefinitionGroup group in Groups)
            {
                ids[group] = id;
                lines.Add("GROUP\t" + id++ + "\t" + group.Name);
            }
            foreach (DefinitionGroup group in Groups)
                foreach (ExternalDefinition definition in group.Definitions.OfType<ExternalDefinition>())
                    lines.Add(string.Join("\t", "PARAM", definition.GUID.ToString(), definition.Name, definition.GetDataType().TypeId,
                        ids[group].ToString(CultureInfo.InvariantCulture), definition.Visible ? "1" : "0", definition.Description,
                        definition.UserModifiable ? "1" : "0"));
            File.WriteAllLines(Filename, lines);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile file;
        private readonly List<DefinitionGroup> items = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { this.file = file; }

        public DefinitionGroup this[string name] => items.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            DefinitionGroup group = Add(name);
            file.Save();
            return group;
        }

        internal DefinitionGroup Add(string name)
        {
            var group = new DefinitionGroup(file, name);
            items.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name)
        {
            Name = name;
            Definitions = new Definitions(file, this);
        }

        public string Name { get; }

        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile file;
        private readonly DefinitionGroup group;
        private readonly List<Definition> items = new List<Definition>();

        internal Definitions(DefinitionFile file, DefinitionGroup group)
        {
            this.file = file;
            this.group = group;
        }

        public Definition this[string name] => items.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new Exceptions.ArgumentException("A definition with this name already exists.");
            var definition = new ExternalDefinition(options.Name, options.Type,
                options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID)
            {
                Visible = options.Visible,
                UserModifiable = options.UserModifiable,
                Description = options.Description ?? string.Empty,
            };
            items.Add(definition);
            file.Save();
            return definition;
        }

        internal void Add(Definition definition) => items.Add(definition);

        public IEnumerator<Definition> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories = null) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories = null) : base(categories) { }
    }

    /// <summary>The project's parameter bindings: a bound definition adds its parameter to the elements of its categories.</summary>
    public class BindingMap : IEnumerable
    {
        private readonly Document document;
        private readonly List<KeyValuePair<Definition, Binding>> entries = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document document) { this.document = document; }

        public bool Contains(Definition definition) => IndexOf(definition) >= 0;

        public Binding this[Definition definition]
        {
            get
            {
                int index = IndexOf(definition);
                return index < 0 ? null : entries[index].Value;
            }
        }

        public bool Insert(Definition definition, Binding binding) => Insert(definition, binding, new ForgeTypeId());

        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            if (definition == null || binding == null || Contains(definition)) return false;
            Definition bound = Register(definition, groupTypeId);
            entries.Add(new KeyValuePair<Definition, Binding>(bound, binding));
            foreach (Element element in document.Elements.ToList()) BindTo(element);
            return true;
        }

        public bool ReInsert(Definition definition, Binding binding) => ReInsert(definition, binding, new ForgeTypeId());

        public bool ReInsert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            int index = IndexOf(definition);
            if (index < 0) return Insert(definition, binding, groupTypeId);
            entries[index] = new KeyValuePair<Definition, Binding>(entries[index].Key, binding);
            if (groupTypeId != null && !string.IsNullOrEmpty(groupTypeId.TypeId)) entries[index].Key.GroupTypeId = groupTypeId;
            foreach (Element element in document.Elements.ToList()) BindTo(element);
            return true;
        }

        internal IEnumerable<(Definition, ElementBinding)> ForwardIteratorDefinitions() =>
            entries.Where(e => e.Value is ElementBinding).Select(e => (e.Key, (ElementBinding)e.Value));

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(entries.ToList());

        public IEnumerator GetEnumerator() => entries.Select(e => e.Value).GetEnumerator();

        internal void BindTo(Element element)
        {
            if (element.Category == null) return;
            foreach (KeyValuePair<Definition, Binding> entry in entries)
            {
                if (!(entry.Value is ElementBinding binding) || !binding.Categories.Contains(element.Category)) continue;
                bool typeBinding = binding is TypeBinding;
                if (typeBinding != element is ElementType) continue;
                element.AddParameter(entry.Key, StorageFor(entry.Key.GetDataType()));
            }
        }

        private static StorageType StorageFor(ForgeTypeId spec) => SpecTypeId.StorageFor(spec);

        private Definition Register(Definition definition, ForgeTypeId groupTypeId)
        {
            if (groupTypeId != null && !string.IsNullOrEmpty(groupTypeId.TypeId)) definition.GroupTypeId = groupTypeId;
            if (definition is ExternalDefinition external && SharedParameterElement.Lookup(document, external.GUID) == null)
                external.Id = new SharedParameterElement(document, external).Id;
            else if (definition is InternalDefinition && !document.OfType<ParameterElement>().Any(p => ReferenceEquals(p.Definition, definition)))
                new ParameterElement(document, definition);
            return definition;
        }

        private int IndexOf(Definition definition)
        {
            if (definition == null) return -1;
            for (int i = 0; i < entries.Count; i++)
            {
                Definition key = entries[i].Key;
                if (ReferenceEquals(key, definition)) return i;
                if (key is ExternalDefinition a && definition is ExternalDefinition b && a.GUID == b.GUID) return i;
                if (key is InternalDefinition c && definition is InternalDefinition d && c.Id == d.Id) return i;
            }
            return -1;
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> entries;
        private int index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) { this.entries = entries; }

        public Definition Key => index >= 0 && index < entries.Count ? entries[index].Key : null;

        public object Current => index >= 0 && index < entries.Count ? entries[index].Value : null;

        public bool MoveNext() => ++index < entries.Count;

        public void Reset() { index = -1; }
    }

    public class ParameterElement : Element
    {
        public ParameterElement(Document document, Definition definition) : base(document)
        {
            Definition = definition;
            Name = definition.Name;
        }

        internal Definition Definition { get; }

        public virtual Definition GetDefinition() => Definition;
    }

    public class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement(Document document, ExternalDefinition definition) : base(document, definition)
        {
            GuidValue = definition.GUID;
        }

        public Guid GuidValue { get; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);
    }

    /// <summary>
    /// Type ids here are short fixed strings such as spec:length. Revit's ids carry a schema name
    /// and a version suffix, so code that compares or parses TypeId text sees different strings
    /// here than under Revit.
    /// </summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }

        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; }

        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => !(other is null) && other.TypeId == TypeId;

        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

        public override int GetHashCode() => TypeId.GetHashCode();

        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId AnalysisResults { get; } = new ForgeTypeId("group:analysisResults");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("group:constraints");
        public static ForgeTypeId Construction { get; } = new ForgeTypeId("group:construction");
        public static ForgeTypeId Data { get; } = new ForgeTypeId("group:data");
        public static ForgeTypeId Electrical { get; } = new ForgeTypeId("group:electrical");
        public static ForgeTypeId General { get; } = new ForgeTypeId("group:general");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("group:geometry");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("group:identityData");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("group:materials");
        public static ForgeTypeId Mechanical { get; } = new ForgeTypeId("group:mechanical");
        public static ForgeTypeId Plumbing { get; } = new ForgeTypeId("group:plumbing");
        public static ForgeTypeId Text { get; } = new ForgeTypeId("group:text");
        public static ForgeTypeId Visibility { get; } = new ForgeTypeId("group:visibility");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("spec:angle");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:number");
        public static ForgeTypeId Int { get; } = new ForgeTypeId("spec:int");
        public static ForgeTypeId Flow { get; } = new ForgeTypeId("spec:flow");
        public static ForgeTypeId Pressure { get; } = new ForgeTypeId("spec:pressure");
        public static ForgeTypeId PipeSize { get; } = new ForgeTypeId("spec:pipeSize");
        public static ForgeTypeId Slope { get; } = new ForgeTypeId("spec:slope");

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:bool");
        }

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:text");
        }

        internal static ForgeTypeId ForStorage(StorageType storageType) =>
            storageType == StorageType.Double ? Number : storageType == StorageType.Integer ? Int : storageType == StorageType.String ? String.Text : new ForgeTypeId();

        internal static ForgeTypeId ForBuiltIn(BuiltInParameter builtIn, StorageType storageType)
        {
            switch (builtIn)
            {
                case BuiltInParameter.CURVE_ELEM_LENGTH:
                case BuiltInParameter.RBS_START_OFFSET_PARAM: return Length;
                case BuiltInParameter.RBS_PIPE_DIAMETER_PARAM:
                case BuiltInParameter.RBS_PIPE_OUTER_DIAMETER: return PipeSize;
                case BuiltInParameter.RBS_PIPE_SLOPE: return Slope;
                default: return ForStorage(storageType);
            }
        }

        internal static StorageType StorageFor(ForgeTypeId spec)
        {
            if (spec == String.Text) return StorageType.String;
            if (spec == Boolean.YesNo || spec == Int) return StorageType.Integer;
            if (spec == null || spec.Empty()) return StorageType.String;
            return StorageType.Double;
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId General { get; } = new ForgeTypeId("unit:general");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId LitersPerSecond { get; } = new ForgeTypeId("unit:litersPerSecond");
        public static ForgeTypeId Pascals { get; } = new ForgeTypeId("unit:pascals");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("unit:degrees");
        public static ForgeTypeId Percentage { get; } = new ForgeTypeId("unit:percentage");

        internal static ForgeTypeId ForSpec(ForgeTypeId spec) =>
            spec == SpecTypeId.Length || spec == SpecTypeId.PipeSize ? Millimeters
            : spec == SpecTypeId.Flow ? LitersPerSecond
            : spec == SpecTypeId.Pressure ? Pascals
            : spec == SpecTypeId.Angle ? Degrees
            : spec == SpecTypeId.Slope ? Percentage
            : General;
    }

    /// <summary>Unit conversion from the host's internal units (feet, cubic feet per second, Pa, radians).</summary>
    public static class UnitUtils
    {
        private static readonly Dictionary<ForgeTypeId, double> perInternal = new Dictionary<ForgeTypeId, double>
        {
            [UnitTypeId.General] = 1.0,
            [UnitTypeId.Meters] = 0.3048,
            [UnitTypeId.Millimeters] = 304.8,
            [UnitTypeId.LitersPerSecond] = 28.316846592,
            [UnitTypeId.Pascals] = 1.0 / 0.3048,
            [UnitTypeId.Degrees] = 180.0 / Math.PI,
            [UnitTypeId.Percentage] = 100.0,
        };

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * Factor(unit);

        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / Factor(unit);

        public static bool IsMeasurableSpec(ForgeTypeId spec) =>
            spec != null && !spec.Empty() && spec != SpecTypeId.String.Text && spec != SpecTypeId.Boolean.YesNo && spec != SpecTypeId.Int;

        public static string GetTypeCatalogStringForUnit(ForgeTypeId unit) => (unit?.TypeId ?? string.Empty).Replace("unit:", string.Empty).ToUpperInvariant();

        private static double Factor(ForgeTypeId unit) =>
            unit != null && perInternal.TryGetValue(unit, out double factor) ? factor : throw new Exceptions.ArgumentException("Unknown unit.");
    }

    public class FormatOptions
    {
        private ForgeTypeId unit;

        public FormatOptions() : this(UnitTypeId.General) { }

        public FormatOptions(ForgeTypeId unit) { this.unit = unit; }

        public bool UseDefault { get; set; } = true;

        public double Accuracy { get; set; } = 0.01;

        public bool SuppressTrailingZeros { get; set; }

        /// <summary>
        /// Always true here. In Revit, the answer depends on whether the unit allows trailing zeros
        /// to be suppressed.
        /// </summary>
        public bool CanSuppressTrailingZeros() => true;

        public ForgeTypeId GetUnitTypeId() => unit;

        public void SetUnitTypeId(ForgeTypeId unitTypeId) { unit = unitTypeId; }
    }

    public enum UnitSystem { Imperial }

    public abstract class ParameterValue
    {
    }

    public class DoubleParameterValue : ParameterValue
    {
        public DoubleParameterValue(double value = 0) { Value = value; }

        public double Value { get; set; }
    }

    public class IntegerParameterValue : ParameterValue
    {
        public IntegerParameterValue(int value = 0) { Value = value; }

        public int Value { get; set; }
    }

    public class StringParameterValue : ParameterValue
    {
        public StringParameterValue(string value = null) { Value = value; }

        public string Value { get; set; }
    }
}
