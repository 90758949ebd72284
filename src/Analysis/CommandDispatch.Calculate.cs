/*
 * Runs a calculation command in one of two modes, chosen by a trimmed string argument. One mode
 * sizes a pump from flow and head through PumpCalculator.CalculatePump. The other fills a
 * ParameterMapBuilder's PipeSettings from the arguments and calls PumpCalculator.CalculateSystem.
 * Both modes start from PipeSettings.Load, or from defaults if that throws, and overwrite only the
 * fields whose arguments are present; missing items are passed to log.A, and a non-empty
 * log.Header makes the method return early without a full result. ReadSegmentGroup turns one
 * nested argument object into a DataExtent, resolving list entries against
 * Calculator.ReportBuilder's catalog and store, and contradictory or unknown input throws
 * AssistantException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALVARIX.Norralin;
using Hydraulics;

namespace Analysis
{
    internal static partial class CommandDispatch
    {

        #region Funções Receptoras de Comandos da Interface do Usuário

        /// <summary>
        /// Returns whatever the final log.A call returns. Validation happens in a set order: key
        /// whitelist, then mode, then settings, then values. Conflicts and unknown values throw
        /// AssistantException, while missing values go to log.A and can lead to an early return.
        /// </summary>
        private static object Calculate(Dictionary<string, object> args)
        {
            // builder.options is the single PipeSettings instance mutated throughout;
            // builder.BuildParameterMap reads it at 301, so every option must be set before that
            // point.
            ParameterMapBuilder builder = new ParameterMapBuilder();

            // The whitelist holds the keys of both modes, so one check serves either mode; the
            // exclusions for each mode are enforced later, at 71 for pump mode and at 113 for the
            // pipe branch.
            ValidateKeys(args, new string[] { Resources.Strings.CTw(), Resources.Strings.CTz(), Resources.Strings.CtB(), Resources.Strings.CtC(), Resources.Strings.CtD(), Resources.Strings.ka(), Resources.Strings.SP(), Resources.Strings.CtI()
                , Resources.Strings.CtJ(), Resources.Strings.CtK(), Resources.Strings.aup(), Resources.Strings.aks(), Resources.Strings.Ctl(), Resources.Strings.CtN(), Resources.Strings.CtO(), Resources.Strings.CtP()
                , Resources.Strings.CtQ(), Resources.Strings.CtR(), Resources.Strings.CtS(), Resources.Strings.CtT() });

            // When the mode argument is absent or null, the string from CTy is used, so the
            // pipe-system path is the default.
            string mode = GetTrimmedString(args, Resources.Strings.CTw(), 20) ?? Resources.Strings.CTy();

            if (mode != Resources.Strings.CTy() && mode != Resources.Strings.CTZ())
                throw new AssistantException(Resources.Strings.CVd());

            bool settingsFound;

            // Any exception while building the path or probing the file counts as "not found"
            // instead of aborting the command.
            try { settingsFound = File.Exists(PipeSettings.GetDataFilePath(Resources.Strings.KZ())); }
            catch { settingsFound = false; }

            // A failing Load falls back to a fresh PipeSettings and clears settingsFound, so
            // source at 41 reports defaults even when the file exists but could not be read.
            try { builder.options = PipeSettings.Load(); }
            catch
            {
                builder.options = new PipeSettings();
                settingsFound = false;
            }

            // source is appended to the log.A calls that report a value taken from settings rather
            // than from the arguments.
            string source = settingsFound ? Resources.Strings.CVe() : Resources.Strings.CVE();

            // log.Header.Count is the gate checked at 86 and 266 that decides whether calculation
            // proceeds.
            MessageLog log = new MessageLog();
            // Shallow copy of the arguments, passed back unchanged in every response of this
            // method.
            Dictionary<string, object> input = new Dictionary<string, object>(args);

            // Each value is null when its key is missing. hours must lie between 0.01 and 24, and
            // the two 0.01–1 values are applied at 61 and 64.
            double? flow = GetNumberInRange(args, Resources.Strings.CTz(), 0.0001, 100000d);
            double? volume = GetNumberInRange(args, Resources.Strings.CtB(), 0.0001, 1e7);
            double? hours = GetNumberInRange(args, Resources.Strings.CtC(), 0.01, 24d);
            double? efficiency = GetNumberInRange(args, Resources.Strings.CtO(), 0.01, 1d);
            double? secondEfficiency = GetNumberInRange(args, Resources.Strings.CtP(), 0.01, 1d);

            // Flow and volume are mutually exclusive in both modes; because of this check, flow is
            // always null at 77.
            if (flow.HasValue && volume.HasValue)
                throw new AssistantException(Resources.Strings.CVF());

            // Both defaults are reported before being overwritten at 61 and 64, so the logged
            // value is the loaded one.
            if (!efficiency.HasValue)
                log.A(Resources.Strings.CVf(), (object)builder.options.MinVelocity, source + Resources.Strings.CVG());

            if (!secondEfficiency.HasValue)
                log.A(Resources.Strings.CVg(), (object)builder.options.PumpEfficiency, source);

            // The first 0.01–1 value replaces options.MinVelocity, which CalculatePump receives as
            // its third argument at 89.
            if (efficiency.HasValue)
                builder.options.MinVelocity = efficiency.Value;

            if (secondEfficiency.HasValue)
                builder.options.PumpEfficiency = secondEfficiency.Value;

            #region Vazao da Bomba

            // Pump-sizing branch; it always returns, so the pipe code after it runs only for the
            // other mode.
            if (mode == Resources.Strings.CTZ())
            {
                // Any of these six pipe-only keys with a non-null value aborts pump mode and names
                // the key in the message; a key present with a null value is tolerated.
                foreach (string key in new[] { Resources.Strings.ka(), Resources.Strings.SP(), Resources.Strings.CtI(), Resources.Strings.CtJ(), Resources.Strings.aup(), Resources.Strings.aks() })
                    if (args.ContainsKey(key) && args[key] != null)
                        throw new AssistantException(Resources.Strings.RB() + key + Resources.Strings.CVH());

                // Head is read only in this branch; in the pipe branch the same key is rejected at
                // 113.
                double? head = GetNumberInRange(args, Resources.Strings.CtD(), 0.0001, 10000d);

                // Flow is derived from volume over hours, for example a volume of 120 over 8 hours
                // gives a flow of 15.
                if (!flow.HasValue && volume.HasValue && hours.HasValue)
                    flow = volume / hours;

                if (!flow.HasValue)
                    log.A(Resources.Strings.CTz(), Resources.Strings.CVh());

                if (!head.HasValue)
                    log.A(Resources.Strings.CtD(), Resources.Strings.CVI());

                // CalculatePump needs flow.Value and head.Value, so this return must stop
                // execution whenever either could still be null; result slots are passed as null.
                if (log.Header.Count > 0)
                    return log.A(Resources.Strings.CTS(), Resources.Strings.CVi(), input, (Dictionary<string, object>)null, (Dictionary<string, object>)null);

                // The efficiency-like inputs come from options, which may hold either loaded
                // values or the overrides from 61 and 64.
                PumpCalculator.SizingResult sizing = PumpCalculator.CalculatePump(flow.Value, head.Value, builder.options.MinVelocity, builder.options.PumpEfficiency);

                // All sizing errors are joined into one exception message instead of producing a
                // partial result.
                if (sizing.Errors.Count > 0)
                    throw new AssistantException(string.Join(Resources.Strings.es(), sizing.Errors));

                log.Sections.Add(Resources.Strings.CVJ());
                log.Sections.Add(Resources.Strings.CVj());

                // Each message's integer Item1 goes through PluralSuffix before being passed to
                // log.a along with its text.
                foreach ((int, string) message in sizing.SeverityMessages)
                    log.a(PluralSuffix(message.Item1), message.Item2);

                log.a(Resources.Strings.CVC(), Resources.Strings.CVK());

                // ToDictionary takes alternating key/value items. Flow per second is scaled by
                // 1000 before rounding, so 0.0125 becomes 12.5, and MotorSize is passed unrounded.
                Dictionary<string, object> pumpResult = ToDictionary(new object[] { Resources.Strings.CTz(), RoundFinite(sizing.FlowPerHour, 4), Resources.Strings.CVk(), RoundFinite(sizing.FlowPerSecond * 1000d, 4)
                    , Resources.Strings.CVL(), RoundFinite(sizing.Head, 3), Resources.Strings.CVl(), RoundFinite(sizing.HydraulicHorsepower, 3)
                    , Resources.Strings.CVM(), RoundFinite(sizing.HydraulicPowerKw, 3), Resources.Strings.CVm(), RoundFinite(sizing.ShaftHorsepower, 3)
                    , Resources.Strings.CVN(), RoundFinite(sizing.ShaftPowerKw, 3), Resources.Strings.CVn(), RoundFinite(sizing.MotorHorsepower, 3)
                    , Resources.Strings.CVO(), RoundFinite(sizing.MotorPowerKw, 3), Resources.Strings.CVo(), sizing.MotorSize });

                // Unlike the early return at 86, this call passes pumpResult in the fourth
                // argument.
                return log.A(Resources.Strings.CTS(), Resources.Strings.CVi(), input, pumpResult, (Dictionary<string, object>)null);
            }

            #endregion

            // In the pipe branch a non-null head argument is a conflict, mirroring the key
            // exclusion at 71.
            if (args.ContainsKey(Resources.Strings.CtD()) && args[Resources.Strings.CtD()] != null)
                throw new AssistantException(Resources.Strings.CVP());

            // Calcula os parâmetros da tubulação
            double designFlow = 0d;

            // Only a given flow sets designFlow. With volume plus hours, options.DefaultDiameter
            // and options.MaxVelocity are set but designFlow stays 0; with neither flow nor
            // volume, designFlow stays 0 and the gap is logged.
            if (flow.HasValue)
            {
                designFlow = flow.Value;

                // hours overrides options.MaxVelocity; otherwise the loaded value, with a suffix,
                // goes to log.A.
                if (hours.HasValue)
                    builder.options.MaxVelocity = hours.Value;
                else log.A(Resources.Strings.CVp(), (object)(builder.options.MaxVelocity.ToString() + Resources.Strings.CVQ()), source);
            }
            else if (volume.HasValue && hours.HasValue)
            {
                builder.options.DefaultDiameter = volume.Value;
                builder.options.MaxVelocity = hours.Value;
            }
            else if (volume.HasValue)
                log.A(Resources.Strings.CtC(), Resources.Strings.CVq());
            else log.A(Resources.Strings.CTz(), Resources.Strings.CVR());

            #region Perda de Carga Unitária

            // The method string, limited to 10 characters, must equal one of three strings to pick
            // a MetodoPerda value.
            string method = GetTrimmedString(args, Resources.Strings.ka(), 10);

            if (method == Resources.Strings.KK())
                builder.options.LossMethod = MetodoPerda.FairWhippleHsiao;
            else if (method == Resources.Strings.KL())
                builder.options.LossMethod = MetodoPerda.HazenWilliams;
            else if (method == Resources.Strings.Kk())
                builder.options.LossMethod = MetodoPerda.DarcyWeisbach;
            else
            {
                // An unrecognised non-null method throws, while an absent one keeps the loaded
                // LossMethod and reports options.MethodName.
                if (method != null)
                    throw new AssistantException(Resources.Strings.CVr());

                log.A(Resources.Strings.CVS(), (object)builder.options.MethodName, source + Resources.Strings.CVs());
            }

            // Parsed for every loss method, but each branch below uses only some of these:
            // coefficient 1–1000, roughness 0–10, and the last value 0–100.
            string material = GetTrimmedString(args, Resources.Strings.SP(), 40);
            double? coefficient = GetNumberInRange(args, Resources.Strings.CtI(), 1d, 1000d);
            double? roughness = GetNumberInRange(args, Resources.Strings.CtJ(), 0d, 10d);
            double? maxLoss = GetNumberInRange(args, Resources.Strings.CtK(), 0d, 100d);

            // A material must be a KeyIndexMap key whatever the method; the echoed name is
            // truncated to 40 characters.
            if (material != null && !KeyIndexMap.ContainsKey(material))
                throw new AssistantException(Resources.Strings.CVT() + Geometry.AssistantSession.Truncate(material, 40) + Resources.Strings.F());

            // Under FairWhippleHsiao, material only sets UsePlasticPipe: td sets true, CtF or Ctf
            // sets false, and any other known material throws.
            if (builder.options.LossMethod == MetodoPerda.FairWhippleHsiao)
            {
                if (material == null)
                    log.A(Resources.Strings.SP(), Resources.Strings.CVt());
                else if (material == Resources.Strings.td())
                    builder.options.UsePlasticPipe = true;
                else if (material == Resources.Strings.CtF() || material == Resources.Strings.Ctf())
                    builder.options.UsePlasticPipe = false;
                else
                    throw new AssistantException(Resources.Strings.CVU() + material + Resources.Strings.CVu());
            }
            else if (builder.options.LossMethod == MetodoPerda.HazenWilliams)
            {
                // Under HazenWilliams the coefficient alone sets HazenWilliamsC; when it is
                // missing, the logged text includes the material when one was given.
                if (!coefficient.HasValue)
                    log.A(Resources.Strings.CtI(), Resources.Strings.CVV() + (material != null ? Resources.Strings.CVv() + material : Resources.Strings.q()) + Resources.Strings.dt());
                else builder.options.HazenWilliamsC = coefficient.Value;
            }
            else
            {
                // This branch covers every method other than the two above. An explicit roughness
                // takes precedence over a material and is stored with MaterialIndex -1.
                if (roughness.HasValue)
                {
                    builder.options.Roughness = roughness.Value;
                    builder.options.MaterialIndex = -1;
                }
                else if (material == null)
                    log.A(Resources.Strings.SP(), Resources.Strings.CVW());
                else
                {
                    // The index from KeyIndexMap selects the PipeMaterials entry whose Roughness,
                    // Name and Standard are used here.
                    builder.options.MaterialIndex = KeyIndexMap[material];
                    builder.options.Roughness = HydraulicCalculator.PipeMaterials[builder.options.MaterialIndex].Roughness;

                    log.A(Resources.Strings.CVw() + HydraulicCalculator.PipeMaterials[builder.options.MaterialIndex].Name + Resources.Strings.dt(), (object)(builder.options.Roughness.ToString() + Resources.Strings.IG())
                        , HydraulicCalculator.PipeMaterials[builder.options.MaterialIndex].Standard + Resources.Strings.CVX());
                }

                // The 0–100 value sets options.WaterTemperature, and only on this branch.
                if (maxLoss.HasValue)
                    builder.options.WaterTemperature = maxLoss.Value;
                else log.A(Resources.Strings.CVx(), (object)(builder.options.WaterTemperature.ToString() + Resources.Strings.JG()), source);
            }

            #endregion

            #region Dados da Bomba

            // Under FairWhippleHsiao this is UsePlasticPipe, which may still be the loaded value
            // if no material was given; otherwise it is true only when material equals the td
            // string. It becomes the default visible flag for entries.
            bool materialFlag = builder.options.LossMethod == MetodoPerda.FairWhippleHsiao ? builder.options.UsePlasticPipe : material == Resources.Strings.td();

            // The first group is required, so its absence is logged by ReadSegmentGroup, which
            // then returns null.
            DataExtent firstGroup = ReadSegmentGroup(args, Resources.Strings.aup(), Resources.Strings.aup(), materialFlag, log, true);

            // A null flag counts as false through GetValueOrDefault, so the two-group
            // configuration is the default.
            bool? singleBranch = GetBool(args, Resources.Strings.Ctl());
            bool? secondOption = GetBool(args, Resources.Strings.CtN());
            Dictionary<string, object> secondInput = GetObject(args, Resources.Strings.aks());
            DataExtent secondGroup = null;

            // The single-branch case forbids a second group, turns CheckVelocity on and
            // IncludeLocalLosses off.
            if (singleBranch.GetValueOrDefault())
            {
                if (secondInput != null)
                    throw new AssistantException(Resources.Strings.CVY());

                builder.options.CheckVelocity = true;
                builder.options.IncludeLocalLosses = false;
            }
            else
            {
                // Without a single branch the second group is optional but its absence is logged.
                // The second flag is logged as missing only when that group exists, and it
                // overrides IncludeLocalLosses whenever it is given.
                builder.options.CheckVelocity = false;

                if (secondInput == null)
                    log.A(Resources.Strings.aks(), Resources.Strings.CVy());
                else
                    secondGroup = ReadSegmentGroup(args, Resources.Strings.aks(), Resources.Strings.CtL(), materialFlag, log, false);

                if (secondInput != null && !secondOption.HasValue)
                    log.A(Resources.Strings.CtN(), Resources.Strings.CVZ());

                if (secondOption.HasValue)
                    builder.options.IncludeLocalLosses = secondOption.Value;
            }

            // The four extra values (ranges 0–100, 0–9000, 0–100, 0–100) are read only in the
            // two-group case; a missing one reports its loaded default.
            if (!builder.options.CheckVelocity)
            {
                double? firstValue = GetNumberInRange(args, Resources.Strings.CtQ(), 0d, 100d);
                double? secondValue = GetNumberInRange(args, Resources.Strings.CtR(), 0d, 9000d);
                double? thirdValue = GetNumberInRange(args, Resources.Strings.CtS(), 0d, 100d);
                double? fourthValue = GetNumberInRange(args, Resources.Strings.CtT(), 0d, 100d);

                if (firstValue.HasValue)
                    builder.options.SafetyFactor = firstValue.Value;
                else log.A(Resources.Strings.Mv(), (object)(builder.options.SafetyFactor.ToString() + Resources.Strings.EI()), source + Resources.Strings.CVz());

                if (secondValue.HasValue)
                    builder.options.AtmosphericPressure = secondValue.Value;
                else log.A(Resources.Strings.CvA(), (object)(builder.options.AtmosphericPressure.ToString() + Resources.Strings.EI()), source + Resources.Strings.Cva());

                if (thirdValue.HasValue)
                    builder.options.AmbientTemperature = thirdValue.Value;
                else log.A(Resources.Strings.CvB(), (object)(builder.options.AmbientTemperature.ToString() + Resources.Strings.JG()), source);

                if (fourthValue.HasValue)
                    builder.options.SuctionHeight = fourthValue.Value;
                else log.A(Resources.Strings.Cvb(), (object)(builder.options.SuctionHeight.ToString() + Resources.Strings.EI()), source);
            }

            // The two pressure limits and two velocity limits from options are reported on every
            // pipe-branch call.
            log.A(Resources.Strings.CvC(), (object)(Resources.Strings.Cvc() + builder.options.MinPressure.ToString() + Resources.Strings.eu() + builder.options.RecommendedPressure.ToString() + Resources.Strings.CvD()
                + builder.options.MinVelocityLimit.ToString() + Resources.Strings.eu() + builder.options.MaxVelocityLimit.ToString()), source);

            // Any logged gap stops before the full calculation. A preview is still computed when
            // designFlow is positive or volume and hours were both given (&& binds tighter than
            // ||); for example, volume 50 over 10 hours leaves designFlow 0 but sets
            // DefaultDiameter and MaxVelocity.
            if (log.Header.Count > 0)
            {
                Dictionary<string, object> preliminary = null;

                if (designFlow > 0d || volume.HasValue && hours.HasValue)
                {
                    // The preview passes null for both segment groups, so it depends only on
                    // options and designFlow.
                    HydraulicAnalysis preview = PumpCalculator.CalculateSystem(builder.options, designFlow, null, null);

                    // options.MaxVelocity is stored unrounded, unlike the computed fields, and the
                    // last pair holds a fixed resource string.
                    preliminary = ToDictionary(new object[] { Resources.Strings.CTz(), RoundFinite(preview.FlowPerHour, 4), Resources.Strings.CVk(), RoundFinite(preview.FlowPerSecond * 1000d, 4)
                        , Resources.Strings.Cvd(), RoundFinite(preview.IdealDiameterMm, 1), Resources.Strings.CvE(), builder.options.MaxVelocity
                        , Resources.Strings.Cve(), RoundFinite(preview.MinDiameterMm, 1), Resources.Strings.CvF(), RoundFinite(preview.NominalDiameter, 0)
                        , Resources.Strings.Cvf(), Resources.Strings.CvG() });
                }

                // The preliminary map goes in the fifth argument, with a null result, which
                // distinguishes this return from the final one at 352.
                return log.A(Resources.Strings.CTS(), Resources.Strings.Cvg(), input, (Dictionary<string, object>)null, preliminary);
            }

            #endregion

            #region Dicionário de resultados

            // The groups are passed second first, then first; secondGroup is null in the
            // single-branch case.
            HydraulicAnalysis analysis = PumpCalculator.CalculateSystem(builder.options, designFlow, secondGroup, firstGroup);

            // Sections are added in a fixed order: formula details, two fixed texts, an optional
            // text for the two-group case, then the limits text.
            log.Sections.Add(builder.options.FormulaDetails);
            log.Sections.Add(Resources.Strings.CvH());
            log.Sections.Add(Resources.Strings.Cvh());

            if (!builder.options.CheckVelocity)
                log.Sections.Add(Resources.Strings.CvI());

            log.Sections.Add(Resources.Strings.Cvi() + analysis.FormatLimits() + Resources.Strings.CvJ());

            // CalculationVersion is added only when it is non-empty.
            if (!string.IsNullOrEmpty(analysis.CalculationVersion))
                log.Sections.Add(analysis.CalculationVersion);

            // The method-group delegate binds to this builder, so every mapped branch reads the
            // same configured options.
            Func<PriceLine, Dictionary<string, object>> mapBranch = builder.BuildParameterMap;

            // The aup key always holds the mapped SecondaryBranch, and the aks key holds
            // PrimaryBranch only in the two-group case.
            Dictionary<string, object> result = ToDictionary(new object[] { Resources.Strings.CTz(), RoundFinite(analysis.FlowPerHour, 4), Resources.Strings.CVk(), RoundFinite(analysis.FlowPerSecond * 1000d, 4)
                , Resources.Strings.ka(), builder.options.ParameterSummary, Resources.Strings.aup(), mapBranch(analysis.SecondaryBranch) });

            if (!builder.options.CheckVelocity)
                result[Resources.Strings.aks()] = mapBranch(analysis.PrimaryBranch);

            // These power keys match those of the pump result at 102, so both modes report power
            // under the same names; CVo gets RoundToScale rather than RoundFinite.
            result[Resources.Strings.Cvj()] = RoundFinite(analysis.TotalHeadLoss, 3);
            result[Resources.Strings.CVl()] = RoundFinite(analysis.PowerHorsepower, 3);
            result[Resources.Strings.CVM()] = RoundFinite(analysis.PowerWatts, 3);
            result[Resources.Strings.CVm()] = RoundFinite(analysis.LossPerLength, 3);
            result[Resources.Strings.CVN()] = RoundFinite(analysis.PressureLossPerLength, 3);
            result[Resources.Strings.CVn()] = RoundFinite(analysis.HorsepowerPerSection, 3);
            result[Resources.Strings.CVO()] = RoundFinite(analysis.WattsPerSection, 3);
            result[Resources.Strings.CVo()] = Calculator.ReportWriter.RoundToScale(analysis.HorsepowerPerSection);

            // Suction data appears only in the two-group case. The required margin is SafetyFactor
            // plus SuctionHeight, for example 0.5 + 3 gives 3.5.
            if (!builder.options.CheckVelocity)
                result[Resources.Strings.CvK()] = ToDictionary(new object[] { Resources.Strings.Cvk(), RoundFinite(analysis.AtmosphericPressure, 3), Resources.Strings.CvL(), RoundFinite(analysis.VaporPressure, 3)
                    , Resources.Strings.Cvl(), RoundFinite(analysis.StaticHeadAdjustment, 3), Resources.Strings.CvM(), RoundFinite(analysis.PrimaryBranch.HeadLoss(), 3)
                    , Resources.Strings.Cvm(), RoundFinite(analysis.NetPressure, 3), Resources.Strings.CvN(), RoundFinite(builder.options.SafetyFactor + builder.options.SuctionHeight, 3)
                    , Resources.Strings.sC(), analysis.HasPressureShortfall() });

            // The first two diameters are rounded to one decimal and the nominal diameter to a
            // whole number.
            result[Resources.Strings.Cvd()] = RoundFinite(analysis.IdealDiameterMm, 1);
            result[Resources.Strings.Cve()] = RoundFinite(analysis.MinDiameterMm, 1);
            result[Resources.Strings.CvF()] = RoundFinite(analysis.NominalDiameter, 0);

            // The rows key is omitted entirely when there are no pipe records, rather than holding
            // an empty list.
            if (analysis.PipeRecords.Count > 0)
                result[Resources.Strings.Cvn()] = analysis.PipeRecords.Select(DelegateCache.Instance.BuildRowData).ToList();

            // Velocity is shown to three decimals and its limits to two; for example, 1.23456 with
            // limits 0.6 and 3 shows as 1.235, 0.6 and 3.
            log.A(Resources.Strings.CvO(), analysis.SecondaryBranch.IsVelocityWithinLimits(),
                RoundFinite(analysis.SecondaryBranch.Velocity, 3).ToString() + Resources.Strings.Cvo() + RoundFinite(analysis.SecondaryBranch.MinVelocity, 2).ToString()
                + Resources.Strings.eu() + RoundFinite(analysis.SecondaryBranch.MaxVelocity, 2).ToString() + Resources.Strings.Jq(), Resources.Strings.CvP());

            // The primary-branch velocity and pressure-shortfall checks exist only when
            // CheckVelocity is off, matching the data added at 306 and 318.
            if (!builder.options.CheckVelocity)
            {
                log.A(Resources.Strings.Cvp(), analysis.PrimaryBranch.IsVelocityWithinLimits(),
                    RoundFinite(analysis.PrimaryBranch.Velocity, 3).ToString() + Resources.Strings.Cvo() + RoundFinite(analysis.PrimaryBranch.MinVelocity, 2).ToString()
                    + Resources.Strings.eu() + RoundFinite(analysis.PrimaryBranch.MaxVelocity, 2).ToString() + Resources.Strings.Jq(), Resources.Strings.CvP());

                log.A(Resources.Strings.kS(), analysis.HasPressureShortfall(), Resources.Strings.CvQ()
                    + RoundFinite(analysis.NetPressure, 2).ToString() + Resources.Strings.Cvq() + RoundFinite(builder.options.SafetyFactor + builder.options.SuctionHeight, 2).ToString() + Resources.Strings.EI(),
                    Resources.Strings.CvR());
            }

            foreach (string warning in analysis.Warnings)
            {
                int level;
                // A warning missing from MessageLevels is given level 1.
                log.a(PluralSuffix(analysis.MessageLevels.TryGetValue(warning, out level) ? level : 1), warning);
            }

            // The full result travels in the fourth argument with a null fifth, the reverse of the
            // early return at 280.
            return log.A(Resources.Strings.CTS(), Resources.Strings.Cvg(), input, result, (Dictionary<string, object>)null);

            #endregion
        }

        #region Funções de Extração do Dicionário

        /// <summary>
        /// Reads the nested object under key into a DataExtent. label is used only in messages,
        /// materialFlag is the default visible flag for entries, and required controls whether a
        /// missing object is logged. It returns null only when the object is absent; otherwise it
        /// returns an extent even if some fields are missing.
        /// </summary>
        private static DataExtent ReadSegmentGroup(Dictionary<string, object> args, string key, string label, bool materialFlag, MessageLog log, bool required)
        {
            Dictionary<string, object> group = GetObject(args, key);

            if (group == null)
            {
                if (required)
                    log.A(key, Resources.Strings.Cvr() + label + Resources.Strings.CvS());

                return null;
            }

            // Only these five keys are accepted inside the group object.
            ValidateKeys(group, new[] { Resources.Strings.Cvs(), Resources.Strings.CvT(), Resources.Strings.Cvt(), Resources.Strings.CvU(), Resources.Strings.Cvu() });

            // The first value must be 1–2000, the next ones 0–1e6 and 0–10000, and the direct
            // value 0–1e6; the list is limited to 60 items.
            double? minX = GetNumberInRange(group, Resources.Strings.Cvs(), 1d, 2000d);
            double? maxX = GetNumberInRange(group, Resources.Strings.CvT(), 0d, 1e6);
            double? maxY = GetNumberInRange(group, Resources.Strings.Cvt(), 0d, 10000d);
            double? minY = GetNumberInRange(group, Resources.Strings.CvU(), 0d, 1e6);
            List<object> entries = GetList(group, Resources.Strings.Cvu(), 60);

            if (!minX.HasValue)
                log.A(key + Resources.Strings.CvV(), Resources.Strings.Cvv() + label + Resources.Strings.CvW());

            if (!maxX.HasValue)
                log.A(key + Resources.Strings.Cvw(), Resources.Strings.CvX() + label + Resources.Strings.Cvx());

            if (!maxY.HasValue)
                log.A(key + Resources.Strings.CvY(), Resources.Strings.Cvy() + label + Resources.Strings.CvZ());

            // The direct value and the entry list are alternatives: giving both throws, giving
            // neither is logged.
            if (minY.HasValue && entries != null)
                throw new AssistantException(key + Resources.Strings.Cvz());

            if (!minY.HasValue && entries == null)
                log.A(key + Resources.Strings.CWA(), Resources.Strings.CWa() + label + Resources.Strings.CWB());

            // Missing values become 0 through GetValueOrDefault; MinY is replaced at 458 when
            // entries exist.
            DataExtent extent = new DataExtent()
            {
                MinX = minX.GetValueOrDefault(),
                MaxX = maxX.GetValueOrDefault(),
                MaxY = maxY.GetValueOrDefault(),
                MinY = minY.GetValueOrDefault()
            };

            if (entries != null)
            {
                // The store is fetched only when entries must be resolved, and a null store throws
                // with PumpCalculator.storeError in the message.
                Calculator.ReportBuilder store = PumpCalculator.GetStore();

                if (store == null)
                    throw new AssistantException(Resources.Strings.CWb() + PumpCalculator.storeError + Resources.Strings.CWC());

                IList<(string, string)> catalog = Calculator.ReportBuilder.TermLabelPairs;

                foreach (object item in entries)
                {
                    // A fresh matcher per entry carries the name that MatchesFirstItem compares
                    // against each catalog pair.
                    NameTupleMatcher matcher = new NameTupleMatcher();

                    Dictionary<string, object> entry = item as Dictionary<string, object>;

                    // Every list item must itself be a dictionary with the four allowed keys.
                    if (entry == null)
                        throw new AssistantException(key + Resources.Strings.CWc());

                    ValidateKeys(entry, new[] { Resources.Strings.SO(), Resources.Strings.CWD(), Resources.Strings.CWd(), Resources.Strings.td() });

                    matcher.name = GetTrimmedString(entry, Resources.Strings.SO(), 40);

                    int? scale = GetIntInRange(entry, Resources.Strings.CWD(), 1, 1000);

                    double? value = GetNumberInRange(entry, Resources.Strings.CWd(), 1d, 2000d);

                    // An entry without its own flag inherits materialFlag.
                    bool visible = GetBool(entry, Resources.Strings.td()).GetValueOrDefault(materialFlag);

                    (string, string) match = catalog.FirstOrDefault(matcher.MatchesFirstItem);

                    // FirstOrDefault on a tuple list returns a tuple with a null Item1 when
                    // nothing matches, which signals an unknown name.
                    if (match.Item1 == null)
                        throw new AssistantException(key + Resources.Strings.CWE() + Geometry.AssistantSession.Truncate(matcher.name, 40) + Resources.Strings.up());

                    // Scale and value are checked after matching so the error can show the catalog
                    // label in Item2.
                    if (!scale.HasValue || !value.HasValue)
                        throw new AssistantException(key + Resources.Strings.CWe() + match.Item2 + Resources.Strings.F());

                    (double?, string, string) lookup = store.LookupValue(match.Item1, visible, value.Value);

                    // A null lookup result throws with the store's third element, lookup.Item3, in
                    // the message.
                    if (!lookup.Item1.HasValue)
                        throw new AssistantException(key + Resources.Strings.CWF() + match.Item2 + Resources.Strings.QP() + lookup.Item3 + Resources.Strings.F());

                    extent.Items.Add(new DataItem()
                    {
                        Category = match.Item1,
                        Label = match.Item2,
                        Scale = scale.Value,
                        RawValue = value.Value,
                        Visible = visible,
                        BaseValue = lookup.Item1.Value,
                        Unit = lookup.Item2
                    });

                    // A unit containing the mQ string also triggers a log.a call that includes the
                    // group label.
                    if (lookup.Item2 != null && lookup.Item2.Contains(Resources.Strings.mQ()))
                        log.a(Resources.Strings.CVc(), label + Resources.Strings.eg() + lookup.Item2);
                }

                // The direct value is replaced by the sum over all items, for example items
                // yielding 1.2, 0.8 and 2.0 give 4.0.
                extent.MinY = extent.Items.Sum(DelegateCache.Instance.GetValue);

                log.A(Resources.Strings.CWf() + label, (object)(RoundFinite(extent.MinY, 3).ToString() + Resources.Strings.EI()),
                    Resources.Strings.CWG() + PumpCalculator.GetStoreName() + Resources.Strings.dt());
            }
            else
            {
                // The lifted comparison with a null minY is false, so this fires only for an
                // explicit 0.
                if (minY == 0d)
                    log.a(Resources.Strings.CVc(), label + Resources.Strings.CWg());
            }

            // Missing scalar fields were only logged, so the caller relies on log.Header to stop
            // before this extent is used in calculation.
            return extent;
        }

        #endregion

        #endregion

    }
}
