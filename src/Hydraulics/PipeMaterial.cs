/*
 * Holds one catalogue entry (name, roughness, standard), filled once by the constructor; ToString
 * builds its display text from resource strings.
 */
using System.Globalization;

namespace Hydraulics
{
    /// <summary>
    /// Registros estáticos do catálogo (sem UI).
    /// </summary>
    internal sealed class PipeMaterial
    {
        public string Name;
        public double Roughness;

        public string Standard;

        public PipeMaterial(string name, double roughness, string standard)
        {
            this.Name = name;
            Roughness = roughness;
            this.Standard = standard;
        }

        public override string ToString()
        {
            // Passing an explicit culture fixes the roughness's number formatting, so the text
            // does not change with the current thread's culture.
            return Name + Resources.Strings.NameRoughnessSeparator() + Roughness.ToString(Resources.Strings.RoughnessFormat(),
                new CultureInfo(Resources.Strings.CultureName())) + Resources.Strings.RoughnessUnitSuffix();
        }
    }
}
