// Stand-in for the host's API (Autodesk.Revit.DB): connectors and their managers, MEP curves and models, and
// the systems that connected elements form. Connectors connect and disconnect both ways; a piping system is
// the set of elements joined through piping connectors that carry the same piping system type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { End, Reference }

    public enum ConnectorProfileType { Round }

    public enum Domain { DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }

    public enum FlowDirectionType { Bidirectional, In }

    public enum MEPSystemClassification
    {
        UndefinedSystemClassification, SupplyAir, ReturnAir, ExhaustAir, SupplyHydronic, ReturnHydronic,
        DomesticHotWater, DomesticColdWater, Sanitary, Vent, Storm, OtherPipe, FireProtectWet, FireProtectDry,
        FireProtectPreaction, FireProtectOther,
    }

    public enum PartType { Undefined, Normal, Elbow, Tee, Cross, Transition, Union, Cap, Wye, Tap, MultiPort }

    public class Connector
    {
        private readonly HashSet<Connector> links = new HashSet<Connector>();
        private double radius;

        public Connector(Element owner, int id, XYZ origin, XYZ direction, double radius, Domain domain = Domain.DomainPiping)
        {
            Owner = owner;
            Id = id;
            Origin = origin;
            CoordinateSystem = DB.Transform.CreateFrame(origin, direction);
            this.radius = radius;
            Domain = domain;
        }

        public Element Owner { get; }

        public int Id { get; }

        public XYZ Origin { get; private set; }

        public DB.Transform CoordinateSystem { get; private set; }

        public Domain Domain { get; set; }

        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;

        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;

        public FlowDirectionType Direction { get; set; } = FlowDirectionType.Bidirectional;

        public double Radius
        {
            get => Shape == ConnectorProfileType.Round ? radius : throw new Exceptions.InvalidOperationException("The connector is not round.");
            set => radius = value;
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Flow { get; set; }

        public string Description { get; set; } = string.Empty;

        public MEPFamilyConnectorInfo Info { get; set; }

        public ConnectorManager ConnectorManager =>
            Owner is MEPCurve curve ? curve.ConnectorManager : (Owner as FamilyInstance)?.MEPModel?.ConnectorManager;

        public ConnectorSet AllRefs => new ConnectorSet(links);

        public bool IsConnected => links.Count > 0;

        public MEPSystem MEPSystem => MEPSystem.Of(Owner);

        public PipeSystemType PipeSystemType =>
            (MEPSystem as PipingSystem)?.SystemType ?? PipeSystemType.UndefinedSystemType;

        public bool IsConnectedTo(Connector other) => links.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (other == null || other == this) throw new Exceptions.ArgumentException("A connector cannot connect to itself.");
            if (other.Owner == Owner) throw new Exceptions.InvalidOperationException("The connectors belong to the same element.");
            links.Add(other);
            other.links.Add(this);
        }

        public void DisconnectFrom(Connector other)
        {
            if (other == null || !links.Contains(other)) throw new Exceptions.InvalidOperationException("The connectors are not connected.");
            links.Remove(other);
            other.links.Remove(this);
        }

        public MEPConnectorInfo GetMEPConnectorInfo() => Info;



        internal void Transform(DB.Transform transform)
        {
            Origin = transform.OfPoint(Origin);
            CoordinateSystem = DB.Transform.CreateFrame(Origin, transform.OfVector(CoordinateSystem.BasisZ));
        }

        internal void Orient(XYZ origin, XYZ direction)
        {
            Origin = origin;
            CoordinateSystem = DB.Transform.CreateFrame(origin, direction);
        }
    }

    public abstract class MEPConnectorInfo
    {
    }

    /// <summary>The family-side values of a connector, by connector parameter id.</summary>
    public class MEPFamilyConnectorInfo : MEPConnectorInfo
    {
        public Dictionary<long, ParameterValue> Values { get; } = new Dictionary<long, ParameterValue>();

        public ParameterValue GetConnectorParameterValue(ElementId parameterId) =>
            Values.TryGetValue(parameterId.Value, out ParameterValue value) ? value : null;
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> items;

        internal ConnectorSet(IEnumerable<Connector> items) { this.items = items.ToList(); }

        public bool Contains(Connector connector) => items.Contains(connector);

        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(items);

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ConnectorSetIterator : IEnumerator
    {
        private readonly List<Connector> items;
        private int index = -1;

        internal ConnectorSetIterator(List<Connector> items) { this.items = items; }

        public object Current => index >= 0 && index < items.Count ? items[index] : null;

        public bool MoveNext() => ++index < items.Count;

        public void Reset() { index = -1; }
    }

    public class ConnectorManager
    {
        private readonly List<Connector> connectors = new List<Connector>();

        internal ConnectorManager(Element owner) { Owner = owner; }

        public Element Owner { get; }

        public ConnectorSet Connectors => new ConnectorSet(connectors);

        public Connector Lookup(int index) => connectors.FirstOrDefault(c => c.Id == index);

        /// <summary>Adds a connector to the element (how a family instance gets its connectors here).</summary>
        public Connector Add(XYZ origin, XYZ direction, double radius, Domain domain = Domain.DomainPiping)
        {
            var connector = new Connector(Owner, connectors.Count, origin, direction, radius, domain);
            connectors.Add(connector);
            return connector;
        }
    }

    public class MEPModel
    {
        public MEPModel(Element owner) { ConnectorManager = new ConnectorManager(owner); }

        public ConnectorManager ConnectorManager { get; }
    }

    public abstract class MEPCurve : Element
    {
        protected MEPCurve(Document document, BuiltInCategory category, XYZ start, XYZ end, double diameter) : base(document, category)
        {
            ConnectorManager = new ConnectorManager(this);
            XYZ direction = (end - start).Normalize();
            ConnectorManager.Add(start, direction.Negate(), diameter / 2);
            ConnectorManager.Add(end, direction, diameter / 2);
            Location = new LocationCurve(Line.CreateBound(start, end)) { Changed = CurveChanged };
            AddParameter(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, true).Getter = () => ((LocationCurve)Location).Curve.Length;
            Parameter size = AddParameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double);
            size.Getter = () => Diameter;
            size.Setter = value => Diameter = Convert.ToDouble(value);
            // The outer diameter is always Diameter times 1.1 in this stub. The host takes it from
            // the size entry of the pipe's segment.
            AddParameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, StorageType.Double, true).Getter = () => Diameter * 1.1;
            AddParameter(BuiltInParameter.RBS_PIPE_SLOPE, StorageType.Double, true).Getter = () => Slope;
        }

        public ConnectorManager ConnectorManager { get; }

        public virtual double Diameter
        {
            get => ConnectorManager.Lookup(0).Radius * 2;
            set
            {
                foreach (Connector connector in ConnectorManager.Connectors) connector.Radius = value / 2;
            }
        }

        /// <summary>The rise over the run of the curve.</summary>
        public double Slope
        {
            get
            {
                Curve curve = ((LocationCurve)Location).Curve;
                XYZ d = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                double run = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                return run < 1e-9 ? 0 : Math.Abs(d.Z) / run;
            }
        }

        public Level ReferenceLevel
        {
            get => Document.GetElement(LevelId) as Level;
            set => LevelId = value?.Id ?? ElementId.InvalidElementId;
        }

        public MEPSystem MEPSystem => MEPSystem.Of(this);

        internal bool SystemRemoved { get; set; }

        private void CurveChanged(Curve curve)
        {
            XYZ start = curve.GetEndPoint(0), end = curve.GetEndPoint(1);
            XYZ direction = (end - start).Normalize();
            ConnectorManager.Lookup(0).Orient(start, direction.Negate());
            ConnectorManager.Lookup(1).Orient(end, direction);
        }
    }

    public class MEPSize
    {
        public MEPSize(double nominalDiameter, double innerDiameter)
        {
            NominalDiameter = nominalDiameter;
            InnerDiameter = innerDiameter;
        }

        public double NominalDiameter { get; }

        public double InnerDiameter { get; }
    }

    public class Segment : ElementType
    {
        public Segment(Document document, string name, ElementId materialId) : base(document, name) { MaterialId = materialId; }

        public ElementId MaterialId { get; set; }

        public List<MEPSize> Sizes { get; } = new List<MEPSize>();

        public ICollection<MEPSize> GetSizes() => Sizes.ToList();
    }

    /// <summary>A system: the elements that connected members form. Recomputed from connectivity when read.</summary>
    public abstract class MEPSystem : Element
    {
        private List<Element> members = new List<Element>();

        protected MEPSystem(Document document, BuiltInCategory category, ElementId typeId) : base(document, category) { TypeId = typeId; }

        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (Element element in members.Where(e => e.IsValidObject)) set.Insert(element);
                return set;
            }
        }

        internal IReadOnlyList<Element> Members => members;

        internal void SetMembers(IEnumerable<Element> elements) { members = elements.ToList(); }

        internal void Detach()
        {
            foreach (MEPCurve curve in members.OfType<MEPCurve>()) curve.SystemRemoved = true;
            members.Clear();
        }

        internal static MEPSystem Of(Element element)
        {
            if (element?.Document == null || !element.IsValidObject) return null;
            List<Element> group = Connected(element);
            ElementId typeId = group.OfType<MEPCurve>().Where(c => !c.SystemRemoved)
                .Select(c => c.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId())
                .FirstOrDefault(id => id != null && id != ElementId.InvalidElementId);
            if (typeId == null) return null;
            Document document = element.Document;
            PipingSystem system = document.OfType<PipingSystem>()
                .FirstOrDefault(s => s.TypeId == typeId && s.Members.Any(group.Contains));
            if (system == null)
            {
                string baseName = (document.GetElement(typeId) as PipingSystemType)?.Abbreviation;
                if (string.IsNullOrEmpty(baseName)) baseName = document.GetElement(typeId)?.Name ?? "System";
                system = new PipingSystem(document, typeId) { Name = baseName + " " + (document.OfType<PipingSystem>().Count() + 1) };
            }
            system.SetMembers(group);
            return system;
        }

        private static List<Element> Connected(Element start)
        {
            var seen = new List<Element> { start };
            var queue = new Queue<Element>(seen);
            while (queue.Count > 0)
            {
                Element current = queue.Dequeue();
                ConnectorManager manager = current is MEPCurve curve ? curve.ConnectorManager : (current as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (manager == null) continue;
                foreach (Connector connector in manager.Connectors)
                    foreach (Connector other in connector.AllRefs)
                        if (other.Domain == Domain.DomainPiping && other.Owner != null && !(other.Owner is MEPSystem) && !seen.Contains(other.Owner))
                        {
                            seen.Add(other.Owner);
                            queue.Enqueue(other.Owner);
                        }
            }
            return seen;
        }
    }

    /// <summary>A fabrication part: a connector owner the add-in recognises; nothing more here.</summary>
    public class FabricationPart : Element
    {
        public FabricationPart(Document document) : base(document) { ConnectorManager = new ConnectorManager(this); }

        public ConnectorManager ConnectorManager { get; }
    }

    /// <summary>Insulation or lining that covers a host pipe or duct.</summary>
    public class InsulationLiningBase : Element
    {
        public InsulationLiningBase(Document document, ElementId hostElementId) : base(document) { HostElementId = hostElementId; }

        public ElementId HostElementId { get; }
    }

    /// <summary>A connector element of a family document.</summary>
    public partial class ConnectorElement : Element
    {
        public ConnectorElement(Document document, Domain domain, XYZ origin) : base(document, BuiltInCategory.OST_ConnectorElem)
        {
            Domain = domain;
            Origin = origin;
        }

        public Domain Domain { get; }

        public XYZ Origin { get; set; }
    }
}
