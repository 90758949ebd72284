// Stand-in for the host's API (Autodesk.Revit.*): what a new family document is built with. New family documents
// from a template file, the forms of a family (extrusion, revolution, blend, sweep) on sketch planes, arcs and
// curve arrays, pipe connectors, materials, and opening a document in the user interface. Written from the add-in's
// callers; a form keeps its profile, and the host refuses a profile that is not made of closed loops.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>The folder of the family templates.</summary>
        public string FamilyTemplatePath { get; set; } = string.Empty;

        /// <summary>A new family document from a template file; the template's content belongs to the real host.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!System.IO.File.Exists(templateFileName)) throw new Exceptions.ArgumentException("The family template does not exist: " + templateFileName);
            var document = new Document(this, "Family1", true);
            document.OwnerFamily = new Family(document, document.Title);
            return document;
        }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public UIDocument OpenAndActivateDocument(string fileName) =>
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName)) { Application = this };
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The creation object of a family document; null in a project.</summary>
        public Creation.FamilyItemFactory FamilyCreate => IsFamilyDocument ? new Creation.FamilyItemFactory(this) : null;
    }

    public partial class Family
    {
        /// <summary>The family document the family was loaded from, which EditFamily opens.</summary>
        internal Document Content { get; set; }
    }

    public partial class Material
    {
        public Color Color { get; set; }

        public static ElementId Create(Document document, string name) => new Material(document, name).Id;
    }

    public class Arc : Curve
    {
        private readonly XYZ center, xAxis, yAxis;
        private readonly double radius, sweep;

        private Arc(XYZ center, XYZ xAxis, XYZ yAxis, double radius, double sweep)
        {
            this.center = center;
            this.xAxis = xAxis;
            this.yAxis = yAxis;
            this.radius = radius;
            this.sweep = sweep;
        }

        /// <summary>The arc from end0 to end1 through a point on it.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ ab = pointOnArc - end0, ac = end1 - end0, normal = ab.CrossProduct(ac);
            double area = normal.DotProduct(normal);
            if (area < 1e-18) throw new Exceptions.ArgumentsInconsistentException("The points are on one line.");
            XYZ center = end0 + (normal.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(normal) * ab.DotProduct(ab)) / (2 * area);
            XYZ x = (end0 - center).Normalize(), y = normal.Normalize().CrossProduct(x);
            double sweep = Math.Atan2((end1 - center).DotProduct(y), (end1 - center).DotProduct(x));
            return new Arc(center, x, y, end0.DistanceTo(center), sweep <= 0 ? sweep + 2 * Math.PI : sweep);
        }

        public XYZ Center => center;

        public double Radius => radius;

        public override double Length => radius * sweep;

        public override XYZ GetEndPoint(int index) =>
            index == 0 || index == 1 ? Evaluate(index, true) : throw new Exceptions.ArgumentOutOfRangeException("index");

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double angle = normalized ? parameter * sweep : parameter / radius;
            return center + xAxis * (radius * Math.Cos(angle)) + yAxis * (radius * Math.Sin(angle));
        }
    }

    public class CurveArray : List<Curve>
    {
        public void Append(Curve curve) => Add(curve);
    }

    public class CurveArrArray : List<CurveArray>
    {
        public void Append(CurveArray curves) => Add(curves);
    }

    public class Plane
    {
        private Plane(XYZ origin, XYZ basisX, XYZ basisY)
        {
            Origin = origin;
            XVec = basisX.Normalize();
            YVec = basisY.Normalize();
            Normal = XVec.CrossProduct(YVec).Normalize();
        }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal { get; }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            if (Math.Abs(basisX.Normalize().DotProduct(basisY.Normalize())) > 1e-6) throw new Exceptions.ArgumentException("The basis vectors are not perpendicular.");
            return new Plane(origin, basisX, basisY);
        }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            Transform frame = Transform.CreateFrame(origin, normal);
            return new Plane(origin, frame.BasisX, frame.BasisY);
        }
    }

    public partial class SketchPlane
    {
        private Plane plane;

        public static SketchPlane Create(Document document, Plane plane) => new SketchPlane(document) { plane = plane };

        public Plane GetPlane() => plane;
    }

    /// <summary>A form of a family document: its profile loops and the sketch plane they were drawn on.</summary>
    public abstract class ProfiledForm : GenericForm
    {
        protected ProfiledForm(Document document, bool isSolid, CurveArrArray profile, SketchPlane sketchPlane) : base(document, isSolid)
        {
            foreach (CurveArray loop in profile)
                for (int i = 0; i < loop.Count; i++)
                    if (loop.Count < 2 || loop[i].GetEndPoint(1).DistanceTo(loop[(i + 1) % loop.Count].GetEndPoint(0)) > 1e-6)
                        throw new Exceptions.ArgumentException("The profile is not made of closed loops.");
            if (profile.Count == 0) throw new Exceptions.ArgumentException("The profile is empty.");
            Profile = profile;
            SketchPlane = sketchPlane;
            AddParameter(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId);
        }

        public CurveArrArray Profile { get; }

        public SketchPlane SketchPlane { get; }
    }

    public class Extrusion : ProfiledForm
    {
        internal Extrusion(Document document, bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
            : base(document, isSolid, profile, sketchPlane)
        {
            if (Math.Abs(end) < 1e-9) throw new Exceptions.ArgumentException("The extrusion has no depth.");
            EndOffset = end;
        }

        public double StartOffset { get; } = 0;

        public double EndOffset { get; }
    }

    public class Revolution : ProfiledForm
    {
        internal Revolution(Document document, bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double startAngle, double endAngle)
            : base(document, isSolid, profile, sketchPlane)
        {
            Axis = axis;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Line Axis { get; }

        public double StartAngle { get; }

        public double EndAngle { get; }
    }

    /// <summary>A blend: Profile holds the base loop, TopProfile the top loop.</summary>
    public class Blend : ProfiledForm
    {
        internal Blend(Document document, bool isSolid, CurveArray topProfile, CurveArray baseProfile, SketchPlane sketchPlane)
            : base(document, isSolid, new CurveArrArray { baseProfile, topProfile }, sketchPlane)
        {
            TopProfile = topProfile;
        }

        public CurveArray TopProfile { get; }
    }

    /// <summary>A sweep: Profile holds the loops swept along the path.</summary>
    public class Sweep : ProfiledForm
    {
        internal Sweep(Document document, bool isSolid, CurveArray path, SketchPlane pathPlane, CurveArrArray profile)
            : base(document, isSolid, profile, pathPlane)
        {
            if (path.Count == 0) throw new Exceptions.ArgumentException("The path is empty.");
            Path = path;
        }

        public CurveArray Path { get; }
    }

    public partial class ConnectorElement
    {
        /// <summary>A piping connector at the plane's origin, facing along its normal, with a diameter and a system classification.</summary>
        public static ConnectorElement CreatePipeConnector(Document document, PipeSystemType pipeSystemType, Plane plane)
        {
            if (!document.IsFamilyDocument) throw new Exceptions.InvalidOperationException("Connectors are made in family documents.");
            var connector = new ConnectorElement(document, Domain.DomainPiping, plane.Origin) { Direction = plane.Normal };
            connector.AddParameter(BuiltInParameter.CONNECTOR_DIAMETER, StorageType.Double);
            connector.AddParameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, StorageType.Integer).Set((int)pipeSystemType);
            return connector;
        }

        public XYZ Direction { get; set; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The creation object of a family document: its forms.</summary>
    public class FamilyItemFactory
    {
        private readonly DB.Document document;

        internal FamilyItemFactory(DB.Document document) { this.document = document; }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end) =>
            new Extrusion(document, isSolid, profile, sketchPlane, end);

        public Revolution NewRevolution(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double startAngle, double endAngle) =>
            new Revolution(document, isSolid, profile, sketchPlane, axis, startAngle, endAngle);

        public Blend NewBlend(bool isSolid, CurveArray topProfile, CurveArray baseProfile, SketchPlane sketchPlane) =>
            new Blend(document, isSolid, topProfile, baseProfile, sketchPlane);

        public Sweep NewSweep(bool isSolid, CurveArray path, SketchPlane pathPlane, CurveArrArray profile) =>
            new Sweep(document, isSolid, path, pathPlane, profile);
    }
}
