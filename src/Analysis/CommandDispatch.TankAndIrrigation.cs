/*
 * Parses the loose argument dictionaries for two design commands, applies ranges, defaults and
 * cross-field rules, and runs either TankSizing.Design or IrrigationDesigner.BuildDesignReport.
 * Each command follows the same path: validate keys, read typed values, fill an input object and
 * pass notes to a fresh MessageLog. If log.Header has any entries by then, the command returns
 * early with at most a partial figure. Otherwise it runs the engine and flattens the result into
 * nested dictionaries. The private ToDictionary overload uses reflection to turn each tank unit
 * result into plain key/value pairs for that output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Calculator;
using Geometry;
using Hydraulics;
using Strings = Resources.Strings;

namespace Analysis
{
    static partial class CommandDispatch
    {
        /// <summary>
        /// Builds a TankSizing.DesignInput from args and runs the design. Every check that can
        /// throw AssistantException (unknown keys, an unknown catalog name, a bad mode or option,
        /// or a field not allowed in the chosen mode) runs before the design is computed. The
        /// returned object comes from log.A, with echo holding a copy of args taken before any
        /// parsing.
        /// </summary>
        private static object RunTankDesign(Dictionary<string, object> args)
        {
            var matcher = new TypeNameMatcher();
            // Only the twenty listed keys are accepted. Nested options for the backup unit and the
            // per-unit booleans are all flat keys here, not sub-objects.
            ValidateKeys(args, new[] { Strings.CtV(), Strings.aEa(), Strings.aHZ(), Strings.CtX(), Strings.CtY(), Strings.CtZ(), Strings.CUA(), Strings.CUB(), Strings.CUC(), Strings.CUD(), Strings.aHx(), Strings.zB(), Strings.aHY(), Strings.CUf(), Strings.CUg(), Strings.CUh(), Strings.CUi(), Strings.CUj(), Strings.CUk(), Strings.CUl() });
            var log = new MessageLog();
            var echo = new Dictionary<string, object>(args);
            matcher.name = GetTrimmedString(args, Strings.CtV(), 40);
            // A catalog item is looked up only when a name was given. TypeNameMatcher reads the
            // name from its field, so that field must be set before FirstOrDefault calls
            // MatchesTypeName.
            var item = matcher.name == null ? null : Standards.CatalogItems.FirstOrDefault(matcher.MatchesTypeName);
            // A supplied name that matches nothing is an error, not a missing value. The message
            // echoes the name cut to 40 characters.
            if (matcher.name != null && item == null) throw new AssistantException(Strings.CWH() + AssistantSession.Truncate(matcher.name, 40) + Strings.F());
            var phase = GetIntInRange(args, Strings.aEa(), 1, 100000);
            if (item == null) log.A(Strings.CtV(), Strings.CWh());
            // When item is null, the text falls back to Strings.avB() in place of item.Unit.
            if (phase == null) log.A(Strings.aEa(), Strings.CWI() + (item?.Unit ?? Strings.avB()) + Strings.CWi());
            var mode = GetTrimmedString(args, Strings.aHZ(), 20) ?? Strings.agq();
            // The mode must be one of three values, and the first, Strings.agq(), is the default.
            // The later rules tie the other fields to whichever mode is chosen.
            if (mode != Strings.agq() && mode != Strings.agR() && mode != Strings.arG()) throw new AssistantException(Strings.CWJ());
            if (!args.ContainsKey(Strings.aHZ())) log.A(Strings.CWj(), Strings.agq(), Strings.CWK());
            var depthLimit = GetNumberInRange(args, Strings.CtX(), 0.1, 200d);
            var flowRate = GetNumberInRange(args, Strings.CtY(), 1d, 500d);
            var loadFactor = GetNumberInRange(args, Strings.CtZ(), 0.001, 1d);
            var coverValue = GetNumberInRange(args, Strings.CUA(), 1d, 20000d);
            var offsetValue = GetNumberInRange(args, Strings.CUB(), 0.001, 1d);
            // In mode agq the case depthLimit 8 with no flow rate and no load factor is allowed,
            // because FlowRate is later derived from depthLimit. The log only gets an entry when
            // all three are absent.
            if (mode == Strings.agq() && depthLimit == null && flowRate == null && loadFactor == null) log.A(Strings.CtX(), Strings.CWk());
            if (mode == Strings.agR() && depthLimit == null && coverValue == null && offsetValue == null) log.A(Strings.CtX(), Strings.CWL());
            // Modes agq and agR each forbid the other mode's parameters. Flow rate and load factor
            // belong to agq, and cover and offset belong to agR. Mixing them throws instead of
            // silently ignoring values.
            if (mode == Strings.agR() && (flowRate != null || loadFactor != null)) throw new AssistantException(Strings.CWl());
            if (mode == Strings.agq() && (coverValue != null || offsetValue != null)) throw new AssistantException(Strings.CWM());
            var option = GetTrimmedString(args, Strings.CUh(), 20) ?? Strings.ags();
            var module = GetTrimmedString(args, Strings.CUi(), 500);
            if (option != Strings.ags() && option != Strings.agU() && option != Strings.agv()) throw new AssistantException(Strings.CWm());
            // Option agv is valid only in mode agq. A missing module for agv is logged, not
            // thrown, so the call can end in the early partial return.
            if (option == Strings.agv() && mode != Strings.agq()) throw new AssistantException(Strings.CWN());
            if (option == Strings.agv() && module == null) log.A(Strings.CUi(), Strings.CWn());
            var input = new TankSizing.DesignInput();
            List<Standards.ProfileEntry> pipes;
            // Any exception from SettingsStore.LoadEntries is swallowed. The built-in
            // Standards.ProfileEntries are then mapped through DelegateCache.Instance.Resolve into
            // a new list.
            try { pipes = SettingsStore.LoadEntries(); } catch { pipes = Standards.ProfileEntries.Select<Standards.ProfileEntry, Standards.ProfileEntry>(DelegateCache.Instance.Resolve).ToList(); }
            double efficiency;
            // The efficiency falls back to 0.5 whenever reading the stored tolerance throws.
            try { efficiency = SettingsStore.GetTolerance(); } catch { efficiency = 0.5d; }
            input.Pipes = pipes;
            input.Efficiency = efficiency;
            // The entry count and efficiency are formatted with DecimalCulture, so the text does
            // not depend on the machine's culture.
            log.A(Strings.CWO(), pipes.Count + Strings.CWo() + efficiency.ToString(Strings.aDS(), DecimalCulture) + Strings.EI(), Strings.CWP());
            var hours = GetNumberInRange(args, Strings.CUC(), -10d, 50d);
            // The ranges are 1 to 5 for cycles, 1 to 20 for shifts and 2 to 20 for repeats.
            // repeats is read in every mode but used only for option agv.
            int? cycles = GetIntInRange(args, Strings.CUD(), 1, 5), shifts = GetIntInRange(args, Strings.CUg(), 1, 20), repeats = GetIntInRange(args, Strings.CUj(), 2, 20);
            // Hours defaults to 18 and may be negative down to -10.
            input.Hours = hours ?? 18d;
            if (hours == null) log.A(Strings.BTD(), Strings.CWp(), Strings.CWQ());
            input.Cycles = cycles ?? 1;
            if (cycles == null) log.A(Strings.CWq(), Strings.CWR(), Strings.CWK());
            input.Shifts = shifts ?? 1;
            // kind must be one of two values. The same value is then copied into the channel, tank
            // and pump options.
            var kind = GetTrimmedString(args, Strings.CUf(), 20) ?? Strings.aHs();
            if (kind != Strings.aHs() && kind != Strings.aHl()) throw new AssistantException(Strings.CWr());
            if (!args.ContainsKey(Strings.CUf())) log.A(Strings.CWS(), Strings.CWs(), Strings.CWK());
            // Each unit is on unless its flag is given. A single log entry covers the case where
            // any of the three keys is missing, and it shows the resolved state of all three plus
            // the mode.
            var channelActive = GetBool(args, Strings.aHx()) ?? true;
            var tankActive = GetBool(args, Strings.zB()) ?? true;
            var pumpActive = GetBool(args, Strings.aHY()) ?? true;
            if (!args.ContainsKey(Strings.aHx()) || !args.ContainsKey(Strings.zB()) || !args.ContainsKey(Strings.aHY())) log.A(Strings.CWT(), Strings.CWt() + (channelActive ? Strings.akd() : Strings.BIW()) + Strings.CWU() + (tankActive ? Strings.akd() : Strings.BIW()) + Strings.CWu() + (pumpActive ? Strings.akd() : Strings.BIW()) + Strings.CWV() + mode, Strings.CWK());
            var load = GetNumberInRange(args, Strings.CUk(), 0.1, 6d); var tolerance = GetNumberInRange(args, Strings.CUl(), 0d, 100d);
            // Without a load value, input.Load keeps whatever DesignInput starts with, and that
            // current value is what the log entry shows.
            if (load != null) input.Load = load.Value; else log.A(Strings.CWv(), input.Load.ToString(Strings.aDS(), DecimalCulture) + Strings.EI(), Strings.CWW());
            // A missing tolerance gets a note only outside mode arG, where the backup unit is
            // switched off.
            if (tolerance != null) input.Tolerance = tolerance.Value; else if (mode != Strings.arG()) log.a(Strings.CVc(), Strings.CWw());
            if (item != null)
            {
                input.Name = item.Code;
                log.A(Strings.CWX(), Strings.CWx() + item.Price.ToString(Strings.Kq(), DecimalCulture) + Strings.aHE() + item.Unit + Strings.CWY() + item.Weight.ToString(Strings.Kq(), DecimalCulture) + Strings.CWy() + item.Limit.ToString(Strings.Kq(), DecimalCulture) + Strings.CWZ() + item.Unit + Strings.aHe(), Strings.CWz() + item.Description + Strings.RB());
            }
            if (phase != null) input.Phase = phase.Value;
            // Capacity is always cleared, so the design has to size it.
            input.Capacity = null;
            if (depthLimit != null)
            {
                input.DepthLimit = depthLimit;
                // FlowRate is derived only in mode agq with a depth limit and neither flow rate
                // nor load factor. For example, depthLimit 5 gives
                // TankSizing.TemperatureFactor(5). In every other case the supplied flowRate,
                // possibly null, passes through.
                input.FlowRate = mode == Strings.agq() && flowRate == null && loadFactor == null ? TankSizing.TemperatureFactor(depthLimit.Value) : flowRate;
            }
            else
            {
                input.DepthLimit = null;
                input.FlowRate = flowRate;
            }
            input.Channel = new TankSizing.UnitOptions { Active = channelActive, Kind = kind, Repeats = 1 };
            input.Tank = new TankSizing.UnitOptions { Active = tankActive, Kind = kind, Repeats = 1 };
            // The pump is marked Sealed exactly when the tank unit is active.
            input.Pump = new TankSizing.UnitOptions { Active = pumpActive, Kind = kind, Repeats = 1, Sealed = tankActive };
            // The backup unit is off in mode arG, and its category then falls back to agq. Repeats
            // is 2 unless option is agv, in which case a supplied value, for example 4, is used.
            // Coefficient and Span reuse the FlowRate and DepthLimit already resolved on input, so
            // they must be set first.
            input.Backup = new TankSizing.UnitOptions { Active = mode != Strings.arG(), Category = mode == Strings.agR() ? Strings.agR() : Strings.agq(), Repeats = option == Strings.agv() ? repeats ?? 2 : 2, Option = option, Module = module, Coefficient = input.FlowRate, Span = input.DepthLimit, Load = loadFactor, Cover = coverValue, Offset = offsetValue, Height = 1.5d };
            if (mode == Strings.agq()) log.A(Strings.CwA(), Strings.Cwa(), Strings.CWK());
            var title = Strings.CwB();
            // Any header entry stops the run before TankSizing.Design is called.
            if (log.Header.Count > 0)
            {
                Dictionary<string, object> partial = null;
                // A partial figure is given only when both a catalog item and a phase are known.
                // The product of phase and price is rounded to 1 place and the flow threshold to 3
                // places, with a null threshold reported as 0.
                if (item != null && phase != null) { var product = TankSizing.Product(phase.Value, item.Price); var flowResult = TankSizing.BuildFlowResult(product, TankSizing.ScaleByThousand(phase.Value, item.Limit)); partial = ToDictionary(Strings.Cwb(), RoundFinite(product, 1), Strings.CwC(), RoundFinite(flowResult.Threshold ?? 0, 3), Strings.WT(), flowResult.Message); }
                return log.A(Strings.CTs(), title, echo, null, partial);
            }
            var design = TankSizing.Design(input);
            log.Sections.Add(Strings.Cwc());
            // A second section is added only when the design has more than one line.
            if (design.Lines > 1) log.Sections.Add(Strings.CwD() + design.Lines + Strings.Cwd() + design.Lines + Strings.CwE());
            // MaxDistance stays null in the output when the design has none, and only distances
            // are rounded here.
            var result = ToDictionary(Strings.CtV(), design.Pipe.Description, Strings.aEa(), design.Demand, Strings.Cwe(), design.Capacity, Strings.CwF(), design.Period, Strings.Cwf(), design.Threshold, Strings.CUC(), design.Level, Strings.CUD(), design.Count, Strings.Cwb(), RoundFinite(design.Distance, 1), Strings.CwC(), design.MaxDistance.HasValue ? (object)RoundFinite(design.MaxDistance.Value, 3) : null, Strings.CUg(), design.Lines, Strings.CwG(), design.Region, Strings.Cwg(), design.Standard);
            // Each unit result is flattened by the reflection-based ToDictionary below and stored
            // under one key.
            var units = new Dictionary<string, object>(); foreach (var entry in design.Results) units[entry.Key] = ToDictionary(entry.Value); result[Strings.auV()] = units;
            // The primary check is passed to log.A as passed when it is not flagged. A flagged
            // result is also sent a second time through log.a under Strings.CVD().
            log.A(Strings.CwH(), !design.Primary.Flagged, design.Primary.Message, design.Primary.Guidance);
            if (design.Primary.Flagged) log.a(Strings.CVD(), design.Primary.Message);
            foreach (var entry in design.Results)
            {
                // A check goes under Strings.CVD() when it failed or its Detail equals
                // Strings.aaA(). It goes under Strings.CVc() when it passed with Detail
                // Strings.aBg(). Any other Detail produces no extra entry.
                foreach (var check in entry.Value.Verificacoes) { log.A(entry.Key + Strings.es() + check.Label, check.Passed, check.Value, check.Reference); if (!check.Passed || check.Detail == Strings.aaA()) log.a(Strings.CVD(), Strings.Cwh() + entry.Key + Strings.es() + check.Label + Strings.RB()); else if (check.Detail == Strings.aBg()) log.a(Strings.CVc(), Strings.Cwh() + entry.Key + Strings.es() + check.Label + Strings.RB()); }
                foreach (var assumption in entry.Value.Premissas) log.A(entry.Key + Strings.eg() + assumption.Title, assumption.Text, assumption.Source);
                foreach (var warning in entry.Value.AvisosGeo) log.a(Strings.CVc(), entry.Key + Strings.eg() + warning);
            }
            foreach (var premise in design.Premises) log.A(premise.Title, premise.Text, premise.Source);
            // Pending items from all units are gathered through
            // DelegateCache.Instance.GetPendencies and de-duplicated, so an item shared by two
            // units is listed once.
            foreach (var pending in design.Results.Values.SelectMany<TankSizing.Unidade, string>(DelegateCache.Instance.GetPendencies).Distinct()) log.a(Strings.CVC(), Strings.CwI() + pending);
            log.a(Strings.CVC(), design.Basis);
            return log.A(Strings.CTs(), title, echo, result, null);
        }

        /// <summary>
        /// Copies every public field of a Unidade into a dictionary keyed by the field name. Null
        /// values and any IList value are dropped, and double values are passed through RoundFinite
        /// with 4 places.
        /// </summary>
        private static Dictionary<string, object> ToDictionary(TankSizing.Unidade unit)
        {
            var result = new Dictionary<string, object>();
            foreach (FieldInfo field in typeof(TankSizing.Unidade).GetFields())
            {
                object value = field.GetValue(unit);
                if (value == null || value is System.Collections.IList) continue;
                if (value is double) value = RoundFinite((double)value, 4);
                // A Dosagem value becomes its own nested dictionary, built the same way. Only
                // nulls are skipped there, and its list fields are not filtered.
                if (value is TankSizing.Dosagem)
                {
                    var dosage = new Dictionary<string, object>();
                    foreach (FieldInfo dosageField in typeof(TankSizing.Dosagem).GetFields()) { object dosageValue = dosageField.GetValue(value); if (dosageValue != null) dosage[dosageField.Name] = dosageValue is double ? RoundFinite((double)dosageValue, 4) : dosageValue; }
                    value = dosage;
                }
                // The boolean field named by Strings.Cwi() appears in the output only when it is
                // true, so a missing key means false.
                if (field.Name == Strings.Cwi() && value is bool) { bool flag = (bool)value; if (!flag) continue; }
                result[field.Name] = value;
            }
            return result;
        }

        /// <summary>
        /// Builds an IrrigationDesigner.ProjectInput from a pump source, an optional project name,
        /// up to 20 zones and an optional water-balance block, then returns the report through
        /// log.A. The pump source is either a direct flow or a sequential sub-object, never both.
        /// </summary>
        private static object RunIrrigationDesign(Dictionary<string, object> args)
        {
            ValidateKeys(args, new[] { Strings.CUn(), Strings.CUo(), Strings.CUp(), Strings.CUT(), Strings.CUU(), Strings.CUV(), Strings.aVL() });
            var log = new MessageLog();
            var echo = new Dictionary<string, object>(args);
            var project = new IrrigationDesigner.ProjectInput();
            double? pumpFlow = GetNumberInRange(args, Strings.CUn(), 1d, 2000d);
            double? pressure = GetNumberInRange(args, Strings.CUT(), 1d, 1000d);
            double? margin = GetNumberInRange(args, Strings.CUU(), 1d, 1440d);
            string projectName = GetTrimmedString(args, Strings.CUo(), 200);
            var sequential = GetObject(args, Strings.CUp());
            // Giving both a direct pump flow and the sequential object is rejected.
            if (pumpFlow != null && sequential != null) throw new AssistantException(Strings.CwJ());
            if (sequential != null)
            {
                ValidateKeys(sequential, new[] { Strings.CUQ(), Strings.aEd(), Strings.aEe(), Strings.BwE() });
                var length = GetNumberInRange(sequential, Strings.CUQ(), 0.0001, 1000000d); double? velocity = GetNumberInRange(sequential, Strings.aEd(), 0d, 5d), diameter = GetNumberInRange(sequential, Strings.aEe(), 0d, 1000d), coefficient = GetNumberInRange(sequential, Strings.BwE(), 0d, 5d);
                // In the sequential object all four numbers are required together. Any one
                // missing, or outside its range, stops the call.
                if (length == null || velocity == null || diameter == null || coefficient == null) throw new AssistantException(Strings.Cwj());
                project.IsSequential = true;
                project.Length = length.Value;
                project.Velocity = velocity.Value;
                project.Diameter = diameter.Value;
                project.Coefficient = coefficient.Value;
                // Pressure defaults to 25 and margin to 5 only on the sequential path. Both then
                // feed PowerLawRate, which sets PumpFlow, so PumpFlow is always computed and never
                // read from args on this path.
                project.Pressure = pressure ?? 25d;
                project.Margin = margin ?? 5d;
                if (pressure == null) log.A(Strings.CwK(), project.Pressure + Strings.Cwk(), Strings.CwL());
                if (margin == null) log.A(Strings.Cwl(), project.Margin + Strings.FS(), Strings.CwL());
                project.PumpFlow = IrrigationDesigner.PowerLawRate(project.Length, project.Velocity, project.Diameter, project.Coefficient, project.Pressure, project.Margin);
            }
            else if (pumpFlow != null) { project.IsSequential = false; project.PumpFlow = pumpFlow.Value; if (pressure != null) project.Pressure = pressure.Value; if (margin != null) project.Margin = margin.Value; }
            else log.A(Strings.CUn(), Strings.CwM());
            if (projectName == null) log.A(Strings.CUo(), Strings.Cwm()); else project.ProjectName = projectName;
            // At most 20 zone entries are read. An absent or empty list gets a log entry rather
            // than an exception.
            var zones = GetList(args, Strings.CUV(), 20);
            if (zones == null || zones.Count == 0) log.A(Strings.CUV(), Strings.CwN());
            else
            {
                // index is 1-based. It is used both in log messages and in default zone names, for
                // example Strings.aAZ() followed by 3 for the third zone.
                int index = 0;
                // These flags collect gaps across all zones, so each kind of missing value is
                // logged once after the loop rather than once per zone.
                bool missingPressure = false;
                bool missingMethod = false;
                bool missingSpacing = false;
                foreach (object entry in zones)
                {
                    index++;
                    var zone = entry as Dictionary<string, object>;
                    if (zone == null) throw new AssistantException(Strings.Cwn());
                    ValidateKeys(zone, new[] { Strings.akK(), Strings.CUx(), Strings.CUy(), Strings.CUz(), Strings.Cua(), Strings.Cub(), Strings.Cuc() });
                    double? flow = GetNumberInRange(zone, Strings.CUx(), 0.01, 1000000d);
                    double? zonePressure = GetNumberInRange(zone, Strings.CUy(), 50d, 300d);
                    double? length = GetNumberInRange(zone, Strings.Cub(), 0.1, 10000d);
                    double? spacing = GetNumberInRange(zone, Strings.Cuc(), 0.5, 1000d);
                    string method = GetTrimmedString(zone, Strings.CUz(), 20) ?? Strings.aBo();
                    if (method != Strings.aBo() && method != Strings.aao()) throw new AssistantException(Strings.CwO());
                    // Zone pressure may only be one of RainwaterTables.TankVolumeOptions. The
                    // message lists the allowed values joined by Strings.dr().
                    if (zonePressure != null && !RainwaterTables.TankVolumeOptions.Contains(zonePressure.Value)) throw new AssistantException(Strings.Cwo() + string.Join(Strings.dr(), RainwaterTables.TankVolumeOptions) + Strings.F());
                    if (flow == null) log.A(Strings.CwP() + index + Strings.Cwp(), Strings.CwQ() + index + Strings.Cwq());
                    if (zonePressure == null) missingPressure = true;
                    if (!zone.ContainsKey(Strings.CUz())) missingMethod = true;
                    // Spacing is only reported as missing for zones that have a length, because
                    // only those zones use emitters.
                    if (length != null && spacing == null) missingSpacing = true;
                    project.Zones.Add(new IrrigationDesigner.ZoneInput
                    {
                        Name = GetTrimmedString(zone, Strings.akK(), 60) ?? Strings.aAZ() + index,
                        Flow = flow ?? 0,
                        Pressure = zonePressure ?? 150d,
                        CalcMethod = method,
                        DistributesFlow = GetBool(zone, Strings.Cua()) ?? true,
                        UsesEmitters = length != null,
                        Length = length ?? 0,
                        Spacing = spacing ?? 15d
                    });
                }
                if (missingPressure) log.A(Strings.CwR(), Strings.Cwr(), Strings.CwS());
                if (missingMethod) log.A(Strings.Cws(), Strings.CwT(), Strings.Cwt());
                if (missingSpacing) log.A(Strings.CwU(), 15d.ToString() + Strings.EI(), Strings.CWW());
            }
            var balance = GetObject(args, Strings.aVL());
            // The water balance is included exactly when its object is present, even if that
            // object is empty.
            project.IncludesWaterBalance = balance != null;
            if (balance != null)
            {
                ValidateKeys(balance, new[] { Strings.Cud(), Strings.Cue(), Strings.Cuf(), Strings.Cug(), Strings.Cuh(), Strings.Cui(), Strings.Cuj(), Strings.Cuk() });
                double[] evapotranspiration = GetMonthlyValues(balance, Strings.Cud(), 3000d), rainfall = GetMonthlyValues(balance, Strings.Cue(), 10000000d);
                double? monthlyRain = GetNumberInRange(balance, Strings.Cuf(), 0d, 10000000d), storage = GetNumberInRange(balance, Strings.Cug(), 0d, 10000000d), area = GetNumberInRange(balance, Strings.Cuh(), 0.01, 10000000d), efficiency = GetNumberInRange(balance, Strings.Cui(), 0.01, 1d), threshold = GetNumberInRange(balance, Strings.Cuj(), 0d, 100d), minimumBalance = GetNumberInRange(balance, Strings.Cuk(), 0d, 1000d);
                // Rainfall comes either as a monthly array or as one value repeated every month.
                // Giving both throws.
                if (rainfall != null && monthlyRain != null) throw new AssistantException(Strings.Cwu());
                if (evapotranspiration == null) log.A(Strings.CwV(), Strings.Cwv());
                if (rainfall == null && monthlyRain == null) log.A(Strings.CwW(), Strings.Cww());
                if (storage == null) log.A(Strings.CwX(), Strings.Cwx());
                project.MonthlyEvapotranspiration = evapotranspiration ?? new double[12];
                // A single value, for example 80, becomes twelve entries of 80. With no rainfall
                // input at all, every month is 0.
                project.MonthlyRainfall = rainfall ?? (monthlyRain != null ? Enumerable.Repeat(monthlyRain.Value, 12).ToArray() : new double[12]);
                project.StorageCapacity = storage ?? 0;
                project.IrrigatedArea = area ?? 0;
                if (area == null) log.A(Strings.CwY(), Strings.Cwy(), Strings.CwZ());
                // Efficiency defaults to 0.8 and the threshold to 2. Both defaults are logged with
                // Strings.CXA() as their source.
                project.Efficiency = efficiency ?? 0.8d;
                if (efficiency == null) log.A(Strings.Cwz(), project.Efficiency, Strings.CXA());
                project.Threshold = threshold ?? 2;
                if (threshold == null) log.A(Strings.CXa(), project.Threshold + Strings.IG(), Strings.CXA());
                project.MinimumBalance = minimumBalance ?? 0;
                project.IrrigationMode = Strings.aBJ();
            }
            var title = Strings.CXB();
            // Any header entry ends the call before the report is built.
            if (log.Header.Count > 0)
            {
                Dictionary<string, object> partial = null;
                // The early reply still carries the pump flow, rounded to 3 places, whenever it is
                // positive. It also says whether that flow was computed (sequential) or given
                // directly.
                if (project.PumpFlow > 0) partial = ToDictionary(Strings.CUn(), RoundFinite(project.PumpFlow, 3), Strings.Cvf(), project.IsSequential ? Strings.CXC() : Strings.CXb());
                return log.A(Strings.CTT(), title, echo, null, partial);
            }
            var report = IrrigationDesigner.BuildDesignReport(project);
            log.Sections.Add(project.IsSequential ? Strings.CXD() : Strings.CXc());
            log.Sections.Add(Strings.CXd());
            log.Sections.Add(Strings.CXE());
            log.Sections.Add(report.FooterText);
            if (report.WaterBalance.Enabled) log.Sections.Add(Strings.CXe());
            // Totals are rounded to 2 or 3 places, while the outlet count and project name pass
            // through as they are.
            var result = ToDictionary(Strings.CUn(), RoundFinite(report.PumpFlow, 3), Strings.CFy(), report.ProjectName, Strings.CXF(), RoundFinite(report.TotalFlow, 3), Strings.CXf(), RoundFinite(report.TotalDemand, 2), Strings.CXG(), RoundFinite(report.TotalVolumeCubic, 3), Strings.CXg(), report.TotalOutlets);
            // The sequential inputs are echoed back unrounded, including the defaults that were
            // applied.
            if (report.IsSequential) result[Strings.CUp()] = ToDictionary(Strings.CUQ(), report.Length, Strings.aEd(), report.Velocity, Strings.aEe(), report.Diameter, Strings.BwE(), report.Coefficient, Strings.CXH(), report.Pressure, Strings.CXh(), report.Margin);
            result[Strings.CUV()] = report.Zones.Select<IrrigationDesigner.ZoneResult, object>(DelegateCache.Instance.MapConnectorRow).ToList();
            if (report.WaterBalance.Enabled)
            {
                // Storage and allowance are copied as they are. The monthly rows are mapped one by
                // one through DelegateCache.Instance.HydraulicItemLabel.
                IrrigationDesigner.WaterBalance waterBalance = report.WaterBalance; result[Strings.aVL()] = ToDictionary(Strings.Cug(), waterBalance.StartStorage, Strings.CXI(), RoundFinite(waterBalance.TotalRequirement, 3), Strings.CXi(), RoundFinite(waterBalance.TotalRainfall, 3), Strings.CXJ(), RoundFinite(waterBalance.TotalSupply, 3), Strings.CXj(), RoundFinite(waterBalance.TotalDeficit, 3), Strings.CXK(), RoundFinite(waterBalance.TotalOverflow, 3), Strings.CXk(), waterBalance.DeficitMonths, Strings.CXL(), RoundFinite(waterBalance.TotalEvapotranspiration, 1), Strings.Cuk(), waterBalance.Allowance, Strings.CXl(), RoundFinite(waterBalance.TotalVolume, 2), Strings.CXM(), RoundFinite(waterBalance.Reserve, 2), Strings.CXm(), RoundFinite(waterBalance.Target, 2), Strings.Cux(), waterBalance.Months.Select<IrrigationDesigner.MonthlyRow, object>(DelegateCache.Instance.HydraulicItemLabel).ToList());
            }
            // ExcludedValue must be set before the checks loop, because it replaces any check
            // whose Hint is null.
            log.ExcludedValue = Strings.CXN();
            // Checks are classified the same way as the tank checks. Failures or status
            // Strings.aaA() go under Strings.CVD(), status Strings.aBg() goes under Strings.CVc(),
            // and anything else adds nothing.
            foreach (var check in report.Checks) { log.A(check.Name, check.Passed, check.Message, check.Hint ?? log.ExcludedValue); if (!check.Passed || check.Status == Strings.aaA()) log.a(Strings.CVD(), Strings.CXn() + check.Name); else if (check.Status == Strings.aBg()) log.a(Strings.CVc(), Strings.CXn() + check.Name); }
            foreach (var summary in report.Summaries) log.A(summary.Label, summary.Value, Strings.CXO());
            // The header text and source note are added after all checks and summaries, so they
            // follow them in the log.
            log.a(Strings.CVC(), report.HeaderText);
            log.a(Strings.CVC(), report.SourceNote);
            return log.A(Strings.CTT(), title, echo, result, null);
        }
    }
}
