/*
 * Builds two revolved-body chart models from an evaluation context, looks up catalog band spans,
 * patches a list of component types, and adds warning tags. Each dial builder reads size variables
 * and derives profile dimensions from them. It then traces a closed list of {radial, height}
 * points that starts and ends on the axis, and adds that outline as a 360° shape before placing
 * repeated angular features. ConfigureControls wraps existing resolvers and conditions by
 * capturing each old delegate before installing a replacement, so the order of each read and
 * assignment matters. AppendWarnings reuses BandSpan and BandLabel to tag mismatches for
 * particular component identifiers.
 */
namespace Charting {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Geometry;

    internal static partial class ShapeBuilder2 {
        /// <summary>
        /// Builds on BuildBranchModel's result, drops the sectors matched by SectorIsKindI, and
        /// runs PropagateSize before any variable below is read. The outline is traced in one pass:
        /// down the outer wall, around the lower corner, across to the flange and neck, back along
        /// an inner wall offset by Inset, and up to the axis. Four bosses with markers and sections
        /// are then added at 90° steps.
        /// </summary>
        private static ChartSettings BuildMainDial(EvaluationContext context) {
            ProfileModel profile = new ProfileModel();
            ChartSettings settings = BuildBranchModel(context, false);
            settings.Sectors.RemoveAll(CachedDelegates.Instance.SectorIsKindI);
            PropagateSize(
                    context,
                    CreateEvaluation(
                        FindItemByName(context.Name),
                        context.Value,
                        context.Code,
                        null,
                        null,
                        0d));

            double size = context.GetVariable(Resources.Strings.bAw());
            profile.Base = context.GetVariable(Resources.Strings.BNP());
            profile.Inset = Math.Max(3d, context.GetVariable(Resources.Strings.BNp()));
            double wall = Math.Max(3d, context.GetVariable(Resources.Strings.bCn()));
            // Every derived dimension is passed through RoundToTenth. Later values are built from
            // earlier fields, so these assignments must keep their order.
            profile.Peak = RoundToTenth(size / 2d);
            profile.Split2 = RoundToTenth(Clamp(0.06 * size, 25d, 70d));
            profile.Height = RoundToTenth(Clamp(0.2 * size, 80d, 0.4 * profile.Base));
            profile.Drop = RoundToTenth(Clamp(0.03 * size, 10d, 40d));
            double flangeX = RoundToTenth(0.19 * size);
            double flangeWidth = RoundToTenth(0.06 * size);
            double lip = RoundToTenth(Clamp(0.012 * size + 4d, 8d, 25d));
            double neck = RoundToTenth(Clamp(0.05 * profile.Base + 15d, 30d, 70d));
            profile.Depth = RoundToTenth(Clamp(0.012 * profile.Peak, 3d, 12d));
            // Pivot is the outer edge of the flange, e.g. a flangeX of 190 and a flangeWidth of 60
            // give 250.
            profile.Pivot = flangeX + flangeWidth;
            // Bottom is measured down from Base, e.g. a Base of 1000, a Drop of 30 and a Height of
            // 200 give 770.
            profile.Bottom = RoundToTenth(profile.Base - profile.Drop - profile.Height);
            // Center and Radius describe the span between Split2 and Bottom, e.g. 60 and 770 give
            // a Center of 415 and a Radius of 355.
            profile.Center = (profile.Split2 + profile.Bottom) / 2d;
            // The Math.Max floor keeps Radius at 1 or more when the span collapses, e.g. a Split2
            // of 60 and a Bottom of 61 would give 0.5 and are lifted to 1.
            profile.Radius = Math.Max(1d, (profile.Bottom - profile.Split2) / 2d);
            // Top is the radial coordinate where the lower corner arc is centred, e.g. a Peak of
            // 500, a Depth of 6 and a Height of 200 give 294.
            profile.Top = profile.Peak - profile.Depth - profile.Height;
            // OffsetSegments receives the band between Split2 and Bottom, pulled in by 8 at each
            // end.
            OffsetSegments(settings, context, profile.Base, profile.Split2 + 8d, profile.Bottom - 8d);
            profile.DipWidth = RoundToTenth(Clamp(0.012 * profile.Base + 4d, 6d, 12d));
            profile.DipDepth = RoundToTenth(Clamp(0.003 * size + 1.5, 2.5, 5d));
            profile.SplitSpan = profile.Bottom - profile.Split2;
            // Four dip heights, one for each fraction 0.2 to 0.8, mapped through profile.PriceAt.
            profile.Dips = new double[] { 0.2, 0.4, 0.6, 0.8 }
                    .Select(profile.PriceAt)
                    .ToList();

            // Seventeen grid steps (0 to 16) are mapped through StepAt, and only those that pass
            // AllDipsClear are kept.
            List<double> heights = Enumerable.Range(0, 17)
                    .Select(profile.StepAt)
                    .Where(profile.AllDipsClear)
                    .ToList();

            // Around each dip, one height is added per ArcOffsets entry across a window of
            // DipWidth centred on the dip. With a width of 8, an offset of 0 gives dip − 4 and an
            // offset of 1 gives dip + 4.
            foreach (double dip in profile.Dips) {
                foreach (double offset in ArcOffsets) {
                    heights.Add(dip - profile.DipWidth / 2d + profile.DipWidth * offset);
                }
            }

            // The first point is {0, 0}, because a new double[2] is zero-filled. This puts the
            // outline's start on the axis.
            List<double[]> outline = new List<double[]> {
                new double[2]
            };
            AppendArc(outline, profile.Peak - profile.Depth - profile.Split2, profile.Split2, profile.Split2, -90d, 0d, 10);

            // Heights are ordered through the cached key selector so the outer wall is walked in
            // one direction. Duplicate heights are not removed here, unlike in BuildSecondaryDial.
            foreach (double height in heights.OrderBy(CachedDelegates.Instance.IdentityThree)) {
                outline.Add(new double[] { profile.ProfileAt(height), height });
            }

            AppendArc(outline, profile.Top, profile.Bottom, profile.Height, 0d, 90d, 16);

            // Ten points step from Top toward Pivot, with heights taken from DropAt. Step 10 lands
            // exactly on Pivot; for example, a Top of 294 and a Pivot of 250 put step 1 at 289.6.
            for (int step = 1; step <= 10; step++) {
                double radial = profile.Top - (profile.Top - profile.Pivot) * step / 10d;
                outline.Add(new double[] { radial, profile.DropAt(radial) });
            }

            // Flange and neck: out to flangeX at lip below Base, up to neck above Base, inward by
            // Inset, then back down. This keeps a wall of thickness Inset around the flange.
            outline.Add(new double[] { profile.Pivot - 0.15 * flangeWidth, profile.Base - lip });
            outline.Add(new double[] { flangeX, profile.Base - lip });
            outline.Add(new double[] { flangeX, profile.Base + neck });
            outline.Add(new double[] { flangeX - profile.Inset, profile.Base + neck });
            outline.Add(new double[] { flangeX - profile.Inset, profile.Base - lip - profile.Inset });
            outline.Add(new double[] { profile.Pivot - 0.15 * flangeWidth - 0.4 * profile.Inset, profile.Base - lip - profile.Inset });
            // This point is the start of the inner bottom wall: 0.6·Inset outside Pivot and Inset
            // below Base.
            outline.Add(new double[] { profile.Pivot + 0.6 * profile.Inset, profile.Base - profile.Inset });

            // Retraces the bottom from that inner start out to Top in ten steps, with each height
            // Inset below DropAt, so the inner wall follows the outer one.
            for (int step = 1; step <= 10; step++) {
                double radial = profile.Pivot + 0.6 * profile.Inset +
                        (profile.Top - profile.Pivot - 0.6 * profile.Inset) * step / 10d;
                outline.Add(new double[] { radial, profile.DropAt(radial) - profile.Inset });
            }

            AppendArc(outline, profile.Top, profile.Bottom, profile.Height - profile.Inset, 90d, 0d, 16);

            for (int step = 1; step < 16; step++) {
                double height = profile.Bottom - profile.SplitSpan * step / 16d;
                outline.Add(new double[] { profile.DomeAt(height) - profile.Inset, height });
            }

            // InnerInset is set only now, after the outer and inner walls are traced, and is at
            // least wall. For example, a Split2 of 60, an Inset of 3 and a wall of 10 give an
            // InnerInset of 10 and an innerRadius of 50. The radius never goes below 5.
            profile.InnerInset = Math.Max(profile.Inset, wall);
            double innerRadius = Math.Max(5d, profile.Split2 - profile.InnerInset);
            AppendArc(outline, profile.Peak - profile.Depth - profile.Split2, profile.Split2, innerRadius, 0d, -90d, 10);
            // Closes the outline back on the axis at height Split2 − innerRadius.
            outline.Add(new double[] { 0d, profile.Split2 - innerRadius });
            // The 0 to 360 range revolves the outline into a full body.
            AddSimplifiedShape(
                    settings,
                    Resources.Strings.bai(),
                    Resources.Strings.bjo(),
                    Resources.Strings.bai(),
                    outline,
                    0d,
                    360d);

            // The limit falls back from the first labelled series' MaxLimit to its MinLimit, then
            // to context.Value when there is no such series or no limit is set.
            SeriesConfig series = settings.Series.FirstOrDefault(CachedDelegates.Instance.SampleHasLabel);
            double limit = series?.MaxLimit ?? series?.MinLimit ?? context.Value;
            Bounds bounds = ComputeDimensions(limit, profile.Base);
            // Boss and bolt widths keep 14 of clearance beyond bounds.Width, so a wide bounds
            // result enlarges the bosses.
            double bossLength = RoundToTenth(Math.Max(0.6 * profile.Height, bounds.Width + 14d));
            double boltWidth = RoundToTenth(Math.Max(Clamp(0.08 * size + 30d, 60d, 160d), bounds.Width + 14d));
            double bossHeight = RoundToTenth(Clamp(0.08 * profile.Height + 6d, 10d, 30d));
            // The outer boss edge is held at least 3 inside Peak − Depth. For example, a Top of
            // 294 and a Height of 200 give 474, while a Peak of 500 and a Depth of 6 give 491, so
            // 474 is used.
            double bossOuter = RoundToTenth(Math.Min(profile.Top + 0.9 * profile.Height, profile.Peak - profile.Depth - 3d));
            double bossInner = RoundToTenth(bossOuter - bossLength);
            double bossCenter = RoundToTenth((bossInner + bossOuter) / 2d);
            double bossRound = RoundToTenth(Clamp(0.12 * Math.Min(bossLength, bossHeight + 20d), 3d, 12d));
            double bossTop = RoundToTenth(profile.UpperBound(bossInner) + bossHeight);
            // Half the bolt width, as an arc length at radius bossCenter, is converted to degrees.
            // For example, a width of 100 at a radius of 400 gives 0.125 rad, about 7.16°, so each
            // boss spans about 14.3°.
            double bossAngle = boltWidth / 2d / bossCenter * 180d / Math.PI;

            List<double[]> boss = new List<double[]>();

            // The boss foot follows the body's upper surface in eleven points from bossInner to
            // bossOuter, each 2 below UpperBound.
            for (int step = 0; step <= 10; step++) {
                double radial = bossInner + (bossOuter - bossInner) * step / 10d;
                boss.Add(new double[] { radial, profile.UpperBound(radial) - 2d });
            }

            // Two corner arcs of radius bossRound form the boss top, first at the outer corner (0°
            // to 90°) and then at the inner corner (90° to 180°).
            AppendArc(boss, bossOuter - bossRound, bossTop - bossRound, bossRound, 0d, 90d, 4);
            AppendArc(boss, bossInner + bossRound, bossTop - bossRound, bossRound, 90d, 180d, 4);

            Quantity stemLength = ReadValue(context, Resources.Strings.bCl());
            string[] labels = new string[] {
                Resources.Strings.bjP(),
                Resources.Strings.bjp(),
                Resources.Strings.bjQ(),
                Resources.Strings.bjq()
            };
            // bossBase is read from LowerBound at the boss's outer footprint. That footprint is
            // capped 1 short of the inner wall's reach at Top + Height − Inset.
            double bossBase = RoundToTenth(profile.LowerBound(
                    Math.Min(bossCenter + bounds.Width / 2d, profile.Top + profile.Height - profile.Inset - 1d)));

            // Four bosses at 0°, 90°, 180° and 270°, each revolved over ±bossAngle and named with
            // a 1-based index.
            for (int index = 0; index < 4; index++) {
                double angle = index * 90;
                AddSimplifiedShape(
                        settings,
                        Resources.Strings.bjR() + (index + 1).ToString(),
                        Resources.Strings.bjr() + (index + 1).ToString() + Resources.Strings.bjS(),
                        Resources.Strings.bai(),
                        boss,
                        angle - bossAngle,
                        angle + bossAngle);

                // Places the boss on a circle of radius bossCenter at the current angle, in the
                // plane z = 0.
                Vector3 position = new Vector3(
                        RoundToTenth(bossCenter * Math.Cos(angle * Math.PI / 180d)),
                        RoundToTenth(bossCenter * Math.Sin(angle * Math.PI / 180d)),
                        0d);
                // The marker length is bossTop plus the stem. When bounds.IsClamped, the stem is
                // capped at the bounds' Top + Right + Bottom.
                Quantity length = Quantity.FromNumber(bossTop) +
                        (bounds.IsClamped
                            ? Quantity.Min(stemLength, Quantity.FromNumber(RoundToTenth(bounds.Top + bounds.Right + bounds.Bottom)))
                            : stemLength);

                // The marker sits at the far end of its length along ForwardVector and points
                // along the same vector.
                SeriesConfig marker = CreateMarker(
                        Resources.Strings.bjs() + (index + 1).ToString(),
                        Resources.Strings.aVe(),
                        position + ForwardVector * length.Value,
                        ForwardVector,
                        length);
                marker.MaxLimit = limit;
                marker.Axis = Resources.Strings.asi();
                marker.Caption = Resources.Strings.bjT() + (index + 1).ToString() + Resources.Strings.bjt();
                settings.Series.Add(marker);

                // bossTop is passed for two quantity arguments and bossBase for a third, together
                // with the marker's title and length.
                DrawSection(
                        settings,
                        marker.Title,
                        ForwardVector,
                        position,
                        Quantity.FromNumber(bossTop),
                        Quantity.FromNumber(bossTop),
                        Quantity.FromNumber(bossBase),
                        length,
                        bounds,
                        limit,
                        labels[index]);
                // Only the first boss's legend item gets 1; the other three get 0.
                AddLegendItem(settings, labels[index], index == 0 ? 1d : 0d);
            }

            AddFrameLines(settings);
            DrawFrame(settings, size, profile.Base, flangeX, neck);
            AddDimensionLabels(
                    settings,
                    context,
                    profile.ProfileFor,
                    profile.ProfileAdjusted,
                    profile.Base,
                    (Func<Vector3, Quantity>)null,
                    null,
                    new Dictionary<string, string> {
                        [Resources.Strings.bcp()] = Resources.Strings.bjU()
                    });
            // The bju tag is added before the RemoveAll, so the cached predicate also applies to
            // it; bjV is added afterwards and is kept.
            settings.Tags.Add(Resources.Strings.bju());
            settings.Tags.RemoveAll(CachedDelegates.Instance.StartsWithPrefixC);
            settings.Tags.Add(Resources.Strings.bjV());
            return settings;
        }

