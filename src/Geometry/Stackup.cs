/*
 * A named set of sheets and UnitCatalog sequences, with a lookup that finds a sheet by its
 * thickness.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry
{
    internal sealed class Stackup
    {
        public bool IsSymmetric;

        public string Name = Resources.Strings.q();

        public string Code = Resources.Strings.q();

        public string Title = Resources.Strings.q();

        public string Version = Resources.Strings.q();

        public string Notes = Resources.Strings.q();

        public List<global::Charting.Sheet> Sheets = new List<global::Charting.Sheet>();

        public List<global::Charting.UnitCatalog> Sequences = new List<global::Charting.UnitCatalog>();

        /// <summary>
        /// Compares within 0.000001 rather than with ==, so 1.5 finds a sheet stored as 1.5000004
        /// but not one stored as 1.50001. The first match in list order wins, and null means no
        /// sheet matched.
        /// </summary>
        public global::Charting.Sheet FindByThickness(double thickness)
        {
            return this.Sheets.FirstOrDefault(sheet => Math.Abs(sheet.Thickness - thickness) < 0.000001);
        }
    }
}
