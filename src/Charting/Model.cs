/*
 * Data containers for a whole model: Model owns the panel list, anchors, min and max corners,
 * warning texts, a validity flag and a level. Anchor pins a SeriesConfig to a position and
 * tangent, and Shape holds points and paths with an RGB color and display flags.
 */
namespace Charting
{

#region Namespaces

using System.Collections.Generic;

#endregion // Namespaces

  sealed class Anchor
  {
    public SeriesConfig Vertex;
    public Vector3 Position;
    public Vector3 Tangent;
    public double Weight;
    public bool IsFixed;
    public string Group;
    /// <summary>
    /// Index and Ordinal default to -1, which is never a valid list position.
    /// </summary>
    public int Index = -1;
  }

  sealed class Model
  {
    public System.Collections.Generic.List<Panel2> Panels = new System.Collections.Generic.List<Panel2>();
    public Vector3 Min;
    public Vector3 Max;
    public System.Collections.Generic.List<Anchor> Anchors = new System.Collections.Generic.List<Anchor>();
    public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
    public bool IsValid;
    public int Level;
  }

  sealed class Shape
  {
    public System.Collections.Generic.List<Vector3> Points;
    public System.Collections.Generic.List<System.Collections.Generic.List<Vector3>> Paths;
    public byte ColorR;
    public byte ColorG;
    public byte ColorB;
    public bool IsHidden;
    public bool IsSelected;
    public bool IsDirty;
    public string Title;
    public string Caption;
    public int Ordinal = -1;
  }
}