        /// <summary>
        /// Follows the same pattern as BuildMainDial, using a parabolic profile and SectorIsKindJ.
        /// After the revolved body, it adds two groups of twelve slots and sixteen ribs.
        /// </summary>
        private static ChartSettings BuildSecondaryDial(EvaluationContext context) {
            ParabolaProfile profile = new ParabolaProfile();
            ChartSettings settings = BuildBranchModel(context, false);
            settings.Sectors.RemoveAll(CachedDelegates.Instance.SectorIsKindJ);
            PropagateSize(
                    context,
                    CreateEvaluation(
                        FindItemByName(context.Name),
                        context.Value,
                        context.Code,
                        null,
                        null,
                        0d));

            double size = context.GetVariable(Resources.Strings.bAw());
            profile.Max = context.GetVariable(Resources.Strings.BNP());
            profile.Drift = Math.Max(3d, context.GetVariable(Resources.Strings.BNp()));
            double wall = Math.Max(3d, context.GetVariable(Resources.Strings.bCn()));
            profile.Base = RoundToTenth(size / 2d);
            profile.LowEdge = RoundToTenth(Clamp(0.04 * size, 25d, 60d));
            profile.Rise = RoundToTenth(Clamp(0.2 * size, 80d, 0.3 * profile.Max));
            profile.Slope = RoundToTenth(Clamp(0.07 * size, 30d, 160d));
            profile.Pivot = RoundToTenth(Clamp(0.13 * size + 50d, 150d, 330d));
            double neck = RoundToTenth(Clamp(0.03 * profile.Max + 25d, 40d, 90d));
            // HighEdge is measured down from Max, while Limit is measured inward from Base. For
            // example, a Max of 1000, a Rise of 200 and a Slope of 100 give a HighEdge of 700.
            profile.HighEdge = RoundToTenth(profile.Max - profile.Rise - profile.Slope);
            profile.Limit = profile.Base - profile.Rise;
            profile.DipDepth = RoundToTenth(Clamp(0.005 * size + 3d, 6d, 14d));
            profile.Bump = RoundToTenth(Clamp(0.003 * size + 2d, 3d, 8d));
            profile.Ramp = RoundToTenth(Clamp(0.05 * profile.Max, 60d, 140d));
            profile.DipSpan = RoundToTenth(Clamp(0.012 * profile.Max + 6d, 15d, 40d));
            OffsetSegments(settings, context, profile.Max, profile.LowEdge + 8d, profile.HighEdge - 8d);
            // The dip pair positions come from the edges. For example, with a Max of 1000, a
            // LowEdge of 40, a HighEdge of 700 and a Ramp of 100, DipLeft is 80, DipRightLevel is
            // 660 and the middle is 370. That gives a DipLeftLevel of 320, a DipRight of 420, and
            // the pairs (80, 320) and (420, 660).
            profile.DipLeft = RoundToTenth(Math.Max(profile.LowEdge + 0.04 * profile.Max, 0.08 * profile.Max));
            profile.DipRightLevel = RoundToTenth(profile.HighEdge - 0.04 * profile.Max);
            double middle = (profile.DipLeft + profile.DipRightLevel) / 2d;
            profile.DipLeftLevel = RoundToTenth(middle - profile.Ramp / 2d);
            profile.DipRight = RoundToTenth(middle + profile.Ramp / 2d);

            List<double> heights = new List<double> {
                profile.LowEdge
            };

            // For each pair, seven heights rise over DipSpan up to start, and seven rise over
            // DipSpan from end. For example, a start of 80 with a span of 20 gives 60 to 80, and
            // an end of 320 gives 320 to 340.
            foreach ((double start, double end) in new[] {
                    (profile.DipLeft, profile.DipLeftLevel),
                    (profile.DipRight, profile.DipRightLevel)
            }) {
                for (int step = 0; step <= 6; step++) {
                    heights.Add(start - profile.DipSpan + profile.DipSpan * step / 6d);
                    heights.Add(end + profile.DipSpan * step / 6d);
                }
            }

            // Seven more heights cover 15% of Ramp on each inner side. Continuing the example, 340
            // rises to 355 and 400 falls to 385.
            for (int step = 0; step <= 6; step++) {
                double ramp = 0.15 * profile.Ramp;
                heights.Add(profile.DipLeftLevel + profile.DipSpan + ramp * step / 6d);
                heights.Add(profile.DipRight - profile.DipSpan - ramp * step / 6d);
            }

            heights.Add(profile.HighEdge);

            List<double[]> outline = new List<double[]> {
                new double[2]
            };
            AppendArc(outline, profile.Base - profile.LowEdge, profile.LowEdge, profile.LowEdge, -90d, 0d, 10);

            // Distinct drops heights that coincide, for instance when DipLeft − DipSpan equals
            // LowEdge.
            foreach (double height in heights.Distinct().OrderBy(CachedDelegates.Instance.IdentityFour)) {
                outline.Add(new double[] { profile.ProfileAt(height), height });
            }

            AppendArc(outline, profile.Limit, profile.HighEdge, profile.Rise, 0d, 90d, 16);

            // Twelve points run from Limit to Pivot along ParabolaAt, and step 12 lands exactly on
            // Pivot.
            for (int step = 1; step <= 12; step++) {
                double radial = profile.Limit - (profile.Limit - profile.Pivot) * step / 12d;
                outline.Add(new double[] { radial, profile.ParabolaAt(radial) });
            }

            // The neck rises to neck above Max at Pivot, steps inward by Drift, then drops to
            // Drift below Max.
            outline.Add(new double[] { profile.Pivot, profile.Max + neck });
            outline.Add(new double[] { profile.Pivot - profile.Drift, profile.Max + neck });
            outline.Add(new double[] { profile.Pivot - profile.Drift, profile.Max - profile.Drift });
            // Lift is set only after the outer points are placed, and it is used by the inner
            // return below.
            profile.Lift = profile.DipDepth + profile.Drift;

            // Walks back from step 11 to step 1 along DriftAt, skipping both Pivot (step 12) and
            // Limit (step 0), which the neck and the arc already cover.
            for (int step = 11; step >= 1; step--) {
                double radial = profile.Limit - (profile.Limit - profile.Pivot) * step / 12d;
                outline.Add(new double[] { radial, profile.DriftAt(radial) });
            }

            AppendArc(outline, profile.Limit, profile.HighEdge, profile.Rise - profile.Lift, 90d, 0d, 16);
            double innerRound = Math.Max(5d, profile.LowEdge - profile.Lift);
            double innerStart = Math.Max(wall + innerRound, profile.LowEdge);
            outline.Add(new double[] { profile.Base - profile.Lift, innerStart });
            AppendArc(outline, profile.Base - profile.Lift - innerRound, innerStart, innerRound, 0d, -90d, 10);
            outline.Add(new double[] { 0d, innerStart - innerRound });
            AddSimplifiedShape(
                    settings,
                    Resources.Strings.bai(),
                    Resources.Strings.bjv(),
                    Resources.Strings.bai(),
                    outline,
                    0d,
                    360d);

            // The slot's half-width is converted to degrees at radius Base, in the same way as
            // bossAngle.
            double slotAngle = RoundToTenth(Clamp(0.035 * size, 30d, 80d)) / 2d / profile.Base * 180d / Math.PI;
            int slotGroup = 0;

            foreach ((double start, double end) in new[] {
                    (profile.DipLeft, profile.DipLeftLevel),
                    (profile.DipRight, profile.DipRightLevel)
            }) {
                slotGroup++;
                // Each slot is a four-point band from DipDepth + 2 inside Base out to Base,
                // covering the pair plus DipSpan on both sides.
                List<double[]> slot = new List<double[]> {
                    new double[] { profile.Base - profile.DipDepth - 2d, start - profile.DipSpan },
                    new double[] { profile.Base, start - profile.DipSpan },
                    new double[] { profile.Base, end + profile.DipSpan },
                    new double[] { profile.Base - profile.DipDepth - 2d, end + profile.DipSpan }
                };

                // Twelve slots per group are centred at 15°, 45° and so on up to 345°. Names carry
                // the group number and the slot index.
                for (int index = 0; index < 12; index++) {
                    AddSimplifiedShape(
                            settings,
                            Resources.Strings.bjW() + slotGroup.ToString() + Resources.Strings.S() + (index + 1).ToString(),
                            Resources.Strings.bjw() + slotGroup.ToString() + Resources.Strings.dr() + (index + 1).ToString() + Resources.Strings.dt(),
                            Resources.Strings.bai(),
                            slot,
                            15 + 30 * index - slotAngle,
                            15 + 30 * index + slotAngle);
                }
            }

            double ribLength = RoundToTenth(Clamp(0.09 * size, 60d, 200d));
            double ribHeight = RoundToTenth(Clamp(0.008 * size + 6d, 8d, 22d));
            double ribWidth = RoundToTenth(Clamp(0.02 * size + 10d, 20d, 50d));
            double ribStart = profile.Pivot - 2d;
            // The rib's angular half-width is taken at its mid radius, Pivot + ribLength / 2.
            double ribAngle = ribWidth / 2d / (profile.Pivot + ribLength / 2d) * 180d / Math.PI;

            // Sixteen ribs are spaced 22.5° apart, starting at 11.25°, so the last is centred at
            // 348.75°.
            for (int index = 0; index < 16; index++) {
                List<double[]> rib = new List<double[]>();

                // The rib's lower edge runs 3 below the parabola.
                for (int step = 0; step <= 6; step++) {
                    double radial = ribStart + ribLength * step / 6d;
                    rib.Add(new double[] { radial, profile.ParabolaAt(radial) - 3d });
                }

                // The upper edge returns from the outer end and tapers from 0.25·ribHeight at step
                // 6 to the full ribHeight at step 0. For example, a ribHeight of 20 gives 5
                // outside and 20 at the pivot end.
                for (int step = 6; step >= 0; step--) {
                    double radial = ribStart + ribLength * step / 6d;
                    rib.Add(new double[] { radial, profile.ParabolaAt(radial) + ribHeight * (1d - 0.75 * step / 6d) });
                }

                AddSimplifiedShape(
                        settings,
                        Resources.Strings.bjX() + (index + 1).ToString(),
                        Resources.Strings.bjx() + (index + 1).ToString(),
                        Resources.Strings.bai(),
                        rib,
                        index * 22.5 + 11.25 - ribAngle,
                        index * 22.5 + 11.25 + ribAngle);
            }

            DrawFrame(settings, size, profile.Max, profile.Pivot, neck);
            AddDimensionLabels(
                    settings,
                    context,
                    profile.ShapeFor,
                    profile.ShapeAdjusted,
                    profile.Max,
                    (Func<Vector3, Quantity>)null,
                    null,
                    new Dictionary<string, string> {
                        [Resources.Strings.bcp()] = Resources.Strings.bjK()
                    });
            settings.Tags.Add(Resources.Strings.bjY());
            return settings;
        }

