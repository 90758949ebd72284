/*
 * Plain data holders for panel geometry: Panel2 gathers a panel's descriptive text, reference
 * points, segment lists, size, bounds and attributes. Segment2 is one edge, either straight or
 * bent through a middle point, and its length is computed from its points on each read.
 */
namespace Charting
{
  sealed class Panel2
  {
    public string Code;
    public string Label;
    public string Tag;
    public string Description;
    public string Material;
    public string Notes;
    public bool IsVoid;
    public bool IsLocked;
    public Vector3 StartPoint;
    public Vector3 Origin;
    public Vector3 Target;
    public System.Collections.Generic.List<Segment2> Segments;
    /// <summary>
    /// Loops and Attributes start as empty collections, but Segments, Edges, Polylines and
    /// SegmentGroups stay null until assigned, so readers must check them.
    /// </summary>
    public System.Collections.Generic.List<System.Collections.Generic.List<Segment2>> Loops = new System.Collections.Generic.List<System.Collections.Generic.List<Segment2>>();
    public double Thickness;
    public Vector3 Offset;
    public Vector3 Shift;
    public double Width;
    public double Height;
    public System.Collections.Generic.List<Segment2> Edges;
    public System.Collections.Generic.List<System.Collections.Generic.List<double[]>> Polylines;
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive, so "Layer" and "layer" are separate entries.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> Attributes = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
    public string Layer;
    public Vector3 Direction;
    public double MinX;
    public double MaxX;
    public double MinY;
    public double MaxY;
    public System.Collections.Generic.List<System.Collections.Generic.List<Segment2>> SegmentGroups;
    public Vector3 BoxMin;
    public Vector3 BoxMax;

    /// <summary>
    /// Parallel or zero Origin and Target give a near-zero cross product, which Normalized turns
    /// into (0, 0, 1).
    /// </summary>
    public Vector3 ComputeNormal => Origin.Cross(Target).Normalized;
  }
  sealed class Segment2
  {
    public bool HasVia;
    public Vector3 From;
    public Vector3 To;
    public Vector3 Via;
    /// <summary>Comprimento da poligonal: reta ⇒ |B−A|, elbow ⇒ |B−M|+|M−A|.</summary>
    public double Length => HasVia ? (From - this.Via).Magnitude + (this.Via - this.To).Magnitude : (this.To - From).Magnitude;
  }
}
