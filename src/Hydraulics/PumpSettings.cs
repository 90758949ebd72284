using System.Collections.Generic;
using ALVARIX.Norralin;

namespace Hydraulics {
    /// <summary>Opções da simulação.</summary>
    public sealed class PumpSettings {
        /// <summary>Área da base do reservatório; converte nível em volume.</summary>
        public double AreaFactor = 1.0;
        /// <summary>Nível inicial do reservatório.</summary>
        public double InitialLevel;
        /// <summary>Nível máximo do reservatório.</summary>
        public double MaxLevel;
        /// <summary>Nível mínimo de reserva do reservatório.</summary>
        public double MinLevel;
        /// <summary>Diferença acima do nível mínimo para liberar novamente o consumo.</summary>
        public double Hysteresis = 0.1;
        /// <summary>Atendimento controlado por bomba.</summary>
        public bool PrimaryEnabled = true;
        /// <summary>Regime da bomba de atendimento.</summary>
        public RegimeBomba PrimaryMode = RegimeBomba.Boia;
        /// <summary>Janelas de funcionamento no formato início-fim.</summary>
        public string PrimarySchedule = Resources.Strings.q();
        /// <summary>Vazão da bomba de atendimento.</summary>
        public double PrimaryRate;
        /// <summary>Nível em que a bomba de atendimento liga.</summary>
        public double PrimaryOnLevel;
        /// <summary>Nível em que a bomba de atendimento desliga.</summary>
        public double PrimaryOffLevel;
        /// <summary>Atendimento sem bomba segue a vazão por hora do dia.</summary>
        public bool PrimaryUsesProfile;
        /// <summary>Vazão fixa do atendimento sem bomba.</summary>
        public double PrimaryFixedRate;
        /// <summary>Vazão do atendimento por hora do dia.</summary>
        public double[] PrimaryHourlyRates = new double[24];
        /// <summary>Consumo controlado por bomba.</summary>
        public bool SecondaryEnabled = true;
        /// <summary>Regime da bomba de consumo.</summary>
        public RegimeBomba SecondaryMode = RegimeBomba.Boia;
        /// <summary>Janelas de funcionamento no formato início-fim.</summary>
        public string SecondarySchedule = Resources.Strings.q();
        /// <summary>Vazão da bomba de consumo.</summary>
        public double SecondaryRate;
        /// <summary>Nível em que a bomba de consumo liga.</summary>
        public double SecondaryOnLevel;
        /// <summary>Nível em que a bomba de consumo desliga.</summary>
        public double SecondaryOffLevel;
        /// <summary>Consumo adicional segue a vazão por hora do dia.</summary>
        public bool SecondaryUsesProfile;
        /// <summary>Vazão do consumo adicional por hora do dia.</summary>
        public double[] SecondaryHourlyRates = new double[24];
        /// <summary>Horas do período de simulação.</summary>
        public double HorizonHours = 24;
        /// <summary>Passo da simulação, minutos.</summary>
        public double TimeStep = 1;
        /// <summary>Número máximo de partidas por hora.</summary>
        public double MaxStarts = 6;

        /// <summary>
        /// The volume is the level times AreaFactor, so a level of 1.2 with AreaFactor 2.5 gives
        /// 3.0. Simulate divides by AreaFactor to get the level back, which is why Validate
        /// requires it to be above zero.
        /// </summary>
        public double ToVolume(double nivel) {
            return AreaFactor * nivel;
        }
    }

    /// <summary>Série e resumo de uma simulação.</summary>
    public sealed class SimulationResult {
        public int IntervalCount;
        public double TimeStepHours;
        public double TotalPrimaryFlow;
        public double TotalDelivered;
        public double TotalSecondaryFlow;
        public double TotalOverflow;
        /// <summary>
        /// This is pump draw that was wanted but not taken, either held back to keep the reserve or
        /// refused while the hysteresis lock is set.
        /// </summary>
        public double TotalUnmet;
        /// <summary>
        /// This is hourly-profile draw that exceeded the volume left in the tank.
        /// </summary>
        public double TotalShortfall;
        public double StartVolume;
        public double EndVolume;
        /// <summary>
        /// These are minutes with unmet pump draw, not minutes with the pump running.
        /// </summary>
        public double SecondaryRunTime;
        /// <summary>
        /// These are minutes with unmet hourly-profile draw.
        /// </summary>
        public double ShortfallTime;
        /// <summary>
        /// Simulate adds here the minutes during which the tank overflowed.
        /// </summary>
        public double ReserveDeficit;
        public double? FirstOverflowTime;
        public double? ReserveReachedTime;
        /// <summary>
        /// This and the next field count pump starts (off-to-on changes).
        /// </summary>
        public int PrimaryOnIntervals;
        public int SecondaryOnIntervals;
        /// <summary>
        /// This and the next field hold the most starts found within any one-hour span.
        /// </summary>
        public int PrimaryLongestRun;
        public int SecondaryLongestRun;
        public double DailyPrimaryVolume;
        public double SecondaryCapacityPerDay;
        public double DailyDeliveredVolume;
        /// <summary>
        /// This field and LowestVolume hold levels, not volumes.
        /// </summary>
        public double PeakVolume;
        public double LowestVolume;
        /// <summary>
        /// Inflow minus both draws, overflow and the change in stored volume. It stays near zero
        /// unless the clamp at zero added volume.
        /// </summary>
        public double BalanceError;
        public List<double> TimePoints = new List<double>();
        public List<double> VolumeSeries = new List<double>();
        public List<(double Inicio, double Fim)> PrimaryOnPeriods = new List<(double Inicio, double Fim)>();
        public List<(double Inicio, double Fim)> SecondaryOnPeriods = new List<(double Inicio, double Fim)>();
        public List<(double Inicio, double Fim)> OverflowPeriods = new List<(double Inicio, double Fim)>();
        public List<(double Inicio, double Fim)> ShortfallPeriods = new List<(double Inicio, double Fim)>();
        /// <summary>
        /// These are hours to fill or drain the band between MinLevel and MaxLevel. They stay NaN
        /// when a rate is missing or the rates are equal.
        /// </summary>
        public double PrimaryFillHours = double.NaN;
        public double SecondaryFillHours = double.NaN;
        public double CombinedFillHours = double.NaN;
        /// <summary>
        /// This is the peak volume of a run without the cap at MaxLevel. It is infinity when no
        /// finite size is reported and NaN when nothing overflowed.
        /// </summary>
        public double OverflowLowestVolume = double.NaN;
        /// <summary>
        /// Each entry is a severity of 0, 1 or 2 followed by the warning text.
        /// </summary>
        public List<(int grave, string texto)> Warnings = new List<(int grave, string texto)>();
        /// <summary>
        /// The hourly lists grow together and are indexed by hour from the start of the run, so day
        /// two continues at index 24.
        /// </summary>
        public List<double> PrimaryFlowByHour = new List<double>();
        public List<double> TransferByHour = new List<double>();
        public List<double> SecondaryFlowByHour = new List<double>();
        public List<double> SpillByHour = new List<double>();
        /// <summary>
        /// This holds the level at the end of the last step in each hour.
        /// </summary>
        public List<double> VolumeByHour = new List<double>();
        /// <summary>
        /// These are minutes per hour with the draw pump's sector open.
        /// </summary>
        public List<double> SecondaryRunByHour = new List<double>();
    }
}