        /// <summary>
        /// Finds the first option matched by each target and returns how far the parametro match
        /// lies past the umbral match. For example, matches at indexes 3 and 1 give 2. The result
        /// is null for an empty or unknown clase, for a missing match, or when the umbral index is
        /// not below the parametro index.
        /// </summary>
        internal static global::System.Nullable<global::System.Int32> BandSpan(string clase, double parametro, double umbral) {
            TargetMatcher matcher = new TargetMatcher {
                Target = parametro,
                AltTarget = umbral
            };

            if (string.IsNullOrEmpty(clase) ||
                    !BandTable.TryGetValue(clase, value: out double[] options)) {
                return null;
            }

            int index = System.Array.FindIndex(
                    options,
                    matcher.IsNearTarget);
            int thresholdIndex = System.Array.FindIndex(
                    options,
                    matcher.IsNearAltTarget);

            return index < 0 || thresholdIndex < 0 || thresholdIndex >= index
                ? null
                : new global::System.Nullable<global::System.Int32>(index - thresholdIndex);
        }

        /// <summary>
        /// Etiqueta del rango de catálogo correspondiente a
        /// <c>parametro</c> en esa lista de opciones, o <c>null</c> si no
        /// pertenece a <c>clase</c>.
        /// </summary>
        public static string BandLabel(string clase, double parametro, double umbral) {
            // A span of exactly 1 picks beG, and any other span picks bjy. Because every failure
            // case in BandSpan returns null, a null label also covers unmatched targets and
            // misordered ones.
            int? span = BandSpan(clase, parametro, umbral);

            return span.HasValue
                ? span.Value == 1 ? Resources.Strings.beG() : Resources.Strings.bjy()
                : null;
        }

