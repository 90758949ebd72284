/*
 * Holds one labelled, categorised value. ScaledValue multiplies BaseValue by the integer Scale,
 * whose default of 1 leaves 2.5 as 2.5. HasValidCategory accepts a non-null Category equal to one
 * exact string or starting with either of two prefixes.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
#nullable enable
namespace Hydraulics
{
  internal sealed class DataItem
  {
    public string? Category;
    public string? Label;
    public string? Unit;
    public double RawValue;
    public int Scale = 1;
    public bool Visible = true;
    public double BaseValue;
    public double ScaledValue() => this.BaseValue * this.Scale;

    public bool HasValidCategory() => this.Category != null && (this.Category.StartsWith(Resources.Strings.lg()) || this.Category == Resources.Strings.lH() || this.Category.StartsWith(Resources.Strings.lh()));
  }
}
