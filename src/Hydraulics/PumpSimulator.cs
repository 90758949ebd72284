/*
 * Simulates a reservoir level step by step. A primary pump fills the reservoir, or, when that pump
 * is disabled, a fixed or hourly inflow does. A secondary pump's demand is served only from stored
 * volume above the reserve level, and an optional hourly draw takes from whatever remains.
 * Validate checks the settings and returns the first failing message, or null. Simulate relies on
 * that check having passed and records totals, per-hour lists, time series and on/off periods.
 * Analyze runs Simulate, derives fill times, reruns without the overflow cap when overflow
 * occurred, and builds graded warning texts with the formatting helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALVARIX.Norralin;

using Textos = Resources.Strings;

namespace Hydraulics {
    /// <summary>Simulação do nível do reservatório com bomba de atendimento e bomba de consumo.</summary>
    public static class PumpSimulator {
        /// <summary>
        /// Every number is formatted with this one culture, passed explicitly, so the output does
        /// not follow the machine's current culture.
        /// </summary>
        private static readonly CultureInfo CulturaCsharp = new CultureInfo(Textos.CQ());
        #region Entradas

        /// <summary>
        /// Builds a .NET format string by appending the decimal count to the prefix from
        /// Textos.Cp(); for example, 2 yields that prefix followed by "2".
        /// </summary>
        private static string FormatNumber(double valor, int casasDecimais) {
            return valor.ToString(Textos.Cp() + casasDecimais, CulturaCsharp);
        }

        /// <summary>Converte horas decimais em texto de dias, horas e minutos.</summary>
        public static string FormatDayTime(double horas) {
            // Rounds to whole minutes before splitting into days, hours and minutes. For example,
            // 25.999 h gives 1560 min, which is 1 day and 120 min, shown as day 2 at 2 h 00,
            // because the day shown is dias + 1. When dias is 0, Textos.q() takes the place of the
            // day part.
            var total = (int)Math.Round(horas * 60.0);
            var dias = total / 1440;
            total %= 1440;
            return (dias > 0 ? Textos.FQ() + (dias + 1) + Textos.es() : Textos.q()) + (total / 60).ToString(Textos.Fq()) + Textos.FR() + (total % 60).ToString(Textos.Fq());
        }

        /// <summary>Converte horas decimais em texto de horas e minutos.</summary>
        public static string FormatHours(double horas) {
            // Fill times in SimulationResult default to NaN, so NaN and infinity return a fixed
            // text instead of a number.
            if (double.IsNaN(horas) || double.IsInfinity(horas))
                return Textos.Dt();
            // At one hour or more, the value is split into whole hours and minutes: 1.5 h gives 90
            // min, which is 1 and 30. Below one hour, minutes are shown with no decimals, so 0.25
            // h gives 15.
            if (horas >= 1.0) {
                var totalMinutos = (int)Math.Round(horas * 60.0);
                return totalMinutos / 60 + Textos.Fr() + (totalMinutos % 60).ToString(Textos.Fq()) + Textos.FS();
            }
            return FormatNumber(horas * 60.0, 0) + Textos.FS();
        }

        /// <summary>Lê janelas de horário no formato início-fim, separadas por ';' ou ','.</summary>
        public static List<(int, int)> ParseWindows(string texto, out string erro) {
            erro = null;
            var janelas = new List<(int Inicio, int Fim)>();
            // Null input is treated as Textos.q(). Windows are split on ';' or ',' and empty
            // entries are dropped, so "06-08;;18-20" yields two windows.
            var horarios = (texto ?? Textos.q()).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var janela in horarios) {
                var limites = janela.Trim().Split('-');
                // One malformed entry rejects the whole text. The method returns null with erro
                // quoting that entry, and callers test for null.
                if (limites.Length != 2 || !TryParseTime(limites[0], out var inicio) || !TryParseTime(limites[1], out var fim)) {
                    erro = Textos.Fs() + janela.Trim() + Textos.FT();
                    return null;
                }
                // A window with equal start and end adds nothing.
                if (inicio == fim)
                    continue;
                if (fim > inicio)
                    janelas.Add((inicio, fim));
                else {
                    // A window that crosses midnight is split in two: 22-02 becomes (1320, 1440)
                    // and (0, 120).
                    janelas.Add((inicio, 1440));
                    janelas.Add((0, fim));
                }
            }
            return janelas;
        }

        private static bool TryParseTime(string texto, out int minutos) {
            minutos = 0;
            // Because 'h' is replaced by ':', "6h30" and "6:30" both parse. A missing or empty
            // minute part counts as 0, so "6" and "6h" both give 360.
            texto = texto.Trim().Replace('h', ':');
            var partes = texto.Split(':');
            if (!int.TryParse(partes[0], out var hora))
                return false;
            var minuto = 0;
            if (partes.Length > 1 && partes[1].Length > 0 && !int.TryParse(partes[1], out minuto))
                return false;
            // Hours run from 0 to 24 and minutes from 0 to 59. Hour 24 is accepted only as 24:00,
            // which is 1440, so a window can end exactly at midnight.
            if (hora < 0 || hora > 24 || minuto < 0 || minuto > 59 || hora == 24 && minuto > 0)
                return false;
            minutos = hora * 60 + minuto;
            return true;
        }

        #endregion

        #region Simulação

        private static bool IsInWindow(List<(int, int)> janelas, double tempo) {
            // Converts hours to the minute of the day. The 1e-6 stops floating error from dropping
            // a step to the minute before. The modulo repeats the windows every day; for example,
            // 25.5 h gives 1530 % 1440 = 90. Windows are half-open, [start, end).
            var minuto = (int)Math.Floor(tempo * 60.0 + 1e-6) % 1440;
            return janelas.Any(x => minuto >= x.Item1 && minuto < x.Item2);
        }

        /// <summary>Valida as opções antes de simular.</summary>
        public static string Validate(PumpSettings opcoes) {
            // The !(x > 0) form also rejects NaN. Checks run in order and the first failure's
            // message is returned.
            if (!(opcoes.AreaFactor > 0))
                return Textos.Ft();
            if (!(opcoes.MaxLevel > 0))
                return Textos.FU();
            if (opcoes.MinLevel < 0 || opcoes.MinLevel >= opcoes.MaxLevel)
                return Textos.Fu();
            if (opcoes.InitialLevel < 0 || opcoes.InitialLevel > opcoes.MaxLevel)
                return Textos.FV();
            if (opcoes.PrimaryEnabled && !(opcoes.PrimaryRate > 0))
                return Textos.Fv();
            // In float mode the primary pump fills the reservoir, so it must switch on at a lower
            // level than it switches off.
            if (opcoes.PrimaryEnabled && opcoes.PrimaryMode == RegimeBomba.Boia && !(opcoes.PrimaryOnLevel < opcoes.PrimaryOffLevel))
                return Textos.FW();
            // For schedule mode, the parse error text from ParseWindows becomes the validation
            // message.
            if (opcoes.PrimaryEnabled && opcoes.PrimaryMode == RegimeBomba.Horario && ParseWindows(opcoes.PrimarySchedule, out var horario) is null)
                return horario;
            if (!opcoes.PrimaryEnabled && !opcoes.PrimaryUsesProfile && opcoes.PrimaryFixedRate < 0)
                return Textos.Fw();
            if (opcoes.SecondaryEnabled && !(opcoes.SecondaryRate > 0))
                return Textos.FX();
            // The secondary pump drains the reservoir, so its on level must be above its off
            // level, the reverse of the primary.
            if (opcoes.SecondaryEnabled && opcoes.SecondaryMode == RegimeBomba.Boia && !(opcoes.SecondaryOnLevel > opcoes.SecondaryOffLevel))
                return Textos.Fx();
            if (opcoes.SecondaryEnabled && opcoes.SecondaryMode == RegimeBomba.Horario && ParseWindows(opcoes.SecondarySchedule, out var mensagemConsumo) is null)
                return mensagemConsumo;
            // With the secondary pump disabled, an hourly draw profile is required.
            if (!opcoes.SecondaryEnabled && !opcoes.SecondaryUsesProfile)
                return Textos.FY();
            // The horizon may be up to 744 hours and the step up to 60 minutes; zero and NaN fail
            // both checks.
            if (!(opcoes.HorizonHours > 0) || opcoes.HorizonHours > 744)
                return Textos.Fy();
            if (!(opcoes.TimeStep > 0) || opcoes.TimeStep > 60)
                return Textos.FZ();
            return null;
        }

        /// <summary>Simula o nível do reservatório.</summary>
        public static SimulationResult Simulate(PumpSettings opcoes) => Simulate(opcoes, false);

        /// <summary>Simula o nível do reservatório; com <paramref name="semTransbordo"/> o volume não é limitado ao máximo.</summary>
        private static SimulationResult Simulate(PumpSettings opcoes, bool semTransbordo) {
            var resumo = new SimulationResult();
            // The step is converted to hours and the step count is rounded. For example, 24 h with
            // a 1 min step gives 1440 steps, while 1 h with a 7 min step gives round(8.57) = 9
            // steps, ending at 1.05 h.
            var passo = opcoes.TimeStep / 60.0;
            var passos = (int)Math.Round(opcoes.HorizonHours / passo);
            resumo.IntervalCount = passos;
            resumo.TimeStepHours = passo;
            // The parse errors are discarded here, so Validate must have accepted both schedules
            // before this runs.
            var janelasAtendimento = opcoes.PrimaryEnabled && opcoes.PrimaryMode == RegimeBomba.Horario ? ParseWindows(opcoes.PrimarySchedule, out _) : null;
            var janelasConsumo = opcoes.SecondaryEnabled && opcoes.SecondaryMode == RegimeBomba.Horario ? ParseWindows(opcoes.SecondarySchedule, out _) : null;
            // Levels are converted to volumes, and volume is the only stored state; Nivel converts
            // it back to a level.
            var nivelMaximo = opcoes.ToVolume(opcoes.MaxLevel);
            var nivelMinimo = opcoes.ToVolume(opcoes.MinLevel);
            var volume = opcoes.ToVolume(opcoes.InitialLevel);
            double Nivel() => volume / opcoes.AreaFactor;
            resumo.StartVolume = volume;
            // PeakVolume and LowestVolume are kept in level units (volume / AreaFactor), starting
            // at the initial level.
            resumo.PeakVolume = resumo.LowestVolume = opcoes.InitialLevel;
            var ligadaAtendimento = false;
            var ligadaConsumo = false;
            var abriuSetor = false;
            var inicioAtendimento = false;
            var inicioConsumo = false;
            // Float-mode pumps start in the state the initial level implies. An initial level
            // between the on and off levels leaves the primary pump off, and the secondary pump
            // starts on only at or above its on level.
            if (opcoes.PrimaryEnabled && opcoes.PrimaryMode == RegimeBomba.Boia)
                ligadaAtendimento = opcoes.InitialLevel <= opcoes.PrimaryOnLevel + 1e-9;
            if (opcoes.SecondaryEnabled && opcoes.SecondaryMode == RegimeBomba.Boia)
                ligadaConsumo = opcoes.InitialLevel >= opcoes.SecondaryOnLevel - 1e-9;
            // These lists collect step times at which a pump goes from off to on; they feed the
            // start counts.
            var listaInicioAtendimento = new List<double>();
            var listaInicioConsumo = new List<double>();
            // Each holds the start of the currently open period for its list, or null when no
            // period is open.
            double? inicioPeriodoAtendimento = null;
            double? inicioPeriodoConsumo = null;
            double? inicioPeriodoSetor = null;
            double? inicioPeriodoSobEnergia = null;
            // The series begins with the t = 0 sample and each step appends its end sample, so
            // both lists end with passos + 1 entries.
            resumo.TimePoints.Add(0);
            resumo.VolumeSeries.Add(Nivel());
            for (var passo2 = 0; passo2 < passos; passo2++) {
                var tempo = passo2 * passo;
                var nivelAtual = Nivel();
                // Continuous mode is always on and schedule mode follows the windows. In float
                // mode the pump switches on at or below the on level and off at or above the off
                // level; between the two it keeps its previous state.
                if (opcoes.PrimaryEnabled) {
                    if (opcoes.PrimaryMode == RegimeBomba.Continuo)
                        ligadaAtendimento = true;
                    else if (opcoes.PrimaryMode == RegimeBomba.Horario)
                        ligadaAtendimento = IsInWindow(janelasAtendimento, tempo);
                    else if (nivelAtual <= opcoes.PrimaryOnLevel + 1e-9)
                        ligadaAtendimento = true;
                    else if (nivelAtual >= opcoes.PrimaryOffLevel - 1e-9)
                        ligadaAtendimento = false;
                }
                var autorizadoConsumo = false;
                // Mirrors the primary logic for a draining pump: it switches on when the level is
                // high and off when the level is low.
                if (opcoes.SecondaryEnabled) {
                    if (opcoes.SecondaryMode == RegimeBomba.Continuo)
                        ligadaConsumo = true;
                    else if (opcoes.SecondaryMode == RegimeBomba.Horario)
                        ligadaConsumo = IsInWindow(janelasConsumo, tempo);
                    else if (nivelAtual >= opcoes.SecondaryOnLevel - 1e-9)
                        ligadaConsumo = true;
                    else if (nivelAtual <= opcoes.SecondaryOffLevel + 1e-9)
                        ligadaConsumo = false;
                    // Reserve lockout: the flag latches once the level reaches MinLevel and clears
                    // only at MinLevel + Hysteresis. With MinLevel 1 and Hysteresis 0.1, it locks
                    // at 1.0, stays locked at 1.05 and is released at 1.1.
                    if (nivelAtual <= opcoes.MinLevel + 1e-9)
                        abriuSetor = true;
                    else if (abriuSetor && nivelAtual >= opcoes.MinLevel + opcoes.Hysteresis - 1e-9)
                        abriuSetor = false;
                    autorizadoConsumo = ligadaConsumo;
                }
                // Demand can be served only while the pump is on and the lockout is clear.
                var setorAberto = autorizadoConsumo && !abriuSetor;
                // The hour of day indexes the 24-entry profiles; the modulo reuses each profile
                // every day.
                var hora = (int)Math.Floor(tempo + 1e-9) % 24;
                // Converts the rate to volume for this step: a rate of 12 with a 1/60 h step gives
                // 0.2. A disabled primary uses the hourly profile, with negatives treated as 0, or
                // the fixed rate.
                var vazaoAtendimento = (opcoes.PrimaryEnabled ? (ligadaAtendimento ? opcoes.PrimaryRate : 0)
                    : opcoes.PrimaryUsesProfile ? Math.Max(0, opcoes.PrimaryHourlyRates[hora]) : opcoes.PrimaryFixedRate) * passo;
                double atendimentoUtil = 0;
                double consumoUtil = 0;
                // Delivery is capped at the volume above the reserve after this step's inflow, and
                // the rest counts as unmet. For example, with volume 5.1, inflow 0.2, reserve 5
                // and demand 0.5, 0.3 is delivered and 0.2 is unmet.
                if (setorAberto) {
                    var consumoDesejado = opcoes.SecondaryRate * passo;
                    var semBarriletePossivel = Math.Max(0, volume + vazaoAtendimento - nivelMinimo);
                    atendimentoUtil = Math.Min(consumoDesejado, semBarriletePossivel);
                    consumoUtil = consumoDesejado - atendimentoUtil;
                } else if (autorizadoConsumo) {
                    consumoUtil = opcoes.SecondaryRate * passo;
                }
                double almofada = 0, consumoAlmofada = 0;
                // The hourly draw takes from what remains after delivery and is not limited by the
                // reserve, so it can empty the reservoir; whatever it cannot take is recorded as
                // shortfall.
                if (opcoes.SecondaryUsesProfile) {
                    var almofadaDesejada = Math.Max(0, opcoes.SecondaryHourlyRates[hora]) * passo;
                    var disponivelAposConsumo = Math.Max(0, volume + vazaoAtendimento - atendimentoUtil);
                    almofada = Math.Min(almofadaDesejada, disponivelAposConsumo);
                    consumoAlmofada = almofadaDesejada - almofada;
                }
                // Overflow is clipped to the maximum unless semTransbordo is set. The volume is
                // then held at 0 or above.
                volume += vazaoAtendimento - atendimentoUtil - almofada;
                double extravazado = 0;
                if (!semTransbordo && volume > nivelMaximo + 1e-12) {
                    extravazado = volume - nivelMaximo;
                    volume = nivelMaximo;
                }
                if (volume < 0)
                    volume = 0;
                // The hour here does not wrap, so the six per-hour lists cover the whole horizon.
                // They grow together, one entry per hour, and always keep the same length.
                var hora2 = (int)Math.Floor(tempo + 1e-9);
                while (resumo.PrimaryFlowByHour.Count <= hora2) {
                    resumo.PrimaryFlowByHour.Add(0);
                    resumo.TransferByHour.Add(0);
                    resumo.SecondaryFlowByHour.Add(0);
                    resumo.SpillByHour.Add(0);
                    resumo.VolumeByHour.Add(0);
                    resumo.SecondaryRunByHour.Add(0);
                }
                resumo.PrimaryFlowByHour[hora2] += vazaoAtendimento;
                resumo.TransferByHour[hora2] += atendimentoUtil;
                resumo.SecondaryFlowByHour[hora2] += almofada;
                resumo.SpillByHour[hora2] += extravazado;
                // Overwritten on every step, so each entry ends up holding the level at the end of
                // that hour's last step.
                resumo.VolumeByHour[hora2] = volume / opcoes.AreaFactor;
                if (setorAberto)
                    resumo.SecondaryRunByHour[hora2] += opcoes.TimeStep;
                resumo.TotalPrimaryFlow += vazaoAtendimento;
                resumo.TotalDelivered += atendimentoUtil;
                resumo.TotalSecondaryFlow += almofada;
                resumo.TotalOverflow += extravazado;
                resumo.TotalUnmet += consumoUtil;
                resumo.TotalShortfall += consumoAlmofada;
                // abastecimento is true when any demand went unmet in this step and drives
                // ShortfallPeriods. SecondaryRunTime counts minutes with unmet pump demand, and
                // ShortfallTime counts minutes with unmet hourly draw.
                var abastecimento = consumoUtil > 1e-9 || consumoAlmofada > 1e-9;
                if (consumoUtil > 1e-9)
                    resumo.SecondaryRunTime += opcoes.TimeStep;
                if (consumoAlmofada > 1e-9)
                    resumo.ShortfallTime += opcoes.TimeStep;
                // ReserveDeficit accumulates the minutes that overflowed. FirstOverflowTime is the
                // start time of the first overflowing step.
                if (extravazado > 1e-12) {
                    resumo.ReserveDeficit += opcoes.TimeStep;
                    if (!resumo.FirstOverflowTime.HasValue)
                        resumo.FirstOverflowTime = tempo;
                }
                // A start is recorded only on an off-to-on change, compared with the previous
                // step's state saved below.
                var inicioAtendimentoAtual = opcoes.PrimaryEnabled && ligadaAtendimento;
                if (inicioAtendimentoAtual && !inicioAtendimento)
                    listaInicioAtendimento.Add(tempo);
                if (setorAberto && !inicioConsumo)
                    listaInicioConsumo.Add(tempo);
                // A period opens at the first step where its condition holds and closes at the
                // start time of the first step where it no longer holds.
                TrackPeriod(resumo.PrimaryOnPeriods, ref inicioPeriodoAtendimento, inicioAtendimentoAtual, tempo, passo);
                TrackPeriod(resumo.SecondaryOnPeriods, ref inicioPeriodoConsumo, setorAberto, tempo, passo);
                TrackPeriod(resumo.OverflowPeriods, ref inicioPeriodoSetor, extravazado > 1e-12, tempo, passo);
                TrackPeriod(resumo.ShortfallPeriods, ref inicioPeriodoSobEnergia, abastecimento, tempo, passo);
                inicioAtendimento = inicioAtendimentoAtual;
                inicioConsumo = setorAberto;
                var nivelReal = volume / opcoes.AreaFactor;
                // Records the end time of the first step that ends at or below MinLevel, and only
                // when the secondary pump is enabled.
                if (!resumo.ReserveReachedTime.HasValue && nivelReal <= opcoes.MinLevel + 1e-9 && opcoes.SecondaryEnabled)
                    resumo.ReserveReachedTime = tempo + passo;
                resumo.PeakVolume = Math.Max(resumo.PeakVolume, nivelReal);
                resumo.LowestVolume = Math.Min(resumo.LowestVolume, nivelReal);
                resumo.TimePoints.Add(tempo + passo);
                resumo.VolumeSeries.Add(nivelReal);
            }
            // Periods still open when the loop ends are closed at the end of the horizon.
            var fim = passos * passo;
            ClosePeriod(resumo.PrimaryOnPeriods, inicioPeriodoAtendimento, fim);
            ClosePeriod(resumo.SecondaryOnPeriods, inicioPeriodoConsumo, fim);
            ClosePeriod(resumo.OverflowPeriods, inicioPeriodoSetor, fim);
            ClosePeriod(resumo.ShortfallPeriods, inicioPeriodoSobEnergia, fim);
            resumo.EndVolume = volume;
            // The interval counts are the number of starts. The LongestRun fields hold the most
            // starts found within any one-hour window.
            resumo.PrimaryOnIntervals = listaInicioAtendimento.Count;
            resumo.SecondaryOnIntervals = listaInicioConsumo.Count;
            resumo.PrimaryLongestRun = MaxStartsPerHour(listaInicioAtendimento);
            resumo.SecondaryLongestRun = MaxStartsPerHour(listaInicioConsumo);
            // Inflow minus delivery, hourly draw, overflow and the change in stored volume. Volume
            // added by the clamp at zero would appear here.
            resumo.BalanceError = resumo.TotalPrimaryFlow - resumo.TotalDelivered - resumo.TotalSecondaryFlow - resumo.TotalOverflow - (resumo.EndVolume - resumo.StartVolume);
            // Daily figures divide by the horizon in days; for example, 48 h divides by 2.
            var diasSimulacao = opcoes.HorizonHours / 24.0;
            resumo.DailyPrimaryVolume = resumo.TotalPrimaryFlow / diasSimulacao;
            resumo.DailyDeliveredVolume = (resumo.TotalDelivered + resumo.TotalSecondaryFlow) / diasSimulacao;
            // Scales the secondary rate over 24 h by the share of the day covered by its windows.
            // Windows 06-08 and 18-20 cover 240/1440 of the day, so the result is rate × 4.
            resumo.SecondaryCapacityPerDay = opcoes.SecondaryEnabled
                ? opcoes.SecondaryRate * 24 * (opcoes.SecondaryMode == RegimeBomba.Horario
                    ? (janelasConsumo ?? new List<(int, int)>()).Sum(x => x.Item2 - x.Item1) / 1440.0 : 1) : 0;
            return resumo;
        }

        /// <summary>Abre um período quando a condição passa a valer e o fecha quando deixa de valer.</summary>
        private static void TrackPeriod(List<(double, double)> periodos, ref double? inicio, bool condicao, double tempo, double passo) {
            // Opens a period at tempo when the condition becomes true; the end recorded later is
            // the start of the first false step.
            if (condicao && !inicio.HasValue)
                inicio = tempo;
            else if (!condicao && inicio.HasValue) {
                periodos.Add((inicio.Value, tempo));
                inicio = null;
            }
        }

        /// <summary>
        /// Closes a period that is still open at fim.
        /// </summary>
        private static void ClosePeriod(List<(double, double)> periodos, double? inicio, double fim) {
            if (inicio.HasValue)
                periodos.Add((inicio.Value, fim));
        }

        /// <summary>Maior número de partidas dentro de uma janela de uma hora.</summary>
        private static int MaxStartsPerHour(List<double> partidas) {
            // Start times are appended in increasing order, so a sliding window finds the most
            // starts within under one hour. For example, 0, 0.3, 0.6 and 1.0 give 3, because 0
            // leaves the window at 1.0. An empty list gives 0.
            var total = 0;
            var inicio = 0;
            for (var fim = 0; fim < partidas.Count; fim++) {
                while (partidas[fim] - partidas[inicio] >= 0.999999999)
                    inicio++;
                total = Math.Max(total, fim - inicio + 1);
            }
            return total;
        }

        /// <summary>Simula o período, calcula os tempos de enchimento e monta os avisos do resumo.</summary>
        public static SimulationResult Analyze(PumpSettings opcoes) {
            var resumo = Simulate(opcoes, false);
            // The usable volume between the minimum and maximum levels.
            var deplecao = opcoes.ToVolume(opcoes.MaxLevel) - opcoes.ToVolume(opcoes.MinLevel);
            // The reference inflow is the pump rate, the profile's peak hour, or the fixed rate.
            var vazao = opcoes.PrimaryEnabled ? opcoes.PrimaryRate : opcoes.PrimaryUsesProfile ? opcoes.PrimaryHourlyRates.Max() : opcoes.PrimaryFixedRate;
            // Fill time is volume divided by rate: 10 / 4 = 2.5 h. It stays NaN when the rate is
            // not positive.
            if (vazao > 0)
                resumo.PrimaryFillHours = deplecao / vazao;
            if (opcoes.SecondaryEnabled)
                resumo.SecondaryFillHours = deplecao / opcoes.SecondaryRate;
            // Uses the net rate difference and is skipped when the two rates are equal, which
            // avoids dividing by zero.
            if (opcoes.SecondaryEnabled && vazao > 0 && Math.Abs(opcoes.SecondaryRate - vazao) > 1e-9)
                resumo.CombinedFillHours = deplecao / Math.Abs(opcoes.SecondaryRate - vazao);
            // Reruns without the cap. The uncapped peak level times AreaFactor becomes
            // OverflowLowestVolume. It is set to infinity when the uncapped run ends above its
            // start and daily inflow exceeds secondary daily capacity.
            if (resumo.TotalOverflow > 1e-9) {
                var teste = Simulate(opcoes, true);
                resumo.OverflowLowestVolume = teste.PeakVolume * opcoes.AreaFactor;
                if (teste.EndVolume > teste.StartVolume + 1e-6 && resumo.DailyPrimaryVolume > resumo.SecondaryCapacityPerDay + 1e-9)
                    resumo.OverflowLowestVolume = double.PositiveInfinity;
            }
            // Each warning pairs a severity (0, 1 or 2) with its text, in the order the checks
            // run.
            var unidade = Textos.Fz();
            // When overflow is above 1e-6, some step overflowed, so FirstOverflowTime is set. An
            // infinite OverflowLowestVolume switches to a fixed text.
            if (resumo.TotalOverflow > 1e-6) resumo.Warnings.Add((2, Textos.fA() + FormatNumber(resumo.TotalOverflow, 2) + unidade + Textos.fa() + FormatHours(resumo.ReserveDeficit / 60.0)
                    + Textos.fB() + FormatDayTime(resumo.FirstOverflowTime.GetValueOrDefault()) + Textos.fb()
                    + (double.IsInfinity(resumo.OverflowLowestVolume) ? Textos.fd()
                        : Textos.fC() + FormatNumber(resumo.OverflowLowestVolume, 2) + unidade + Textos.fc() + FormatNumber(opcoes.ToVolume(opcoes.MaxLevel), 2) + unidade + Textos.fD())));
            // Minutes of unmet pump demand give severity 1; minutes of unmet hourly draw give
            // severity 2.
            if (resumo.SecondaryRunTime > 0) resumo.Warnings.Add((1, Textos.fE() + FormatHours(resumo.SecondaryRunTime / 60.0) + Textos.fe() + FormatNumber(resumo.TotalUnmet, 2) + unidade + Textos.fF()));
            if (resumo.ShortfallTime > 0) resumo.Warnings.Add((2, Textos.ff() + FormatHours(resumo.ShortfallTime / 60.0) + Textos.eF() + FormatNumber(resumo.TotalShortfall, 2) + unidade + Textos.fG()));
            // Flags starts within an hour above MaxStarts, with severity 1.
            if (opcoes.PrimaryEnabled && resumo.PrimaryLongestRun > opcoes.MaxStarts) resumo.Warnings.Add((1, Textos.fg() + resumo.PrimaryLongestRun + Textos.fH() + FormatNumber(opcoes.MaxStarts, 0) + Textos.fh()));
            if (opcoes.SecondaryEnabled && resumo.SecondaryLongestRun > opcoes.MaxStarts) resumo.Warnings.Add((1, Textos.fI() + resumo.SecondaryLongestRun + Textos.fH() + FormatNumber(opcoes.MaxStarts, 0) + Textos.fh()));
            // Inflow above the secondary rate gives severity 1 if overflow occurred, otherwise 0.
            // The text includes the usable volume divided by the net rate.
            if (opcoes.SecondaryEnabled && vazao > opcoes.SecondaryRate + 1e-9) { var diferenca = vazao - opcoes.SecondaryRate; resumo.Warnings.Add((resumo.TotalOverflow > 1e-6 ? 1 : 0, Textos.fi() + FormatNumber(vazao, 2) + Textos.fJ() + FormatNumber(opcoes.SecondaryRate, 2) + Textos.fj() + FormatNumber(diferenca, 2) + Textos.fK() + FormatNumber(deplecao, 2) + Textos.fk() + FormatHours(deplecao / diferenca) + Textos.fL())); }
            // Daily inflow above the secondary daily capacity gives severity 2, and only when no
            // hourly draw profile is used.
            if (opcoes.SecondaryEnabled && resumo.DailyPrimaryVolume > resumo.SecondaryCapacityPerDay + 1e-6 && !opcoes.SecondaryUsesProfile) resumo.Warnings.Add((2, Textos.fl() + FormatNumber(resumo.DailyPrimaryVolume, 1) + Textos.fM() + FormatNumber(resumo.SecondaryCapacityPerDay, 1) + Textos.fm()));
            return resumo;
        }

        #endregion
    }
}