        /// <summary>
        /// table is created with default and passed by ref to every helper. This lets the SizedType
        /// and ConvertedType assigned here be seen by RedirectFunction and ReplaceFunction.
        /// </summary>
        private static void ConfigureControls(
                global::System.Collections.Generic.List<ComponentType> types) {
            FunctionTable table = default;
            table.Types = types;
            ComponentType pressureType = FindFunctionOrDefault(Resources.Strings.BqU(), ref table);

            if (pressureType != null) {
                VisibilityBuilder visibility = new VisibilityBuilder();
                // The old Resolver and DefaultOptionsProvider are read into the builder before
                // being replaced. Swapping either pair of lines would make the builder wrap its
                // own method.
                visibility.WhenTrue = pressureType.Resolver;
                pressureType.Resolver = visibility.Create;
                visibility.NamesWhenTrue = pressureType.DefaultOptionsProvider;
                pressureType.DefaultOptionsProvider = visibility.Names;

                ColumnFormula flow = pressureType.FindById(Resources.Strings.baR());
                flow.Template = Resources.Strings.bjZ();
                flow.Transform = CachedDelegates.Instance.ComputeCurveJ;
                flow.Evaluator = CachedDelegates.Instance.ComputeCurveK;

                ColumnFormula shown = pressureType.FindById(Resources.Strings.asr());
                // The existing shown and hidden conditions are captured in ShowWhen and HideWhen
                // before being replaced by the builder's checks.
                visibility.ShowWhen = shown.Condition;
                shown.Template = Resources.Strings.bjz();
                shown.Label = Resources.Strings.bKA();
                shown.Transform = CachedDelegates.Instance.ComputeCurveL;
                shown.Evaluator = CachedDelegates.Instance.ComputeCurveM;
                shown.Condition = visibility.ShouldShow;

                ColumnFormula hidden = pressureType.FindById(Resources.Strings.bAq());
                visibility.HideWhen = hidden.Condition;
                hidden.Template = Resources.Strings.bKa();
                hidden.Transform = CachedDelegates.Instance.ComputeCurveN;
                hidden.Evaluator = CachedDelegates.Instance.ComputeCurveO;
                hidden.Condition = visibility.ShouldHide;

                // The bKB item is added only when no item with that Id exists, so a repeated call
                // does not duplicate it.
                if (pressureType.FindById(Resources.Strings.bKB()) == null) {
                    pressureType.Items.Add(
                            new ColumnFormula {
                                Id = Resources.Strings.bKB(),
                                Template = Resources.Strings.bDY(),
                                Label = Resources.Strings.bKb(),
                                Transform = CachedDelegates.Instance.ComputeCurveP,
                                Evaluator = CachedDelegates.Instance.ComputeCurveQ,
                                Condition = CachedDelegates.Instance.HasNoOptionAndCodeIsBjy
                            });
                }
            }

            ComponentType drainType = FindFunctionOrDefault(Resources.Strings.bDO(), ref table);

            // Appending Bmm to DefaultKeys also acts as the guard, so a second call skips this
            // whole block.
            if (drainType != null && !drainType.DefaultKeys.Contains(Resources.Strings.Bmm())) {
                BuilderWithNames builder = new BuilderWithNames();
                drainType.DefaultKeys = drainType.DefaultKeys.Concat(
                        new string[] { Resources.Strings.Bmm() }).ToArray();

                // One condition is shared by all three items added below.
                System.Func<EvaluationContext, bool> present = CachedDelegates.Instance.IsNotNullWithoutOption;

                drainType.Items.Add(
                        new ColumnFormula {
                            Id = Resources.Strings.asr(),
                            Template = Resources.Strings.bKC(),
                            Label = Resources.Strings.bKc(),
                            Transform = CachedDelegates.Instance.ComputeCurveR,
                            Condition = present
                        });

                drainType.Items.Add(
                        new ColumnFormula {
                            Id = Resources.Strings.bAQ(),
                            Template = Resources.Strings.biF(),
                            Label = Resources.Strings.bKD(),
                            Transform = CachedDelegates.Instance.ComputeCurveS,
                            Condition = present
                        });

                ColumnFormula labeled = CreateLabeledSeries(Resources.Strings.q(), false);
                labeled.Condition = present;
                labeled.Label = Resources.Strings.bKd();
                drainType.Items.Add(labeled);

                // Same capture-then-replace order as the pressure block, this time through
                // BuilderWithNames.
                builder.Builder = drainType.Resolver;
                drainType.Resolver = builder.CreateWithNames;
                builder.NameSource = drainType.DefaultOptionsProvider;
                drainType.DefaultOptionsProvider = builder.NamesFor;
            }

            ComponentType chassisType = FindFunctionOrDefault(Resources.Strings.bFw(), ref table);

            if (chassisType != null) {
                // This resolver is replaced outright rather than wrapped.
                chassisType.Resolver = BuildChassisMesh;
            }

            // SizedType is stored on table before the five redirects, and its Resolver is wrapped
            // by the default builder only after them.
            table.SizedType = FindFunctionOrDefault(Resources.Strings.bAS(), ref table);

            if (table.SizedType != null) {
                DefaultBuilder defaults = new DefaultBuilder();
                RedirectFunction(Resources.Strings.bAQ(), CachedDelegates.Instance.ComputeLinearA, ref table);
                RedirectFunction(Resources.Strings.bAw(), CachedDelegates.Instance.ComputeLinearB, ref table);
                RedirectFunction(Resources.Strings.asr(), CachedDelegates.Instance.ComputeLinearC, ref table);
                RedirectFunction(Resources.Strings.bAx(), CachedDelegates.Instance.ComputeLinearD, ref table);
                RedirectFunction(Resources.Strings.bAz(), CachedDelegates.Instance.ComputeLinearE, ref table);
                defaults.Builder = table.SizedType.Resolver;
                table.SizedType.Resolver = defaults.CreateDefault;
            }

            // The five ids match those redirected above. Only the first two get an extra string,
            // and the Resolver is then replaced outright.
            table.ConvertedType = FindFunctionOrDefault(Resources.Strings.bAV(), ref table);

            if (table.ConvertedType != null) {
                ReplaceFunction(
                        Resources.Strings.bAQ(),
                        CachedDelegates.Instance.ComputeLinearF,
                        Resources.Strings.bDG(),
                        ref table);

                ReplaceFunction(
                        Resources.Strings.bAw(),
                        CachedDelegates.Instance.ComputeLinearG,
                        Resources.Strings.bKE(),
                        ref table);

                ReplaceFunction(
                        Resources.Strings.asr(),
                        CachedDelegates.Instance.ComputeLinearH,
                        null,
                        ref table);

                ReplaceFunction(
                        Resources.Strings.bAx(),
                        CachedDelegates.Instance.ComputeLinearI,
                        null,
                        ref table);

                ReplaceFunction(
                        Resources.Strings.bAz(),
                        CachedDelegates.Instance.ComputeLinearJ,
                        null,
                        ref table);
                table.ConvertedType.Resolver = CachedDelegates.Instance.GetFilterPResult;
            }

            // The group is created only when no bKe type exists yet.
            if (FindFunctionOrDefault(Resources.Strings.bKe(), ref table) == null) {
                ComponentType group = CreateGroup(
                        Resources.Strings.bKe(),
                        Resources.Strings.bKF(),
                        Resources.Strings.Sh(),
                        null);
                group.DefaultKeys = new string[] {
                    Resources.Strings.bDy(),
                    Resources.Strings.bFN()
                };

                // The group is inserted before the bFs type, or failing that the bFr type. If
                // neither exists, IndexOf receives null and, as long as the list holds no null
                // entries, returns −1, so the group is appended.
                int position = table.Types.IndexOf(
                        FindFunctionOrDefault(Resources.Strings.bFs(), ref table) ??
                        FindFunctionOrDefault(Resources.Strings.bFr(), ref table));
                table.Types.Insert(
                        position >= 0 ? position : table.Types.Count,
                        group);

                // Adds the created indicators plus one extra series, using two cached delegates.
                AddIndicatorsTo(
                        group,
                        CreateIndicators(
                            Resources.Strings.q(),
                            false).Concat(
                            new ColumnFormula[] {
                                    CreateSeries(
                                            Resources.Strings.bDr(),
                                            Resources.Strings.bDS(),
                                            0.5,
                                            4d,
                                            Resources.Strings.q(),
                                            false)
                            }),
                        CachedDelegates.Instance.GetTagSetBI,
                        CachedDelegates.Instance.GetFilterQResult,
                        false);
            }
        }

