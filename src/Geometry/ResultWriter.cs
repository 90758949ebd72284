using System;

namespace Geometry
{
    /// <summary>
    /// Escritura de resultados de cálculo en los extras de un sector.
    /// </summary>
    internal static class ResultWriter
    {
        /// <summary>
        /// Claves de los extras de resultado.
        /// </summary>
        public static readonly string[] Keys = { Resources.Strings.BVG(), Resources.Strings.BpH(), Resources.Strings.BNo(),
            Resources.Strings.BNQ(), Resources.Strings.BOk(), Resources.Strings.BVI() };

        /// <summary>
        /// Cotas inferior y superior de un sector según su tipo; false si el
        /// tipo no tiene rango.
        /// </summary>
        public static bool TryGetRange(Charting.SectorConfig sector, out double minimo, out double maximo)
        {
            // Both outputs are zeroed first, so a false return leaves them at 0.
            minimo = maximo = 0;
            // Only the Z axis is used: the base height is Minimums projected onto the Z direction
            // derived from Maximums.
            Charting.ShapeBuilder.BuildOrientation(sector.Maximums, out Charting.Vector3 ejeX, out Charting.Vector3 ejeY, out Charting.Vector3 ejeZ);
            double altura = Charting.Vector3.FromArray(sector.Minimums).Dot(ejeZ);
            string tema = sector.Theme;
            if (tema == Resources.Strings.aTH() || tema == Resources.Strings.BnL() || tema == Resources.Strings.zZ())
            {
                // If the extra value is absent it defaults to 0, so minimo equals maximo.
                minimo = altura; maximo = altura + sector.GetValue(Resources.Strings.BNP(), 0.0);
                return true;
            }
            if (tema == Resources.Strings.Bns())
            {
                // Sorting the two values makes their order irrelevant. For example, height 10,
                // SweepAngle 5 and Spacing 2 give 12 to 15.
                minimo = altura + Math.Min(sector.SweepAngle, sector.Spacing);
                maximo = altura + Math.Max(sector.SweepAngle, sector.Spacing);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Proyección del origen de una serie sobre la dirección de sus valores
        /// por defecto.
        /// </summary>
        public static double ComputeSpan(Charting.SeriesConfig serie)
        {
            Charting.Vector3 origen = Charting.Vector3.FromArray(serie.Bounds);
            // For example, Bounds (3,4,0) with DefaultValues (0,2,0) gives 4.
            return origen.Dot(Charting.Vector3.FromArray(serie.DefaultValues).Normalized);
        }

        public static void SetRangeValues(Charting.SectorConfig sector, Quantity desde, Quantity hasta)
        {
            // Both keys are written when either bound has a formula. When both are constants,
            // existing entries stay untouched.
            if (!desde.IsConstant || !hasta.IsConstant)
            {
                sector.Extras[Resources.Strings.BVG()] = desde.ToDisplayString();
                sector.Extras[Resources.Strings.BpH()] = hasta.ToDisplayString();
            }
        }

        public static void SetLabel(Charting.SectorConfig sector, Quantity etiqueta)
        {
            // Only formula text is stored, never a bare number. A constant leaves any previous
            // value in place.
            if (!etiqueta.IsConstant) sector.Extras[Resources.Strings.BNo()] = etiqueta.Expression;
        }

        public static void SetLabels(Charting.SectorConfig sector, Quantity primera, Quantity segunda)
        {
            // Each label is written independently; a constant leaves its key unchanged.
            if (!primera.IsConstant) sector.Extras[Resources.Strings.BNQ()] = primera.Expression;
            if (!segunda.IsConstant) sector.Extras[Resources.Strings.BOk()] = segunda.Expression;
        }
    }
}
