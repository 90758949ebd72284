// Stand-in for the host's API (Autodesk.Revit.DB): points, vectors, lines, transforms, locations and the
// geometry objects the add-in reads. The vector maths is real; an element's geometry is what the model gives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ Add(XYZ other) => new XYZ(X + other.X, Y + other.Y, Z + other.Z);

        public XYZ Subtract(XYZ other) => new XYZ(X - other.X, Y - other.Y, Z - other.Z);

        public XYZ Multiply(double factor) => new XYZ(X * factor, Y * factor, Z * factor);

        public XYZ Divide(double divisor) => new XYZ(X / divisor, Y / divisor, Z / divisor);

        public XYZ Negate() => new XYZ(-X, -Y, -Z);

        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;

        public XYZ CrossProduct(XYZ other) => new XYZ(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

        public double GetLength() => Math.Sqrt(DotProduct(this));

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-12 ? Zero : Divide(length);
        }

        public double DistanceTo(XYZ other) => Subtract(other).GetLength();

        public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);

        public bool IsAlmostEqualTo(XYZ other, double tolerance) => DistanceTo(other) <= tolerance;

        public double AngleTo(XYZ other)
        {
            double lengths = GetLength() * other.GetLength();
            if (lengths < 1e-18) return 0.0;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(other) / lengths)));
        }

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double d) => a.Divide(d);
    }

    public abstract class GeometryObject
    {
    }

    public abstract class Curve : GeometryObject
    {
        public abstract double Length { get; }

        public abstract XYZ GetEndPoint(int index);

        public abstract XYZ Evaluate(double parameter, bool normalized);
    }

    public class Line : Curve
    {
        private readonly XYZ start;
        private readonly XYZ end;

        private Line(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
        }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            // Only near-coincident points are refused here. The host refuses any line shorter than
            // its short-curve tolerance, so a line accepted here can be refused there.
            if (start.DistanceTo(end) < 1e-9) throw new Exceptions.ArgumentsInconsistentException("The points are too close to make a line.");
            return new Line(start, end);
        }

        public override double Length => start.DistanceTo(end);

        public XYZ Direction => (end - start).Normalize();

        public override XYZ GetEndPoint(int index) =>
            index == 0 ? start : index == 1 ? end : throw new Exceptions.ArgumentOutOfRangeException("index");

        public override XYZ Evaluate(double parameter, bool normalized) =>
            start + (end - start) * (normalized ? parameter : parameter / Math.Max(Length, 1e-12));
    }

    public class Transform
    {
        private Transform(XYZ origin, XYZ x, XYZ y, XYZ z)
        {
            Origin = origin;
            BasisX = x;
            BasisY = y;
            BasisZ = z;
        }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            XYZ x = Rotate(XYZ.BasisX), y = Rotate(XYZ.BasisY), z = Rotate(XYZ.BasisZ);
            var rotation = new Transform(XYZ.Zero, x, y, z);
            return new Transform(point - rotation.OfVector(point), x, y, z);
        }

        /// <summary>A frame at origin whose Z axis is the given direction (the coordinate system of a connector).</summary>
        internal static Transform CreateFrame(XYZ origin, XYZ zAxis)
        {
            XYZ z = zAxis.Normalize();
            XYZ reference = Math.Abs(z.DotProduct(XYZ.BasisZ)) > 0.99 ? XYZ.BasisX : XYZ.BasisZ;
            XYZ x = reference.CrossProduct(z).Normalize();
            XYZ y = z.CrossProduct(x);
            return new Transform(origin, x, y, z);
        }

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        public Transform Inverse
        {
            get
            {
                // The bases are orthonormal for every transform the add-in makes, so the inverse is the transpose.
                var x = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var y = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var z = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var rotation = new Transform(XYZ.Zero, x, y, z);
                return new Transform(rotation.OfVector(Origin).Negate(), x, y, z);
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public abstract class Location
    {
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }

        public XYZ Point { get; set; }
    }

    public class LocationCurve : Location
    {
        private Curve curve;

        public LocationCurve(Curve curve) { this.curve = curve; }

        internal Action<Curve> Changed { get; set; }

        public Curve Curve
        {
            get => curve;
            set
            {
                curve = value;
                Changed?.Invoke(value);
            }
        }
    }

    public enum ViewDetailLevel { Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    /// <summary>The geometry of an element: empty unless the model gives it some (rendering belongs to the real host).</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        public List<GeometryObject> Objects { get; } = new List<GeometryObject>();

        public IEnumerator<GeometryObject> GetEnumerator() => Objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(ElementId symbolId, GeometryElement geometry, Transform transform)
        {
            SymbolId = symbolId;
            Geometry = geometry;
            Transform = transform;
        }

        public ElementId SymbolId { get; }

        public GeometryElement Geometry { get; }

        public Transform Transform { get; }

        /// <summary>
        /// The geometry is returned as stored, without Transform applied. The host gives instance
        /// geometry already placed by the instance's transform.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => Geometry;

        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(SymbolId);
    }

    public class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId) { SymbolId = symbolId; }

        public ElementId SymbolId { get; }
    }

    public class Solid : GeometryObject
    {
        public double Volume { get; set; }

        public EdgeArray Edges { get; } = new EdgeArray();
    }

    public class Edge : GeometryObject
    {
        public Edge(XYZ start, XYZ end) { Curve = Line.CreateBound(start, end); }

        internal Curve Curve { get; }

        public IList<XYZ> Tessellate() => new List<XYZ> { Curve.GetEndPoint(0), Curve.GetEndPoint(1) };
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> items = new List<Edge>();

        public void Append(Edge edge) => items.Add(edge);

        public IEnumerator<Edge> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
    }
}
