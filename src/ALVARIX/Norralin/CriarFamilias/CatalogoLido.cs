/*
 * A plain mutable record with no behaviour; callers fill and read its fields directly, and several
 * fields start from Resources.Strings.q().
 */
using System.Collections.Generic;

namespace ALVARIX.Norralin.CriarFamilias
{
    internal sealed class CatalogoLido
    {
        public string Modelo = Resources.Strings.q();

        public string Bruto = Resources.Strings.q();

        /// <summary>
        /// Erro has no initializer, so it stays null until assigned.
        /// </summary>
        public string Erro;

        public List<string> Avisos = new List<string>();

        public Dictionary<Charting.Sheet, string> RotuloLinha = new Dictionary<Charting.Sheet, string>();

        public double Segundos;

        public Geometry.Stackup Tabela;

        public int CotasVazias;
    }
}
