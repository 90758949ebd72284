/*
 * Builds chart scene descriptions from an EvaluationContext by stacking shapes along one axis, and
 * registers resolvers on components. Each scene builder reads measures from the context and
 * derives positions and sizes from them, mostly rounded to tenths and clamped with Max or Min. It
 * then appends sectors, series or annotations to a single ChartSettings object and returns it.
 * Several builders start from settings made by another builder and add to them. AddBars must come
 * after the other shapes because it reads the series already in the settings. The two registration
 * methods attach these builders, or cached delegates, as Resolver on the first component matching
 * an id or a category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Strings = Resources.Strings;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Lays parts out along UpAxis, symmetric about zero from -halfLength to +halfLength, with
        /// positions chained from the negative end. For example, halfLength 100, flangeLength 10
        /// and neckLength 30 give neckStart -90 and neckEnd -60.
        /// </summary>
        private static ChartSettings BuildPrimaryScene(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddLocalizedEntry(settings, Strings.Kn(), Strings.bbj(), false, context);
            bool hasAccent = context.Code != Strings.CCd();
            if (hasAccent) settings.Colors.Add(new HexColor { Name = Strings.BnX(), DisplayName = Strings.CCE(), HexValue = Strings.bcj(), LineWidth = 20 });
            Quantity halfLength = ResolveMeasure(context, Strings.asr()) / 2.0;
            Quantity bodySize = ResolveMeasure(context, Strings.bAQ()), flangeLength = ResolveMeasure(context, Strings.baR()), neckSize = ResolveMeasure(context, Strings.CCe()), neckLength = ResolveMeasure(context, Strings.CCF()), gapLength = ResolveMeasure(context, Strings.CCf()), capLength = ResolveMeasure(context, Strings.bNd()), capSize = ResolveMeasure(context, Strings.bNE()), baseSize = ResolveMeasure(context, Strings.BUI());
            // Uses the raw variable instead of ResolveMeasure, so capWidth is a plain double with
            // no unit attached.
            double capWidth = 0.866 * context.GetVariable(Strings.bNE());
            // The two body-part calls differ only in their keys and in direction, -UpAxis versus
            // UpAxis, and each reaches halfLength from the origin.
            AddBodyParts(settings, context, Strings.bNj(), Strings.CCG(), UpAxis * -1, halfLength, Strings.q(), false);
            AddBodyParts(settings, context, Strings.bNk(), Strings.CCg(), UpAxis, halfLength, Strings.q(), false);
            Quantity neckStart = -halfLength + flangeLength, neckEnd = neckStart + neckLength;
            // Spans between the two flanges and reaches 0.5 into each one, so it overlaps the
            // neighbouring parts instead of leaving a seam.
            AddPlaneItem(settings, Strings.bai(), Strings.bBX(), Strings.bai(), UpAxis, -halfLength + flangeLength - (Quantity)0.5, halfLength - flangeLength + (Quantity)0.5, bodySize * 0.97, null);
            // Ends exactly at neckStart and extends backwards from it by a scaled offset.
            AddPlaneItem(settings, Strings.CCH(), Strings.CCh(), Strings.bai(), UpAxis, neckStart - ScaledOffset(context, 0.1, 3.0), neckStart, bodySize * 1.12, null);
            AddPlaneItem(settings, Strings.Zq(), Strings.ZR(), Strings.bai(), UpAxis, neckStart, neckEnd, neckSize, null);
            // Starts 0.01 before neckEnd so it overlaps the neck.
            AddPlaneItem(settings, Strings.CCI(), Strings.CCi(), Strings.bai(), UpAxis, neckEnd - (Quantity)0.01, neckEnd + ScaledOffset(context, 0.03, 0.8), neckSize * 0.96, null);
            // Uses the same ScaledOffset arguments as the end of the previous item, so the next
            // pieces start where that item ends.
            Quantity accentStart = neckEnd + ScaledOffset(context, 0.03, 0.8);
            if (hasAccent) AddPlaneItem(settings, Strings.BnX(), Strings.CCJ(), Strings.BnX(), UpAxis, accentStart, accentStart + ScaledOffset(context, 0.04, 1.2), neckSize * 0.9, null);
            // The sleeve starts at accentStart whether or not the accent plane exists, so when it
            // does exist the sleeve starts at the same position as that plane.
            Quantity sleeveStart = accentStart, sleeveEnd = halfLength - flangeLength;
            AddPlaneItem(settings, Strings.CCj(), Strings.CCK(), Strings.bai(), UpAxis, sleeveStart, sleeveEnd + (Quantity)0.01, bodySize * 1.06, null);
            // Places five grooves between sleeveStart and sleeveEnd.
            AddSpacedGrooves(settings, Strings.CCk(), Strings.CCL(), Strings.bai(), UpAxis, sleeveStart, sleeveEnd, bodySize * 1.1, 5, ScaledOffset(context, 0.02, 0.6));
            // The cap is positioned from neckEnd plus the gap measure, not from the sleeve or the
            // accent plane.
            Quantity capStart = neckEnd + gapLength, capEnd = capStart + capLength;
            AddPlaneItem(settings, Strings.bBW(), Strings.CCl(), Strings.bai(), UpAxis, capStart - ScaledOffset(context, 0.05, 1.5), capStart, capSize * 0.95, null);
            AddRadialItem(settings, Strings.BnW(), Strings.CCM(), Strings.bai(), UpAxis, capStart, capEnd, capWidth, null);
            AddPlaneItem(settings, Strings.CCm(), Strings.CCN(), Strings.bai(), UpAxis, capEnd, capEnd + ScaledOffset(context, 0.02, 0.6), capSize * 0.78, null);
            AddSimpleItem(settings, Strings.bEQ(), Strings.ben(), UpAxis, -halfLength + flangeLength - (Quantity)0.6, halfLength - flangeLength + (Quantity)0.6, baseSize);
            settings.Series.Add(CreateAnnotatedLine(Strings.baU(), Strings.q(), context, UpAxis * -1d, halfLength, false));
            settings.Series.Add(CreateAnnotatedLine(Strings.bBF(), Strings.q(), context, UpAxis, halfLength, false));
            // Status tags are appended last, after every shape and series has been added.
            AppendStatusTags(settings, (string)null);
            return settings;
        }

        /// <summary>
        /// Every lookup goes through one IdEntries value passed by ref, so all the calls share that
        /// value instead of working on separate copies.
        /// </summary>
        private static void RegisterPrimaryHandlers(List<ComponentType> components)
        {
            IdEntries scope;
            scope.Components = components;

            string[] selectorIds =
            [
                Strings.CCn(),
                Strings.CCO()
            ];
            foreach (string id in selectorIds)
            {
                FindFirstById(id, ref scope).Resolver = CachedDelegates.Instance.SelectOrCalcBH;
            }

            // Both ids resolve to BuildTertiaryScene, which compares context.Name with the second
            // id to choose its branch.
            string[] grilleIds =
            [
                Strings.CCo(),
                Strings.bAu()
            ];
            foreach (string id in grilleIds)
            {
                FindFirstById(id, ref scope).Resolver = BuildTertiaryScene;
            }

            FindFirstById(Strings.bbY(), ref scope).Resolver = CachedDelegates.Instance.CalcBhFlag;
            FindFirstById(Strings.aTI(), ref scope).Resolver = CachedDelegates.Instance.CalcBIFlag;
            FindFirstById(Strings.bbZ(), ref scope).Resolver = CachedDelegates.Instance.CalcBiMatchKind;
        }

        /// <summary>
        /// Creates a sector whose position array is [angleX, angleY, start], each angle rounded to
        /// a tenth, and whose two parameters are size and the span end minus start. For example,
        /// start 10 and end 25 give a span of 15. The sector is returned so callers can pass it
        /// straight to TagShape.
        /// </summary>
        private static SectorConfig AddRange(ChartSettings settings, string name, string label, string material, Quantity start, Quantity end, Quantity size, double angleX = 0, double angleY = 0)
        {
            SectorConfig sector = CreateShape(name, label, Strings.BnL(), material, [RoundToTenth(angleX), RoundToTenth(angleY), start.Value], null, [(Strings.BNo(), size.Value), (Strings.BNP(), (end - start).Value)]);
            ResultWriter.SetRangeValues(sector, start, end);
            ResultWriter.SetLabel(sector, size);
            settings.Sectors.Add(sector);
            return sector;
        }

        private static SectorConfig TagShape(SectorConfig sector, string material)
        {
            // A null material leaves the sector unchanged. Otherwise the material is wrapped
            // between two resource strings and written to Extras, replacing any value already
            // stored under that key.
            if (material is not null) sector.Extras[Strings.BVI()] = Strings.qY() + material + Strings.ss();
            return sector;
        }

        /// <summary>
        /// Adds bar-end sectors for each flagged series, after the other builders have filled
        /// settings.Series.
        /// </summary>
        private static void AddBars(ChartSettings settings, EvaluationContext context, bool withCaps)
        {
            Quantity clearance = ReadValue(context, Strings.bCl());
            // The filtered series are materialized with ToList, so the loop runs over a fixed
            // list.
            foreach (SeriesConfig series in settings.Series.Where(CachedDelegates.Instance.IsFlagged).ToList())
            {
                // Direction is the normalized DefaultValues vector. Distance is the projection of
                // Bounds onto that direction, and origin is Bounds with that component removed, so
                // origin + direction * distance gives Bounds back. For example, Bounds (3,0,10)
                // along (0,0,1) gives distance 10 and origin (3,0,0).
                Vector3 direction = Vector3.FromArray(series.DefaultValues).Normalized;
                double distance = Vector3.FromArray(series.Bounds).Dot(direction);
                // The end position takes series.Name as its unit when present, and start sits one
                // clearance before it.
                Quantity end = series.Name is not null ? new Quantity(distance, series.Name) : Quantity.FromNumber(distance), start = end - clearance;
                Vector3 origin = Vector3.FromArray(series.Bounds) - (direction * distance);
                // The reference value falls back from MaxLimit to MinLimit to the context's own
                // value.
                double reference = series.MaxLimit ?? series.MinLimit ?? context.Value;
                // Thickness is 0.08 * reference + 2, with a floor of 3. A reference of 50 gives 6,
                // and a reference of 10 gives 2.8, raised to 3.
                double adjusted = ComputeAdjusted(reference), thickness = RoundToTenth(System.Math.Max(3, 0.08 * reference + 2));
                string key = series.Title.ToLowerInvariant();
                string title = Strings.bEk() + series.Title;
                // With caps, two sectors are stacked from start: one thickness deep, then one 1.6
                // thicknesses deep. With thickness 6 they cover start..start+6 and
                // start+6..start+15.6.
                if (withCaps)
                {
                    SectorConfig cap = CreateShape(Strings.bEK() + key + Strings.bJW(), title + Strings.CCP(), Strings.BnL(), Strings.bai(), ToDoubleArray(origin + (direction * start.Value)), ComputeAngle(direction), [(Strings.BNo(), RoundToTenth(adjusted * 1.7)), (Strings.BNP(), thickness)]);
                    ResultWriter.SetRangeValues(cap, start, start + (Quantity)thickness);
                    settings.Sectors.Add(cap);
                    SectorConfig cover = CreateShape(Strings.bEK() + key + Strings.bct(), title + Strings.CCp(), Strings.BnL(), Strings.bai(), ToDoubleArray(origin + (direction * (start.Value + thickness))), ComputeAngle(direction), [(Strings.BNo(), RoundToTenth(adjusted * 1.35)), (Strings.BNP(), RoundToTenth(1.6 * thickness))]);
                    ResultWriter.SetRangeValues(cover, start + (Quantity)thickness, start + (Quantity)thickness + (Quantity)RoundToTenth(1.6 * thickness));
                    settings.Sectors.Add(cover);
                }
                // The tip always fills the last two thicknesses before end, whether or not caps
                // were added.
                SectorConfig tip = CreateShape(Strings.bEK() + key + Strings.bhH(), title + Strings.bdm(), Strings.BnL(), Strings.bai(), ToDoubleArray(origin + (direction * (distance - 2.0 * thickness))),
                    ComputeAngle(direction), [(Strings.BNo(), RoundToTenth(adjusted * 1.12)), (Strings.BNP(), 2.0 * thickness)]);
                ResultWriter.SetRangeValues(tip, end - (Quantity)(2.0 * thickness), end);
                settings.Sectors.Add(tip);
            }
        }

        /// <summary>
        /// Extends the settings from BuildDiagram2. ringLength = max(4, 0.06n + 3) and gap = max(5,
        /// 0.06n + 4), so nominal 100 gives 9 and 10.
        /// </summary>
        private static ChartSettings BuildSecondaryScene(EvaluationContext context)
        {
            ChartSettings settings = BuildDiagram2(context);
            Quantity width = ReadValue(context, Strings.bAw()), length = ReadValue(context, Strings.BNP()), extension = ReadValue(context, Strings.bAt()), total = length + extension;
            double nominal = context.Value, ringLength = RoundToTenth(System.Math.Max(4, 0.06 * nominal + 3)), gap = RoundToTenth(System.Math.Max(5, 0.06 * context.Value + 4));
            AddRange(settings, Strings.Bnh(), Strings.CCQ(), Strings.bai(), (Quantity)0.0, RoundToTenth(2.0 * ringLength), width * 1.04);
            // Three rings are centered at the quarter points of length. For length 400 they sit at
            // 100, 200 and 300, each spanning ringLength around its center.
            for (int index = 1; index <= 3; index++)
            {
                Quantity position = length * (0.25 * index);
                AddRange(settings, Strings.bCw() + index, Strings.CCq() + index, Strings.bai(), position - (ringLength / 2.0), position + (ringLength / 2.0), width * 1.025);
            }
            // This ring is centered on the end of length, reaching one ringLength to each side.
            AddRange(settings, Strings.Bnx(), Strings.CCR(), Strings.bai(), length - (Quantity)ringLength, length + (Quantity)ringLength, width * 1.035);
            AddRange(settings, Strings.CCr(), Strings.CCS(), Strings.bai(), total - (Quantity)RoundToTenth(1.5 * ringLength), total, width * 1.05);
            // The following pieces start gap beyond total, which is length plus extension.
            Quantity front = total + (Quantity)gap;
            TagShape(AddRange(settings, Strings.CCs(), Strings.CCT(), Strings.aIM(), front, front + (Quantity)ringLength, width * 0.55), Strings.bcE());
            TagShape(AddRange(settings, Strings.CCt(), Strings.CCU(), Strings.aIM(), front + (Quantity)ringLength, front + (Quantity)RoundToTenth(2.0 * ringLength), width * 0.18), Strings.bcE());
            // These two splines take the same values with width and height swapped.
            TagShape(AddSpline(settings, Strings.CCu(), Strings.CCV(), Strings.aIM(), front, front + (Quantity)RoundToTenth(0.6 * ringLength), width * 0.9, (Quantity)RoundToTenth(1.2 * ringLength)), Strings.bcE());
            TagShape(AddSpline(settings, Strings.CCv(), Strings.CCW(), Strings.aIM(), front, front + (Quantity)RoundToTenth(0.6 * ringLength), (Quantity)RoundToTenth(1.2 * ringLength), width * 0.9), Strings.bcE());
            // Called without caps, and after all ranges so it only adds the bar ends.
            AddBars(settings, context, false);
            return settings;
        }

        /// <summary>
        /// Extends BuildSection's settings and splits into two layouts on whether context.Name
        /// equals the second grille id. Both layouts put their front pieces gap beyond length and
        /// tag them with the chosen material.
        /// </summary>
        private static ChartSettings BuildTertiaryScene(EvaluationContext context)
        {
            ChartSettings settings = BuildSection(context);
            AddAnnotation(settings, Strings.bhz(), Strings.CCw(), Strings.CCX(), 30);
            bool isGrille = context.Name == Strings.bAu();
            string material = isGrille ? Strings.bbH() : Strings.bcE();
            Quantity width = ReadValue(context, Strings.BNQ()), height = ReadValue(context, Strings.bbF()), length = ReadValue(context, Strings.BNP()), wall = ReadValue(context, Strings.BNp());
            double nominal = context.Value;
            // For non-negative nominals the Max never applies, so gap is 0.3n + 20. With n 200,
            // gap is 80, frameDepth 60 and margin 25.
            double gap = RoundToTenth(System.Math.Max(20, 0.3 * context.Value + 20));
            double frameDepth = RoundToTenth(0.1 * nominal + 40), margin = RoundToTenth(0.05 * nominal + 15);
            // The frame fills the last frameDepth of length and extends by one margin on every
            // side.
            AddSpline(settings, Strings.bIR(), Strings.CCx(), Strings.bhz(), length - (Quantity)frameDepth, length,
                width + (Quantity)RoundToTenth(2.0 * margin), height + (Quantity)RoundToTenth(2.0 * margin));
            // The inner opening subtracts the wall twice, then adds the same margin, and reaches
            // 0.01 past length.
            AddSpline(settings, Strings.CCr(), Strings.CCY(), Strings.bIV(), length - (Quantity)RoundToTenth(0.4 * margin),
                length + (Quantity).01, width - (wall * 2.0) + (Quantity)RoundToTenth(2.0 * margin), height - (wall * 2.0) + (Quantity)RoundToTenth(2.0 * margin));
            AddAnnotation(settings, Strings.bIV(), Strings.CCy(), Strings.biG(), 50);
            Quantity front = length + (Quantity)gap;
            if (isGrille)
            {
                double innerHeight = CreateEvaluation(FindItemByName(context.Name), nominal, null, null, null, 0.0).GetVariable(Strings.bbF()), frameWall = CreateEvaluation(FindItemByName(context.Name), nominal, null, null, null, 0.0).GetVariable(Strings.BNp());
                double span = innerHeight - (2.0 * frameWall);
                double pitch = RoundToTenth(System.Math.Max(40, 0.4 * nominal + 20));
                // At least three bars are placed. For span 500 and pitch 100 (n 200), floor(400 /
                // 100) gives 4.
                int count = System.Math.Max(3, (int)System.Math.Floor((span * 0.8) / pitch));
                for (int index = 0; index < count; index++)
                {
                    // Offsets are symmetric about zero. For count 4 and pitch 100 they are -150,
                    // -50, 50 and 150.
                    double offset = RoundToTenth((index - ((count - 1) / 2.0)) * pitch);
                    TagShape(AddSpline(settings, Strings.bbi() + (index + 1), Strings.bbJ() + (index + 1) + Strings.dt(), Strings.aIM(), front,
                        front + (Quantity)RoundToTenth(0.4 * margin), width - (wall * 2.0), (Quantity)RoundToTenth(0.35 * margin), 0.0, offset), material);
                }
                // A single crossing piece follows the loop, with the width and height arguments in
                // the opposite roles to the bars.
                TagShape(AddSpline(settings, Strings.CCZ(), Strings.CCz(), Strings.aIM(), front, front + (Quantity)RoundToTenth(0.4 * margin), (Quantity)RoundToTenth(0.35 * margin),
                    height - (wall * 2.0)), material);
            }
            else
            {
                // Two pieces are placed at minus and plus spacing, so nominal 200 puts them at
                // -240 and +240.
                double spacing = RoundToTenth(nominal + 40);
                foreach ((double side, string suffix) in new (double, string)[] { (-1, Strings.Ff()), (1, Strings.Di()) })
                {
                    TagShape(AddSpline(settings, Strings.CcA() + suffix, Strings.Cca() + suffix + Strings.dt(), Strings.bIV(), front,
                        front + (Quantity)RoundToTenth(0.6 * margin), (Quantity)RoundToTenth(2.5 * margin), (Quantity)RoundToTenth(0.5 * margin), side * spacing), material);
                }
                TagShape(AddSpline(settings, Strings.CcB(), Strings.Ccb(), Strings.aIM(), front, front + (Quantity)RoundToTenth(0.3 * margin), width - (wall * 2.0),
                    height - (wall * 2.0)), material);
            }
            return settings;
        }

        /// <summary>
        /// Extends BuildBranchModel's settings with two layouts, chosen by whether the name equals
        /// one resource id. For nominal 100, ringLength is 15 and gap is 15 in the first layout or
        /// 130 in the second.
        /// </summary>
        private static ChartSettings BuildQuaternaryScene(EvaluationContext context, bool doubled)
        {
            ChartSettings settings = BuildBranchModel(context, doubled);
            bool isRound = context.Name == Strings.bbY(), isBridge = IsBridgeType(context);
            Quantity length = ReadValue(context, Strings.BNP());
            double nominal = context.Value;
            double gap = isRound ? RoundToTenth(System.Math.Max(6, 0.1 * nominal + 5)) : RoundToTenth(System.Math.Max(80, 0.5 * nominal + 80));
            double ringLength = RoundToTenth(System.Math.Max(5, 0.1 * nominal + 5));
            Quantity front = length + (Quantity)gap;
            if (isRound)
            {
                // In the bridge case the pieces are ranges sized by one width. In the other case
                // they are splines sized by width and height.
                if (isBridge)
                {
                    Quantity width = ReadValue(context, Strings.bAw());
                    AddRange(settings, Strings.Bnh(), Strings.CcC(), Strings.bai(), (Quantity)0.0, RoundToTenth(3.0 * ringLength), width * 0.96);
                    // The middle rings are centered at 35% and 65% of length.
                    AddRange(settings, Strings.Ccc(), Strings.CcD(), Strings.bai(), length * 0.35 - (ringLength / 2.0), length * 0.35 + (ringLength / 2.0), width * 1.012);
                    AddRange(settings, Strings.Ccd(), Strings.CcE(), Strings.bai(), length * 0.65 - (ringLength / 2.0), length * 0.65 + (ringLength / 2.0), width * 1.012);
                    AddRange(settings, Strings.Bnv(), Strings.bCy(), Strings.bai(), length - (Quantity)RoundToTenth(2.5 * ringLength), length, width * 1.04);
                    // This piece starts 1.5 rings before the end of length and runs to front,
                    // bridging the gap.
                    TagShape(AddRange(settings, Strings.bSO(), Strings.Cce(), Strings.aIM(), length - (Quantity)RoundToTenth(1.5 * ringLength), front, width * 1.06), Strings.bcE());
                    // The next three ranges follow on without gaps: 0-4, 4-6 and 6-8 rings past
                    // front.
                    TagShape(AddRange(settings, Strings.CCs(), Strings.CcF(), Strings.aIM(), front, front + (Quantity)RoundToTenth(4.0 * ringLength), width * 0.72), Strings.bcE());
                    TagShape(AddRange(settings, Strings.bce(), Strings.Ccf(), Strings.aIM(), front + (Quantity)RoundToTenth(4.0 * ringLength), front + (Quantity)RoundToTenth(6.0 * ringLength), width * 0.32), Strings.bcE());
                    TagShape(AddRange(settings, Strings.bcf(), Strings.bcG(), Strings.aIM(), front + (Quantity)RoundToTenth(6.0 * ringLength), front + (Quantity)RoundToTenth(8.0 * ringLength), (Quantity)RoundToTenth(4.0 * ringLength)), Strings.bcE());
                }
                else
                {
                    Quantity width = ReadValue(context, Strings.BNQ()), height = ReadValue(context, Strings.bbF());
                    AddSpline(settings, Strings.Bnv(), Strings.bCy(), Strings.bai(), length - (Quantity)RoundToTenth(2.5 * ringLength), length, width + (Quantity)RoundToTenth(4.0 * ringLength), height + (Quantity)RoundToTenth(4.0 * ringLength));
                    AddSpline(settings, Strings.Ccc(), Strings.CcD(), Strings.bai(), length * 0.35 - (ringLength / 2.0), length * 0.35 + (ringLength / 2.0), width + (Quantity)RoundToTenth(1.5 * ringLength),
                        height + (Quantity)RoundToTenth(1.5 * ringLength));
                    AddSpline(settings, Strings.Ccd(), Strings.CcE(), Strings.bai(), length * 0.65 - (ringLength / 2.0), length * 0.65 + (ringLength / 2.0), width + (Quantity)RoundToTenth(1.5 * ringLength),
                        height + (Quantity)RoundToTenth(1.5 * ringLength));
                    TagShape(AddSpline(settings, Strings.bSO(), Strings.Cce(), Strings.aIM(), length - (Quantity)RoundToTenth(1.5 * ringLength), front,
                        width + (Quantity)RoundToTenth(5.0 * ringLength), height + (Quantity)RoundToTenth(5.0 * ringLength)), Strings.bcE());
                    TagShape(AddSpline(settings, Strings.bcn(), Strings.CcG(), Strings.aIM(), front, front + (Quantity)RoundToTenth(3.0 * ringLength),
                        width * 0.8, height * 0.8), Strings.bcE());
                    TagShape(AddRange(settings, Strings.bcf(), Strings.bcG(), Strings.aIM(), front + (Quantity)RoundToTenth(3.0 * ringLength), front + (Quantity)RoundToTenth(5.0 * ringLength),
                        (Quantity)RoundToTenth(4.0 * ringLength)), Strings.bcE());
                }
                // Only this layout asks AddBars for caps.
                AddBars(settings, context, true);
            }
            else
            {
                AddAnnotation(settings, Strings.bIV(), Strings.bif(), Strings.biG(), 50);
                // Width and height come from a fresh evaluation passed through PropagateSize, and
                // are read as plain doubles.
                EvaluationContext sized = PropagateSize(context, CreateEvaluation(FindItemByName(context.Name), nominal, null, null, null, 0.0));
                double width = sized.GetVariable(Strings.BNQ()), height = sized.GetVariable(Strings.bbF());
                // For width 1000 and height 800, 0.35 * 800 gives a hood size of 280, under the
                // 600 cap. The default gap of 130 then gives a hood depth of 125.
                double hoodSize = RoundToTenth(System.Math.Min(600, 0.35 * System.Math.Min(width, height)));
                double hoodDepth = RoundToTenth(0.5 * gap + 60);
                // The doubled form uses offsets at minus and plus a quarter width. Otherwise it
                // uses only the negative one.
                double[] offsets = doubled ? [-RoundToTenth(width / 4.0), RoundToTenth(width / 4.0)] : [-RoundToTenth(width / 4.0)];
                for (int index = 0; index < offsets.Length; index++)
                {
                    // Numbered suffixes are added only when more than one offset exists, so single
                    // layouts keep the plain names.
                    string suffix = offsets.Length > 1 ? Strings.S() + (index + 1) : Strings.q();
                    string labelSuffix = offsets.Length > 1 ? Strings.Ccg() + (index + 1) + Strings.dt() : Strings.q();
                    // Three pieces are stacked along the axis: hoodDepth deep, then 8 deep, then
                    // 12 deep, ending at hoodDepth + 20.
                    TagShape(AddSpline(settings, Strings.bih() + suffix, Strings.biI() + labelSuffix,
                        Strings.bai(), front, front + (Quantity)hoodDepth, (Quantity)(hoodSize + 120), (Quantity)(hoodSize + 120), offsets[index]), Strings.bcE());
                    TagShape(AddSpline(settings, Strings.bGf() + suffix, Strings.bii() + labelSuffix, Strings.bIV(), front + (Quantity)hoodDepth,
                        front + (Quantity)hoodDepth + (Quantity)8, (Quantity)(hoodSize + 160), (Quantity)(hoodSize + 160), offsets[index]), Strings.bcE());
                    TagShape(AddSpline(settings, Strings.biJ() + suffix, Strings.bij() + labelSuffix,
                        Strings.bIV(), front + (Quantity)hoodDepth + (Quantity)8, front + (Quantity)hoodDepth + (Quantity)20, (Quantity)120, (Quantity)16, offsets[index]), Strings.bcE());
                    // AddRange puts these two values into the first two slots of the sector
                    // position. The arm sits half a hood plus 160 beyond the offset, and its span
                    // is a quarter of the height, up to 600.
                    double armOffset = offsets[index] + RoundToTenth(hoodSize / 2.0 + 160), armSpan = RoundToTenth(System.Math.Min(height / 4.0, 600));
                    TagShape(AddRange(settings, Strings.Bsq() + suffix, Strings.biK() + labelSuffix, Strings.bIV(), front, front + (Quantity)300,
                        (Quantity)60, armOffset, armSpan), Strings.bcE());
                    // This piece directly follows the 300-long arm and adds 30 more.
                    TagShape(AddRange(settings, Strings.bik() + suffix, Strings.biL() + labelSuffix, Strings.bIV(), front + (Quantity)300, front + (Quantity)330, (Quantity)120, armOffset, armSpan), Strings.bcE());
                }
                AddBars(settings, context, false);
            }
            return settings;
        }

        /// <summary>
        /// Works like RegisterPrimaryHandlers, but looks up the first component by category through
        /// a CategoryEntries value shared by ref.
        /// </summary>
        private static void RegisterSecondaryHandlers(List<ComponentType> components)
        {
            CategoryEntries scope;
            scope.Components = components;

            FindFirstByCategory(Strings.zX(), ref scope).Resolver = CachedDelegates.Instance.CalcBJFalse;
            FindFirstByCategory(Strings.bqV(), ref scope).Resolver = CachedDelegates.Instance.CalcBjTrue;
            FindFirstByCategory(Strings.CcH(), ref scope).Resolver = BuildSecondaryScene;
            FindFirstByCategory(Strings.zW(), ref scope).Resolver = BuildFrame;
        }
    }
}
