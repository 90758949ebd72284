/*
 * Holds x/y bounds together with a list of DataItem entries that starts empty; the shown code
 * declares fields only.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
#nullable enable
namespace Hydraulics
{
  internal sealed class DataExtent
  {
    public double MinX;
    public double MaxX;
    public double MinY;
    public double MaxY;
    public List<DataItem> Items = new List<DataItem>();
  }
}