        /// <summary>
        /// Adds warning tags according to the component's identifier. Each identifier check is
        /// separate.
        /// </summary>
        private static void AppendWarnings(
                ComponentType component,
                EvaluationContext context,
                ChartSettings settings) {
            BarMatcher matcher = new BarMatcher {
                Bar = context
            };

            if (component.Identifier == Resources.Strings.BqU()) {
                string label = BandLabel(
                        context.Source,
                        context.Value,
                        context.Weight);

                // A tag is added only when a band label exists and differs from the context's
                // Code. A non-null label implies BandSpan has a value for the same arguments, so
                // the span printed below is not empty.
                if (label != null && label != context.Code) {
                    settings.Tags.Add(
                            Resources.Strings.bKf() + context.Value.ToString(
                                format: Resources.Strings.KP(),
                                provider: InvariantCulture) +
                            Resources.Strings.BAt() + context.Weight.ToString(
                                format: Resources.Strings.KP(),
                                provider: InvariantCulture) + Resources.Strings.bKG() +
                            BandSpan(
                                context.Source,
                                context.Value,
                                context.Weight).ToString() + Resources.Strings.bKg() +
                            label.ToUpperInvariant() + Resources.Strings.bKH() + context.Code +
                            Resources.Strings.bKh());
                }

                // Without an option, the tag chosen depends on whether Code equals bjy.
                if (!HasOption(context)) {
                    settings.Tags.Add(
                            context.Code == Resources.Strings.bjy()
                                ? Resources.Strings.bKi()
                                : Resources.Strings.bKI());
                }
            }

            if (component.Identifier == Resources.Strings.bDO() &&
                    !HasOption(context)) {
                settings.Tags.Add(
                        Resources.Strings.bKJ());

                // The second drain tag is added only when no entry in DefaultDimensions satisfies
                // IsAtBar for this context.
                if (!DefaultDimensions.Any(matcher.IsAtBar)) {
                    settings.Tags.Add(
                            Resources.Strings.BHe() + context.Value.ToString(
                                format: Resources.Strings.KP(),
                                provider: InvariantCulture) + Resources.Strings.bKj());
                }
            }

            if (component.Identifier == Resources.Strings.bKe()) {
                settings.Tags.Add(
                        Resources.Strings.bKK());

                // The range check is exclusive at both ends: 40 and 150 add no value tag, while
                // 39.9 and 150.1 do.
                if (context.Value < 40 || context.Value > 150) {
                    settings.Tags.Add(
                            Resources.Strings.BHe() + context.Value.ToString(
                                format: Resources.Strings.KP(),
                                provider: InvariantCulture) + Resources.Strings.bKk());
                }
            }
        }
    }
}
