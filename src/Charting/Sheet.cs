/*
 * Data for one sheet: its thickness, which Stackup.FindByThickness matches against, plus
 * case-insensitive overrides and labels and a list of UnitCatalog items.
 */
using System.Collections.Generic;

namespace Charting
{
    internal sealed class Sheet
    {
        public double Thickness;

        public Dictionary<string, double?> Overrides = new Dictionary<string, double?>(System.StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Labels = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        public List<UnitCatalog> Items = new List<UnitCatalog>();
    }
}
