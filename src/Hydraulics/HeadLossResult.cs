namespace Hydraulics
{
    /// <summary>Perda de carga unitária num trecho e os valores de que ela sai.</summary>
    internal class HeadLossResult
    {
        /// <summary>Perda de carga unitária (m/m).</summary>
        public double HeadLoss;

        /// <summary>Velocidade média (m/s).</summary>
        public double Velocity;

        public double Reynolds;

        public double FrictionFactor;

        public string Regime;

        /// <summary>Iterações de Colebrook-White.</summary>
        public int Iterations;
    }
}
