/*
 * Builds a pump-station chart from the variables of an EvaluationContext and returns it as one
 * ChartSettings. BuildDiagram reads the mode, unit count, sizes and levels, then works out most
 * dimensions twice. One copy is a plain double rounded by RoundToTenth and used for placement
 * coordinates; the other is a Quantity built through ScaledOffset, ScaledOffsetFromHeight or
 * ResolveMeasure and used for extents and diameters. It then draws each pump unit with its suction
 * and discharge lines, followed by the shared headers, supports, instruments, vessel, slab, frame
 * and optional accessory, and ends with captions and tags. DiagramState and SymbolState carry
 * shared values into helpers that take them by ref.
 */
using System;
using System.Collections.Generic;
using Geometry;
using Resources;

namespace Charting;

internal static partial class ShapeBuilder2
{
    /// <summary>
    /// Values shared between BuildDiagram and the symbol helpers, which receive it by ref so they
    /// all see the same context, map and levels.
    /// </summary>
    private struct DiagramState
    {
        /// <summary>
        /// Source of every variable, measure and scaled offset read while building.
        /// </summary>
        public EvaluationContext Context;
        /// <summary>
        /// The chart being filled; every part, unit entry and tag is appended here and the same
        /// object is returned.
        /// </summary>
        public ChartSettings Map;
        /// <summary>
        /// The base size taken from Context.Value; most pump-side dimensions scale from it.
        /// </summary>
        public double Nominal;
        /// <summary>
        /// The size returned by ResolveAmount; discharge-side dimensions scale from it, and a
        /// reducer is drawn only when it exceeds Nominal.
        /// </summary>
        public double Amount;
        /// <summary>
        /// Z coordinate of the pump axis and the suction header, read from the level variable.
        /// </summary>
        public double Level;
        /// <summary>
        /// Z coordinate of the discharge header, read from the upper-level variable.
        /// </summary>
        public double UpperLevel;
        /// <summary>
        /// Floor height as a Quantity; plinths, pads, slab and frame use it as their top or lower
        /// reference.
        /// </summary>
        public Quantity FloorLevel;
    }

    /// <summary>
    /// Per-symbol settings shared by the support symbol calls.
    /// </summary>
    private struct SymbolState
    {
        /// <summary>
        /// Set once before the support loop, so every support drawn in that loop gets the same
        /// value.
        /// </summary>
        public Quantity Thickness;
    }

    /// <summary>
    /// Fills a new chart in a fixed order: frame and layer annotations, per-unit parts, shared
    /// piping and fittings, vessel, slab and frame, accessory, then captions and tags. Returns the
    /// chart held in state.Map.
    /// </summary>
    private static ChartSettings BuildDiagram(EvaluationContext context)
    {
        // default zeroes all numeric fields and leaves references null, so the context and map
        // must be set before any helper reads the state.
        DiagramState state = default;
        state.Context = context;
        state.Map = new ChartSettings();
        // The frame goes in before any part, so it is the first content of the chart.
        DrawPumpFrame(state.Map, Strings.DiagramTitle(), Strings.DiagramSubtitle());
        // Registers seven layer annotations, each with its own name and note resources and its own
        // integer argument; the parts below refer to these layers.
        AddAnnotation(state.Map, Strings.PipeLayer(), Strings.PipeLayerName(), Strings.PipeLayerNote(), 60);
        AddAnnotation(state.Map, Strings.FlangeLayer(), Strings.FlangeLayerName(), Strings.FlangeLayerNote(), 40);
        AddAnnotation(state.Map, Strings.CapLayer(), Strings.CapLayerName(), Strings.CapLayerNote(), 30);
        AddAnnotation(state.Map, Strings.VesselLayer(), Strings.VesselLayerName(), Strings.VesselLayerNote(), 50);
        AddAnnotation(state.Map, Strings.DeviceLayer(), Strings.DeviceLayerName(), Strings.DeviceLayerNote(), 40);
        AddAnnotation(state.Map, Strings.FrameLayer(), Strings.FrameLayerName(), Strings.FrameLayerNote(), 20);
        AddAnnotation(state.Map, Strings.SpareLayer(), Strings.SpareLayerName(), Strings.SpareLayerNote(), 60);

        // The code checks mode as 0 versus anything else, with a separate branch for 1 in the
        // column length and label. ModeNames[mode] at the end also needs mode to be a valid index.
        int mode = IndexOfMode(state.Context);
        // unitCount is the value returned by ClampedLevel, while requestedCount is the raw
        // variable; the two are compared near the end to add a tag when they differ.
        int unitCount = ClampedLevel(state.Context);
        double requestedCount = state.Context.GetVariable(Strings.UnitCountKey());
        bool hasReserve = HasFlag(state.Context, Strings.Reserve());
        bool hasAccessory = HasFlag(state.Context, Strings.AccessoryKey());
        // The reserve adds one unit to the drawn count. For example, 3 units with a reserve gives
        // totalCount 4, and the reserve is the last index.
        int totalCount = unitCount + (hasReserve ? 1 : 0);
        double floorLevel = state.Context.GetVariable(Strings.FloorLevelKey());
        // Nominal and Amount drive the two families of dimensions: pump-side parts use Nominal,
        // discharge-side parts use Amount.
        state.Nominal = state.Context.Value;
        state.Amount = ResolveAmount(state.Context);
        double spacing = state.Context.GetVariable(Strings.SpacingKey());
        state.Level = state.Context.GetVariable(Strings.LevelKey());
        state.UpperLevel = state.Context.GetVariable(Strings.UpperLevelKey());
        double inletOffset = state.Context.GetVariable(Strings.InletOffsetKey());
        double accessoryDepth = state.Context.GetVariable(Strings.AccessoryDepthKey());
        // Quantity versions of the same variables, used for extents, while the doubles above are
        // used for positions.
        Quantity spacingQ = ResolveMeasure(state.Context, Strings.SpacingKey());
        Quantity levelQ = ResolveMeasure(state.Context, Strings.LevelKey());
        Quantity upperLevelQ = ResolveMeasure(state.Context, Strings.UpperLevelKey());
        Quantity inletOffsetQ = ResolveMeasure(state.Context, Strings.InletOffsetKey());
        state.FloorLevel = ResolveMeasure(state.Context, Strings.FloorLevelKey());
        // Half the header length reaches from the centre to the outermost unit plus 0.6 spacing.
        // For example, totalCount 3 and spacing 1000 give (1 + 0.6) × 1000 = 1600.
        Quantity headerHalfLengthQ = spacingQ * (Quantity)((totalCount - 1) * 0.5 + 0.6);
        double headerHalfLength = spacing * ((totalCount - 1) * 0.5 + 0.6);

        // Pump dimensions are linear in Nominal and rounded to tenths. For example, Nominal 100
        // gives base 170, body 370, width 290, motor 440, coupling 60 and neck 170.
        double baseLength = RoundToTenth(1.2 * state.Nominal + 50d);
        double bodyLength = RoundToTenth(2.8 * state.Nominal + 90d);
        double bodyWidth = RoundToTenth(2.2 * state.Nominal + 70d);
        double motorLength = RoundToTenth(3.2 * state.Nominal + 120d);
        double couplingLength = RoundToTenth(0.4 * state.Nominal + 20d);
        double neckLength = RoundToTenth(1.3 * state.Nominal + 40d);
        // The Quantity twins use the same factor and offset pairs as the doubles above; changing
        // one list without the other makes placements and extents disagree.
        Quantity baseLengthQ = ScaledOffset(state.Context, 1.2, 50d);
        Quantity bodyLengthQ = ScaledOffset(state.Context, 2.8, 90d);
        Quantity bodyWidthQ = ScaledOffset(state.Context, 2.2, 70d);
        Quantity motorLengthQ = ScaledOffset(state.Context, 3.2, 120d);
        Quantity couplingLengthQ = ScaledOffset(state.Context, 0.4, 20d);
        Quantity neckLengthQ = ScaledOffset(state.Context, 1.3, 40d);

        // In mode 0 the outlet line lies in front of the pump at minus half the base length;
        // otherwise it lies above the neck. For example, with Nominal and Amount both 100, mode 0
        // gives -85 and the other modes give 170 + 160 + 120 = 450.
        double outletY = mode == 0 ? -RoundToTenth(0.5 * baseLength) : RoundToTenth(neckLength + 1.6 * state.Amount + 120d);
        // riserTopQ is computed for every mode because the discharge offset, the vessel lift and
        // the slab depth also use it outside mode 0.
        Quantity riserTopQ = ScaledOffset(state.Context, 1.3, 40d) + ScaledOffsetFromHeight(state.Context, 1.6, 120d);
        Quantity outletYQ = mode == 0 ? baseLengthQ * (Quantity)(-0.5) : riserTopQ;
        // The suction line starts past the base in mode 0 (170 + 10 + 6 = 186 for Nominal 100),
        // and past the neck in the other modes.
        double suctionStart = mode == 0 ? RoundToTenth(baseLength + 0.1 * state.Nominal + 6d) : RoundToTenth(neckLength + 0.3 * state.Nominal + 20d);
        Quantity suctionStartQ = mode == 0 ? baseLengthQ + ScaledOffset(state.Context, 0.1, 6d) : neckLengthQ + ScaledOffset(state.Context, 0.3, 20d);
        // Z where the discharge run begins above Level. For example, in mode 0 with Level 500 and
        // body 370 it begins at 685.
        double dischargeStart = mode == 0 ? RoundToTenth(state.Level + 0.5 * bodyLength) : RoundToTenth(state.Level + 0.7 * state.Amount + 8d);
        Quantity dischargeStartQ = mode == 0 ? levelQ + bodyLengthQ * (Quantity)0.5 : levelQ + ScaledOffsetFromHeight(state.Context, 0.7, 8d);

        // The 1e-09 margin means equal sizes never produce a reducer; only an Amount strictly
        // larger than Nominal does.
        bool needsReducer = state.Amount > state.Nominal + 1e-09;
        double reducerExtra = ComputeOverflow(state.Context);
        double smallFlange = RoundToTenth(0.12 * state.Nominal + 6d);
        double smallSpool = RoundToTenth(0.3 * state.Nominal + 10d);
        // The reducer length is added to the discharge run only in mode 0; the other modes place
        // their reducer on the vertical riser inside the unit loop.
        double reducerLength = mode == 0 && needsReducer ? RoundToTenth(smallFlange + smallSpool + reducerExtra) : 0d;
        Quantity smallFlangeQ = ScaledOffset(state.Context, 0.12, 6d);
        Quantity smallSpoolQ = ScaledOffset(state.Context, 0.3, 10d);
        // With no reducer the length is zero, so the valve positions derived from it are not
        // shifted.
        Quantity reducerQ = needsReducer
            ? BuildRange(state.Context) * (Quantity)1.2 - BuildAmount(state.Context) * (Quantity)1.2 + (Quantity)60d
            : Quantity.FromNumber(0d);
        Quantity reducerLengthQ = mode == 0 && needsReducer ? smallFlangeQ + smallSpoolQ + reducerQ : Quantity.FromNumber(0d);

        // The discharge-side flanges and valves scale from Amount, not Nominal.
        double largeFlange = RoundToTenth(0.12 * state.Amount + 6d);
        double valveLength = RoundToTenth(1.2 * state.Amount + 30d);
        // Valve stations are chained along the discharge run. For example, with Amount 100, start
        // 685 and no reducer, the first valve starts at 745, the gap inner sum is 745 + 150 + 36 +
        // 42 = 973, and the second valve centre is 973 + 75 = 1048.
        double firstValveStart = RoundToTenth(dischargeStart + reducerLength + 0.4 * state.Amount + 20d);
        double secondValveCenter = RoundToTenth(RoundToTenth(firstValveStart + valveLength + 2d * largeFlange + 0.3 * state.Amount + 12d) + 0.5 * valveLength);
        Quantity largeFlangeQ = ScaledOffsetFromHeight(state.Context, 0.12, 6d);
        Quantity valveLengthQ = ScaledOffsetFromHeight(state.Context, 1.2, 30d);
        // The pump-side flange thickness scales from Nominal and is used on the suction line.
        Quantity pumpFlangeQ = ScaledOffset(state.Context, 0.12, 6d);
        Quantity firstValveStartQ = dischargeStartQ + reducerLengthQ + ScaledOffsetFromHeight(state.Context, 0.4, 20d);
        Quantity firstValveEndQ = firstValveStartQ + valveLengthQ;
        Quantity secondValveStartQ = firstValveEndQ + largeFlangeQ * (Quantity)2d + ScaledOffsetFromHeight(state.Context, 0.3, 12d);
        Quantity secondValveEndQ = secondValveStartQ + valveLengthQ;
        // Top of each unit plinth, just above the floor level.
        Quantity plinthTopQ = state.FloorLevel + ScaledOffset(state.Context, 0.08, 6d);

        // Draws one complete unit per index, including the reserve as the last index when there is
        // one.
        for (int index = 0; index < totalCount; index++)
        {
            // Records the sector count before this unit is drawn, so that the reserve step at the
            // end can tag exactly the sectors this unit added.
            int firstSector = state.Map.Sectors.Count;
            // Units are centred on x = 0. For example, 4 units at spacing 1000 sit at -1500, -500,
            // 500 and 1500.
            double x = RoundToTenth((index - (totalCount - 1) * 0.5) * spacing);
            // Ids are numbered from 1, while index counts from 0.
            string idPrefix = Strings.UnitIdPrefix() + (index + 1).ToString() + Strings.IdSeparator();
            // Every unit is labelled with its number, except the last one when a reserve exists;
            // that one takes the reserve label.
            string labelBase = !hasReserve || index != totalCount - 1
                ? Strings.UnitLabel() + (index + 1).ToString()
                : Strings.Reserve();
            string labelPrefix = labelBase + Strings.LabelSeparator();
            // Common origin for the axial parts of this unit; each part is then placed by a start
            // and end distance along a direction.
            Vector3 origin = new Vector3(x, 0d, state.Level);

            // Mode 0 uses a long plinth under pump, coupling and motor. Its centre is the midpoint
            // of -0.98 × base and coupling + 0.95 × motor, which is 0.5 × (-166.6 + 60 + 418) =
            // 155.7 for Nominal 100.
            if (mode == 0)
            {
                AddSizedPart(state.Map, idPrefix + Strings.PlinthId(), labelPrefix + Strings.PlinthLabel(), Strings.BaseLayer(), state.FloorLevel - (Quantity)0.5, plinthTopQ, bodyWidthQ * (Quantity)1.1, baseLengthQ * (Quantity)0.98 + couplingLengthQ + motorLengthQ * (Quantity)0.95, x, RoundToTenth(0.5 * (-0.98 * baseLength + couplingLength + 0.95 * motorLength)));
                // Four anchors, one on each side, at 25% and 75% of the motor length.
                var anchors = new (double Side, double Depth)[]
                {
                    (-1d, couplingLength + 0.25 * motorLength),
                    (1d, couplingLength + 0.25 * motorLength),
                    (-1d, couplingLength + 0.75 * motorLength),
                    (1d, couplingLength + 0.75 * motorLength),
                };
                // The anchor id suffix comes from the sign of the side and from whether the depth
                // lies before the motor midpoint.
                foreach ((double side, double depth) in anchors)
                {
                    CreateTextAnnotation(state.Map, idPrefix + Strings.AnchorId() + (side < 0d ? Strings.LeftSuffix() : Strings.RightSuffix()) + (depth < couplingLength + 0.5 * motorLength ? Strings.FrontSuffix() : Strings.BackSuffix()), labelPrefix + Strings.AnchorLabel(), Strings.BaseLayer(), plinthTopQ - (Quantity)0.5, plinthTopQ + ScaledOffset(state.Context, 0.1, 6d), ScaledOffset(state.Context, 0.12, 8d), RoundToTenth(x + side * 0.48 * bodyWidth), RoundToTenth(depth));
                }
            }
            else
            {
                // Non-zero modes use a square plinth centred on the unit, with side 3.3 × Nominal
                // + 105.
                AddSizedPart(state.Map, idPrefix + Strings.PlinthId(), labelPrefix + Strings.PlinthLabel(), Strings.BaseLayer(), state.FloorLevel - (Quantity)0.5, plinthTopQ, ScaledOffset(state.Context, 3.3, 105d), ScaledOffset(state.Context, 3.3, 105d), x, 0d);
                // Corner anchors sit at 0.4 of the plinth side from the centre. For example,
                // Nominal 100 gives a side of 435 and an offset of 174.
                var anchors = new (double SideX, double SideY)[] { (-1d, -1d), (1d, -1d), (1d, 1d), (-1d, 1d) };
                foreach ((double sideX, double sideY) in anchors)
                {
                    // The anchor id suffix comes from the signs of the X and Y corner factors.
                    CreateTextAnnotation(state.Map, idPrefix + Strings.AnchorId() + (sideX < 0d ? Strings.LeftSuffix() : Strings.RightSuffix()) + (sideY < 0d ? Strings.FrontSuffix() : Strings.BackSuffix()), labelPrefix + Strings.AnchorLabel(), Strings.BaseLayer(), plinthTopQ - (Quantity)0.5, plinthTopQ + ScaledOffset(state.Context, 0.1, 6d), ScaledOffset(state.Context, 0.12, 8d), RoundToTenth(x + sideX * 0.4 * (3.3 * state.Nominal + 105d)), RoundToTenth(sideY * 0.4 * (3.3 * state.Nominal + 105d)));
                }
            }

            // In mode 0 the pump body runs along the negated DownVector, while the coupling, motor
            // and fan run along DownVector from the same origin.
            if (mode == 0)
            {
                AddSegmentedPart(state.Map, idPrefix + Strings.BodyId(), labelPrefix + Strings.BodyLabel(), Strings.PumpLayer(), DownVector * -1d, origin, (Quantity)0d, baseLengthQ, bodyLengthQ);
                AddSegmentedPart(state.Map, idPrefix + Strings.BodyFlangeId(), labelPrefix + Strings.BodyFlangeLabel(), Strings.PumpLayer(), DownVector * -1d, origin, baseLengthQ - (Quantity)0.5, baseLengthQ + ScaledOffset(state.Context, 0.1, 6d), bodyLengthQ * (Quantity)0.94);
                // Many starts and ends are pushed 0.5 past the neighbouring boundary, so adjacent
                // segments overlap instead of leaving a seam.
                AddSegmentedPart(state.Map, idPrefix + Strings.CouplingName(), labelPrefix + Strings.CouplingName(), Strings.PumpLayer(), DownVector, origin, (Quantity)(-0.5), couplingLengthQ + (Quantity)0.5, bodyWidthQ * (Quantity)0.62);
                AddSegmentedPart(state.Map, idPrefix + Strings.MotorLayer(), labelPrefix + Strings.MotorLabel(), Strings.MotorLayer(), DownVector, origin, couplingLengthQ, couplingLengthQ + motorLengthQ, bodyWidthQ);
                AddSegmentedPart(state.Map, idPrefix + Strings.FanLayer(), labelPrefix + Strings.FanLabel(), Strings.FanLayer(), DownVector, origin, couplingLengthQ + motorLengthQ - (Quantity)0.5, couplingLengthQ + motorLengthQ + bodyWidthQ * (Quantity)0.16, bodyWidthQ * (Quantity)0.88);
                // The terminal box sits on top of the motor, at 45% of the motor length past the
                // coupling.
                AddSizedPart(state.Map, idPrefix + Strings.TerminalBoxId(), labelPrefix + Strings.TerminalBoxLabel(), Strings.MotorLayer(), levelQ + bodyWidthQ * (Quantity)0.45, levelQ + bodyWidthQ * (Quantity)0.66, bodyWidthQ * (Quantity)0.38, bodyWidthQ * (Quantity)0.42, x, RoundToTenth(couplingLength + 0.45 * motorLength));
                AddSizedPart(state.Map, idPrefix + Strings.MotorFootId(), labelPrefix + Strings.MotorFootLabel(), Strings.MotorLayer(), plinthTopQ - (Quantity)0.5, levelQ - bodyWidthQ * (Quantity)0.3, bodyWidthQ * (Quantity)0.82, motorLengthQ * (Quantity)0.7, x, RoundToTenth(couplingLength + 0.5 * motorLength));
                AddSizedPart(state.Map, idPrefix + Strings.PumpFootId(), labelPrefix + Strings.PumpFootLabel(), Strings.PumpLayer(), plinthTopQ - (Quantity)0.5, levelQ - bodyLengthQ * (Quantity)0.4, bodyLengthQ * (Quantity)0.5, baseLengthQ * (Quantity)0.8, x, -RoundToTenth(0.5 * baseLength));
            }
            else
            {
                // Mode 1 gets a long column (6 × Nominal + 200); the other non-zero modes get a
                // short one scaled from Nominal.
                Quantity columnLengthQ = mode == 1 ? ScaledOffset(state.Context, 6d, 200d) : ScaledOffset(state.Context, 1.2, 40d);
                // The motor stool sits on top of the pump body and the column, and everything
                // above it is stacked from this value.
                Quantity stoolBaseQ = levelQ + ScaledOffset(state.Context, 1d, 30d) + columnLengthQ;
                CreateTextAnnotation(state.Map, idPrefix + Strings.PedestalName(), labelPrefix + Strings.PedestalName(), Strings.PumpLayer(), plinthTopQ - (Quantity)0.5, levelQ - ScaledOffset(state.Context, 1d, 30d) + (Quantity)0.5, ScaledOffset(state.Context, 2.2, 70d), x, 0d);
                CreateTextAnnotation(state.Map, idPrefix + Strings.PumpLayer(), labelPrefix + Strings.PumpBodyLabel(), Strings.PumpLayer(), levelQ - ScaledOffset(state.Context, 1d, 30d), levelQ + ScaledOffset(state.Context, 1d, 30d), neckLengthQ * (Quantity)2d, x, 0d);
                CreateTextAnnotation(state.Map, idPrefix + Strings.ColumnId(), labelPrefix + (mode == 1 ? Strings.ColumnLongLabel() : Strings.ColumnLabel()), mode == 1 ? Strings.ColumnLayer() : Strings.PumpLayer(), levelQ + ScaledOffset(state.Context, 1d, 30d) - (Quantity)0.5, stoolBaseQ + (Quantity)0.5, mode == 1 ? ScaledOffset(state.Context, 1.8, 50d) : neckLengthQ * (Quantity)1.6, x, 0d);
                CreateTextAnnotation(state.Map, idPrefix + Strings.MotorStoolId(), labelPrefix + Strings.MotorStoolLabel(), Strings.PumpLayer(), stoolBaseQ, stoolBaseQ + ScaledOffset(state.Context, 0.4, 20d), ScaledOffset(state.Context, 2.4, 70d), x, 0d);
                CreateTextAnnotation(state.Map, idPrefix + Strings.MotorLayer(), labelPrefix + Strings.VerticalMotorLabel(), Strings.MotorLayer(), stoolBaseQ + ScaledOffset(state.Context, 0.4, 20d) - (Quantity)0.5, stoolBaseQ + ScaledOffset(state.Context, 0.4, 20d) + motorLengthQ, bodyWidthQ, x, 0d);
                CreateTextAnnotation(state.Map, idPrefix + Strings.FanLayer(), labelPrefix + Strings.FanLabel(), Strings.FanLayer(), stoolBaseQ + ScaledOffset(state.Context, 0.4, 20d) + motorLengthQ - (Quantity)0.5, stoolBaseQ + ScaledOffset(state.Context, 0.4, 20d) + motorLengthQ + bodyWidthQ * (Quantity)0.16, bodyWidthQ * (Quantity)0.88, x, 0d);
                // The suction nozzle extends from the neck to the suction start, along the negated
                // DownVector.
                AddSegmentedPart(state.Map, idPrefix + Strings.SuctionNozzleId(), labelPrefix + Strings.SuctionNozzleLabel(), Strings.PumpLayer(), DownVector * -1d, origin, neckLengthQ - (Quantity)0.5, suctionStartQ, ScaledOffset(state.Context, 1.4, 16d));
                // Without a reducer, the discharge nozzle and riser are sized with
                // ScaledOffsetFromHeight, which is the variant used for the Amount-scaled parts in
                // this method.
                if (!needsReducer)
                {
                    AddSegmentedPart(state.Map, idPrefix + Strings.DischargeNozzleId(), labelPrefix + Strings.DischargeNozzleLabel(), Strings.PumpLayer(), DownVector, origin, neckLengthQ - (Quantity)0.5, neckLengthQ + ScaledOffsetFromHeight(state.Context, 0.3, 20d), ScaledOffsetFromHeight(state.Context, 1.4, 16d));
                    AddSegmentedPart(state.Map, idPrefix + Strings.RiserId(), labelPrefix + Strings.RiserLabel(), Strings.PipeLayer(), DownVector, origin, neckLengthQ + ScaledOffsetFromHeight(state.Context, 0.3, 20d) - (Quantity)0.5, riserTopQ + ScaledOffsetFromHeight(state.Context, 0.4, 5d), ScaledOffsetFromHeight(state.Context, 1.25, 12d));
                }
                else
                {
                    // With a reducer, the parts are stacked upward: a Nominal-sized nozzle, then a
                    // flange and a short spool, then the reducer, then the large riser.
                    Quantity nozzleTopQ = neckLengthQ + ScaledOffset(state.Context, 0.3, 20d);
                    Quantity reducerStartQ = nozzleTopQ + smallFlangeQ + smallSpoolQ;
                    Quantity reducerEndQ = reducerStartQ + reducerQ;
                    AddSegmentedPart(state.Map, idPrefix + Strings.DischargeNozzleId(), labelPrefix + Strings.DischargeNozzleLabel(), Strings.PumpLayer(), DownVector, origin, neckLengthQ - (Quantity)0.5, nozzleTopQ, ScaledOffset(state.Context, 1.4, 16d));
                    AddSegmentedPart(state.Map, idPrefix + Strings.RiserId(), labelPrefix + Strings.ReducedRiserLabel(), Strings.PipeLayer(), DownVector, origin, nozzleTopQ + smallFlangeQ - (Quantity)0.5, reducerStartQ + (Quantity)0.5, ScaledOffset(state.Context, 1.25, 12d));
                    // The reducer is drawn as three equal-length steps. Their diameters blend
                    // small into large at 0.75/0.25, 0.5/0.5 and 0.25/0.75; only the first step
                    // starts 0.5 early and only the last ends 0.5 late.
                    for (int step = 1; step <= 3; step++)
                    {
                        AddSegmentedPart(state.Map, idPrefix + Strings.ReducerId() + step.ToString(), labelPrefix + Strings.ReducerLabel() + step.ToString() + Strings.ReducerLabelSuffix(), Strings.PipeLayer(), DownVector, origin, reducerStartQ + reducerQ * (Quantity)((step - 1) / 3d) - (Quantity)(step == 1 ? 0.5 : 0d), reducerStartQ + reducerQ * (Quantity)(step / 3d) + (Quantity)(step == 3 ? 0.5 : 0d), ScaledOffset(state.Context, 1.25, 12d) * (Quantity)(1d - step * 0.25) + ScaledOffsetFromHeight(state.Context, 1.25, 12d) * (Quantity)(step * 0.25));
                    }

                    // The final riser starts at the reducer end and runs to just past the riser
                    // top.
                    AddSegmentedPart(state.Map, idPrefix + Strings.ReducerRiserId(), labelPrefix + Strings.ReducerRiserLabel(), Strings.PipeLayer(), DownVector, origin, reducerEndQ - (Quantity)0.5, riserTopQ + ScaledOffsetFromHeight(state.Context, 0.4, 5d), ScaledOffsetFromHeight(state.Context, 1.25, 12d));
                }
            }

            // The suction valve centre lies 60% of the way toward the pump start and 40% toward
            // the inlet offset. For example, a start of 186 and an offset of 800 give 111.6 + 320
            // = 431.6.
            Quantity suctionValveCenterQ = suctionStartQ * (Quantity)0.6 + inletOffsetQ * (Quantity)0.4;
            Quantity suctionValveLengthQ = ScaledOffset(state.Context, 1.2, 50d);
            Quantity suctionValveStartQ = suctionValveCenterQ - suctionValveLengthQ * (Quantity)0.5;
            Quantity suctionValveEndQ = suctionValveCenterQ + suctionValveLengthQ * (Quantity)0.5;
            double suctionY = RoundToTenth(0.6 * suctionStart + 0.4 * inletOffset);
            // Suction line order away from the pump: pump flange, pipe, valve flange, valve,
            // outlet flange, then a branch to the header at inletOffset.
            AddSegmentedPart(state.Map, idPrefix + Strings.SuctionFlangeId(), labelPrefix + Strings.SuctionFlangeLabel(), Strings.FlangeLayer(), DownVector * -1d, origin, suctionStartQ, suctionStartQ + pumpFlangeQ, ScaledOffset(state.Context, 1.9, 40d));
            AddSegmentedPart(state.Map, idPrefix + Strings.SuctionPipeId(), labelPrefix + Strings.SuctionPipeLabel(), Strings.PipeLayer(), DownVector * -1d, origin, suctionStartQ - (Quantity)0.5, suctionValveStartQ - pumpFlangeQ + (Quantity)0.5, ScaledOffset(state.Context, 1.25, 12d));
            AddSegmentedPart(state.Map, idPrefix + Strings.SuctionValveFlangeId(), labelPrefix + Strings.SuctionValveFlangeLabel(), Strings.FlangeLayer(), DownVector * -1d, origin, suctionValveStartQ - pumpFlangeQ, suctionValveStartQ, ScaledOffset(state.Context, 1.9, 40d));

            // The valve origin uses a negative Y, because the suction side lies in front of the
            // unit at -suctionY.
            Vector3 suctionValveOrigin = new Vector3(x, -suctionY, state.Level);
            // The null arguments leave out the tag and explicit sizes; the vessel valve passes
            // them further down.
            DrawFullSection(state.Map, state.Context, false, idPrefix + Strings.SuctionValveId(), labelPrefix + Strings.SuctionValveLabel(), DownVector * -1d, ForwardVector, suctionValveOrigin, levelQ, suctionValveStartQ, suctionValveEndQ, null, null, null);
            // The same rotor helper is called for both ends of the valve, with false at its start
            // and true at its end.
            DrawRotorSet(state.Map, state.Context, false, idPrefix + Strings.SuctionValveInletId(), labelPrefix + Strings.SuctionValveEndLabel(), DownVector * -1d, suctionValveOrigin, suctionValveStartQ, false, ForwardVector, null, null, null);
            DrawRotorSet(state.Map, state.Context, false, idPrefix + Strings.SuctionValveOutletId(), labelPrefix + Strings.SuctionValveEndLabel(), DownVector * -1d, suctionValveOrigin, suctionValveEndQ, true, ForwardVector, null, null, null);
            AddSegmentedPart(state.Map, idPrefix + Strings.SuctionOutletFlangeId(), labelPrefix + Strings.SuctionOutletFlangeLabel(), Strings.FlangeLayer(), DownVector * -1d, origin, suctionValveEndQ, suctionValveEndQ + pumpFlangeQ, ScaledOffset(state.Context, 1.9, 40d));
            AddSegmentedPart(state.Map, idPrefix + Strings.SuctionBranchId(), labelPrefix + Strings.SuctionBranchLabel(), Strings.PipeLayer(), DownVector * -1d, origin, suctionValveEndQ + pumpFlangeQ - (Quantity)0.5, inletOffsetQ, ScaledOffset(state.Context, 1.25, 12d));

            // Every unit's discharge annotations are placed at the same Y, the mode-dependent
            // outlet line.
            double dischargeY = outletY;
            // In mode 0 the second valve offset is half the base length; otherwise it is the riser
            // top, negated.
            Quantity secondValveOffsetQ = mode == 0 ? baseLengthQ * (Quantity)0.5 : riserTopQ * (Quantity)(-1d);
            // The discharge pipe starts inside the pump body in mode 0, or just below Level in the
            // other modes.
            Quantity dischargeBottomQ = mode == 0 ? levelQ + bodyLengthQ * (Quantity)0.4 : levelQ - ScaledOffsetFromHeight(state.Context, 0.62, 6d);
            Quantity dischargePipeQ = ScaledOffsetFromHeight(state.Context, 1.25, 12d);
            Quantity dischargeFlangeQ = ScaledOffsetFromHeight(state.Context, 1.9, 40d);
            // Only mode 0 puts its reducer on the discharge annotation run. It is drawn as a
            // Nominal-sized pipe, three blended steps, then an Amount-sized pipe up to the first
            // valve flange.
            if (mode == 0 && needsReducer)
            {
                Quantity reducedStartQ = dischargeStartQ + smallFlangeQ + smallSpoolQ;
                Quantity reducedEndQ = reducedStartQ + reducerQ;
                Quantity reducedPipeQ = ScaledOffset(state.Context, 1.25, 12d);
                CreateTextAnnotation(state.Map, idPrefix + Strings.DischargePipeId(), labelPrefix + Strings.DischargePipeLabel(), Strings.PipeLayer(), dischargeBottomQ, reducedStartQ + (Quantity)0.5, reducedPipeQ, x, dischargeY);
                for (int step = 1; step <= 3; step++)
                {
                    CreateTextAnnotation(state.Map, idPrefix + Strings.ReducerId() + step.ToString(), labelPrefix + Strings.ReducerLabel() + step.ToString() + Strings.ReducerLabelSuffix(), Strings.PipeLayer(), reducedStartQ + reducerQ * (Quantity)((step - 1) / 3d) - (Quantity)(step == 1 ? 0.5 : 0d), reducedStartQ + reducerQ * (Quantity)(step / 3d) + (Quantity)(step == 3 ? 0.5 : 0d), reducedPipeQ * (Quantity)(1d - step * 0.25) + dischargePipeQ * (Quantity)(step * 0.25), x, dischargeY);
                }

                CreateTextAnnotation(state.Map, idPrefix + Strings.DischargeReducedPipeId(), labelPrefix + Strings.DischargeReducedPipeLabel(), Strings.PipeLayer(), reducedEndQ - (Quantity)0.5, firstValveStartQ - largeFlangeQ + (Quantity)0.5, dischargePipeQ, x, dischargeY);
            }
            else
            {
                // When there is no reducer in this run (mode 0 without a reducer, or any other
                // mode), one plain pipe runs from the discharge bottom to the first valve flange.
                CreateTextAnnotation(state.Map, idPrefix + Strings.DischargePipeId(), labelPrefix + Strings.DischargePipePlainLabel(), Strings.PipeLayer(), dischargeBottomQ, firstValveStartQ - largeFlangeQ + (Quantity)0.5, dischargePipeQ, x, dischargeY);
            }

            // The flange ends exactly where the first valve starts, so the pipe above stops 0.5
            // inside it.
            CreateTextAnnotation(state.Map, idPrefix + Strings.FirstValveFlangeId(), labelPrefix + Strings.FirstValveFlangeLabel(), Strings.FlangeLayer(), firstValveStartQ - largeFlangeQ, firstValveStartQ, dischargeFlangeQ, x, dischargeY);

            // The origin Z is the double midpoint of the first valve, which keeps it in step with
            // the Quantity start and end passed next.
            Vector3 firstValveOrigin = new Vector3(x, dischargeY, RoundToTenth(firstValveStart + 0.5 * valveLength));
            // The first valve is drawn as a panel pair, with outletYQ as its offset and the valve
            // length as its extent.
            DrawPanelPair(state.Map, state.Context, true, idPrefix + Strings.FirstValveId(), labelPrefix + Strings.FirstValveLabel(), firstValveOrigin, outletYQ, firstValveStartQ, firstValveEndQ, valveLengthQ);
            DrawRotorSet(state.Map, state.Context, true, idPrefix + Strings.FirstValveInletId(), labelPrefix + Strings.FirstValveEndLabel(), ForwardVector, firstValveOrigin, firstValveStartQ, false, DownVector * -1d, null, null, null);
            DrawRotorSet(state.Map, state.Context, true, idPrefix + Strings.FirstValveOutletId(), labelPrefix + Strings.FirstValveEndLabel(), ForwardVector, firstValveOrigin, firstValveEndQ, true, DownVector * -1d, null, null, null);
            CreateTextAnnotation(state.Map, idPrefix + Strings.FirstOutletFlangeId(), labelPrefix + Strings.FirstOutletFlangeLabel(), Strings.FlangeLayer(), firstValveEndQ, firstValveEndQ + largeFlangeQ, dischargeFlangeQ, x, dischargeY);
            // The spool fills the gap between the first valve's outlet flange and the second
            // valve's inlet flange.
            CreateTextAnnotation(state.Map, idPrefix + Strings.SpoolId(), labelPrefix + Strings.SpoolLabel(), Strings.PipeLayer(), firstValveEndQ + largeFlangeQ - (Quantity)0.5, secondValveStartQ - largeFlangeQ + (Quantity)0.5, dischargePipeQ, x, dischargeY);
            CreateTextAnnotation(state.Map, idPrefix + Strings.SecondValveFlangeId(), labelPrefix + Strings.SecondValveFlangeLabel(), Strings.FlangeLayer(), secondValveStartQ - largeFlangeQ, secondValveStartQ, dischargeFlangeQ, x, dischargeY);

            Vector3 secondValveOrigin = new Vector3(x, dischargeY, secondValveCenter);
            // The second valve is centred on secondValveCenter, which was derived from the same
            // chain as secondValveStartQ.
            DrawFullSection(state.Map, state.Context, true, idPrefix + Strings.SecondValveId(), labelPrefix + Strings.SecondValveLabel(), ForwardVector, DownVector * -1d, secondValveOrigin, secondValveOffsetQ, secondValveStartQ, secondValveEndQ, null, null, null);
            DrawRotorSet(state.Map, state.Context, true, idPrefix + Strings.SecondValveInletId(), labelPrefix + Strings.SecondValveEndLabel(), ForwardVector, secondValveOrigin, secondValveStartQ, false, DownVector * -1d, null, null, null);
            DrawRotorSet(state.Map, state.Context, true, idPrefix + Strings.SecondValveOutletId(), labelPrefix + Strings.SecondValveEndLabel(), ForwardVector, secondValveOrigin, secondValveEndQ, true, DownVector * -1d, null, null, null);
            CreateTextAnnotation(state.Map, idPrefix + Strings.SecondOutletFlangeId(), labelPrefix + Strings.SecondOutletFlangeLabel(), Strings.FlangeLayer(), secondValveEndQ, secondValveEndQ + largeFlangeQ, dischargeFlangeQ, x, dischargeY);
            // The branch rises from the second valve's outlet flange to just past the upper level,
            // where the discharge header lies.
            CreateTextAnnotation(state.Map, idPrefix + Strings.DischargeBranchId(), labelPrefix + Strings.DischargeBranchLabel(), Strings.PipeLayer(), secondValveEndQ + largeFlangeQ - (Quantity)0.5, upperLevelQ + (Quantity)0.5, dischargePipeQ, x, dischargeY);

            // The pump outlet flange is Nominal-sized whenever a reducer follows, and Amount-sized
            // otherwise. Mode 0 draws it as an annotation at the discharge line; the other modes
            // draw it as an axial part on the unit.
            if (mode == 0)
            {
                if (needsReducer)
                {
                    CreateTextAnnotation(state.Map, idPrefix + Strings.PumpOutletFlangeId(), labelPrefix + Strings.PumpOutletFlangeReducedLabel(), Strings.FlangeLayer(), dischargeStartQ, dischargeStartQ + smallFlangeQ, ScaledOffset(state.Context, 1.9, 40d), x, dischargeY);
                }
                else
                {
                    CreateTextAnnotation(state.Map, idPrefix + Strings.PumpOutletFlangeId(), labelPrefix + Strings.PumpOutletFlangeLabel(), Strings.FlangeLayer(), dischargeStartQ, dischargeStartQ + largeFlangeQ, dischargeFlangeQ, x, dischargeY);
                }
            }
            else if (needsReducer)
            {
                AddSegmentedPart(state.Map, idPrefix + Strings.PumpOutletFlangeId(), labelPrefix + Strings.PumpOutletFlangeReducedLabel(), Strings.FlangeLayer(), DownVector, origin, neckLengthQ + ScaledOffset(state.Context, 0.3, 20d), neckLengthQ + ScaledOffset(state.Context, 0.3, 20d) + smallFlangeQ, ScaledOffset(state.Context, 1.9, 40d));
            }
            else
            {
                AddSegmentedPart(state.Map, idPrefix + Strings.PumpOutletFlangeId(), labelPrefix + Strings.PumpOutletFlangeLabel(), Strings.FlangeLayer(), DownVector, origin, neckLengthQ + ScaledOffsetFromHeight(state.Context, 0.3, 20d), neckLengthQ + ScaledOffsetFromHeight(state.Context, 0.3, 20d) + largeFlangeQ, dischargeFlangeQ);
            }

            // All sectors added since firstSector belong to the reserve unit, so each one gets the
            // reserve tag. This relies on the helpers appending to Sectors.
            if (hasReserve && index == totalCount - 1)
            {
                for (int sector = firstSector; sector < state.Map.Sectors.Count; sector++)
                {
                    TagShape(state.Map.Sectors[sector], Strings.Reserve());
                }
            }
        }

        // Both headers run along UpAxis across all units, the suction header at -inletOffset and
        // Level, the discharge header at outletY and UpperLevel.
        Vector3 suctionHeaderOrigin = new Vector3(0d, -inletOffset, state.Level);
        Vector3 dischargeHeaderOrigin = new Vector3(0d, outletY, state.UpperLevel);
        AddSegmentedPart(state.Map, Strings.SuctionHeaderId(), Strings.SuctionHeaderLabel(), Strings.PipeLayer(), UpAxis, suctionHeaderOrigin, headerHalfLengthQ * (Quantity)(-1d), headerHalfLengthQ, ScaledOffset(state.Context, 1.3, 14d));
        AddSegmentedPart(state.Map, Strings.SuctionHeaderEndId(), Strings.SuctionHeaderEndLabel(), Strings.PipeLayer(), UpAxis, suctionHeaderOrigin, headerHalfLengthQ - (Quantity)0.5, headerHalfLengthQ + ScaledOffset(state.Context, 0.3, 10d), ScaledOffset(state.Context, 1.5, 20d));
        // Each header end gets a cap drawn with flanges, pointing outward in the opposite axis
        // sense from its end segment.
        DrawBodyWithFlanges(state.Map, state.Context, Strings.SuctionHeaderCapId(), Strings.SuctionHeaderCapLabel(), Strings.SuctionHeaderCapNote(), Strings.SuctionHeaderCapKind(), false, UpAxis * -1d, suctionHeaderOrigin, headerHalfLengthQ - (Quantity)0.5, headerHalfLengthQ + ScaledOffset(state.Context, 1.5, 80d), false);
        AddSegmentedPart(state.Map, Strings.DischargeHeaderId(), Strings.DischargeHeaderLabel(), Strings.PipeLayer(), UpAxis, dischargeHeaderOrigin, headerHalfLengthQ * (Quantity)(-1d), headerHalfLengthQ, ScaledOffsetFromHeight(state.Context, 1.3, 14d));
        AddSegmentedPart(state.Map, Strings.DischargeHeaderEndId(), Strings.DischargeHeaderEndLabel(), Strings.PipeLayer(), UpAxis * -1d, dischargeHeaderOrigin, headerHalfLengthQ - (Quantity)0.5, headerHalfLengthQ + ScaledOffsetFromHeight(state.Context, 0.3, 10d), ScaledOffsetFromHeight(state.Context, 1.5, 20d));
        DrawBodyWithFlanges(state.Map, state.Context, Strings.DischargeHeaderCapId(), Strings.DischargeHeaderCapLabel(), Strings.DischargeHeaderCapNote(), Strings.DischargeHeaderCapKind(), true, UpAxis, dischargeHeaderOrigin, headerHalfLengthQ - (Quantity)0.5, headerHalfLengthQ + ScaledOffsetFromHeight(state.Context, 1.5, 80d), false);

        // Two end supports sit 0.15 spacing inside the header ends. For example, a half length of
        // 1600 and spacing 1000 give ±1450.
        List<double> supportPositions = new List<double>
        {
            -RoundToTenth(headerHalfLength - 0.15 * spacing),
            RoundToTenth(headerHalfLength - 0.15 * spacing),
        };
        // Moves either the vessel or the upper end support when they would be closer than the
        // clearance.
        double vesselSize = state.Context.GetVariable(Strings.VesselSizeKey());
        double outerUnitX = RoundToTenth((totalCount - 1) * 0.5 * spacing);
        double edgeSupportX = RoundToTenth(headerHalfLength - 0.15 * spacing);
        // The vessel is placed at the positive header end, inset by half its size plus 25.
        double vesselX = RoundToTenth(headerHalfLength - 0.5 * vesselSize - 25d);
        double clearance = 1.05 * state.Amount + 40d;
        double minimumGap = 1.25 * state.Amount + 20d;
        double vesselPosition = vesselX;
        double supportPosition = edgeSupportX;
        // For example, with vessel size 400, half length 1600, Amount 100 and 3 units, vesselX is
        // 1375 and the edge support is 1450. The gap of 75 is below the clearance of 145, so the
        // vessel shifts to 1305, because 1305 - 1000 ≥ 145.
        if (Math.Abs(edgeSupportX - vesselX) < clearance)
        {
            double shiftedX = RoundToTenth(edgeSupportX - clearance);
            if (shiftedX - outerUnitX >= minimumGap)
            {
                vesselPosition = shiftedX;
            }
            else if (vesselX - clearance - outerUnitX >= 1.2 * state.Amount + 40d)
            {
                supportPosition = RoundToTenth(vesselX - clearance);
            }
            else
            {
                supportPosition = RoundToTenth(vesselX + clearance);
            }
        }

        // Four or more units add a middle support. With an even count it goes at 0, which is
        // between units. With an odd count a unit sits at 0, so the support goes at half a
        // spacing.
        if (totalCount >= 4)
        {
            supportPositions.Add(totalCount % 2 == 0 ? 0d : RoundToTenth(0.5 * spacing));
        }

        // One thickness is shared by every support symbol drawn below.
        SymbolState symbolState = default;
        symbolState.Thickness = ScaledOffsetFromHeight(state.Context, 0.08, 6d);
        int supportIndex = 0;
        foreach (double position in supportPositions)
        {
            supportIndex++;
            // Only the upper support at the positive edge takes the adjusted supportPosition. The
            // exact == works because both values come from the same rounded expression. Lower
            // supports keep their list positions.
            DrawFramedSymbol(Strings.UpperSupportId() + supportIndex.ToString(), Strings.UpperSupportLabel() + supportIndex.ToString(), position == edgeSupportX ? supportPosition : position, outletY, upperLevelQ, true, ref state, ref symbolState);
            DrawFramedSymbol(Strings.LowerSupportId() + supportIndex.ToString(), Strings.LowerSupportLabel() + supportIndex.ToString(), position, -inletOffset, levelQ, false, ref state, ref symbolState);
        }

        // The device stands near the negative header end, and the upper gauge just left of centre.
        double deviceX = -RoundToTenth(headerHalfLength - 0.35 * spacing);
        double gaugeX = -RoundToTenth(0.05 * spacing);
        Quantity deviceGapQ = ScaledOffsetFromHeight(state.Context, 0.65, 7d);
        Quantity deviceBaseTopQ = upperLevelQ + deviceGapQ + ScaledOffsetFromHeight(state.Context, 0.35, 15d);
        // The device base, body and cap are stacked along Z from the upper level, each overlapping
        // the one below, and each is tagged with the device tag.
        TagShape(CreateTextAnnotation(state.Map, Strings.DeviceBaseId(), Strings.DeviceBaseLabel(), Strings.BaseLayer(), upperLevelQ, deviceBaseTopQ + (Quantity)0.5, ScaledOffsetFromHeight(state.Context, 0.25, 10d), deviceX, outletY), Strings.DeviceTag());
        TagShape(CreateTextAnnotation(state.Map, Strings.DeviceId(), Strings.DeviceLabel(), Strings.DeviceLayer(), deviceBaseTopQ, deviceBaseTopQ + ScaledOffsetFromHeight(state.Context, 0.7, 35d), ScaledOffsetFromHeight(state.Context, 0.5, 30d), deviceX, outletY), Strings.DeviceTag());
        TagShape(CreateTextAnnotation(state.Map, Strings.DeviceCapId(), Strings.DeviceCapLabel(), Strings.CapLayer(), deviceBaseTopQ + ScaledOffsetFromHeight(state.Context, 0.7, 35d) - (Quantity)0.5, deviceBaseTopQ + ScaledOffsetFromHeight(state.Context, 0.7, 35d) + ScaledOffsetFromHeight(state.Context, 0.2, 10d), ScaledOffsetFromHeight(state.Context, 0.3, 18d), deviceX, outletY), Strings.DeviceTag());
        // The upper gauge extends to the negated outlet offset, and the lower gauge to the inlet
        // offset, at the suction header line.
        DrawBandSymbol(Strings.UpperGaugeId(), Strings.UpperGaugeLabel(), Strings.UpperGaugeNote(), true, gaugeX, outletY, upperLevelQ, outletYQ * (Quantity)(-1d), ref state);
        DrawBandSymbol(Strings.LowerGaugeId(), Strings.LowerGaugeLabel(), Strings.LowerGaugeNote(), false, deviceX, -inletOffset, levelQ, inletOffsetQ, ref state);

        // Reads the same variable as vesselSize; the vessel foot and centre offsets use this copy.
        double vesselWidth = state.Context.GetVariable(Strings.VesselSizeKey());
        double vesselCenterX = vesselPosition;
        Quantity vesselSizeQ = ResolveMeasure(state.Context, Strings.VesselSizeKey());
        Quantity vesselHeightQ = ResolveMeasure(state.Context, Strings.VesselHeightKey());
        Quantity vesselBaseQ = state.FloorLevel + ScaledOffset(state.Context, 0.5, 40d);
        Quantity vesselPipeQ = ScaledOffsetFromHeight(state.Context, 0.9, 10d);
        Quantity vesselBranchGapQ = ScaledOffsetFromHeight(state.Context, 0.65, 7d);
        Quantity vesselFlangeQ = ScaledOffsetFromHeight(state.Context, 0.1, 5d);
        Quantity vesselValveQ = ScaledOffsetFromHeight(state.Context, 0.8, 30d);
        Quantity vesselElbowQ = ScaledOffsetFromHeight(state.Context, 0.4, 20d);
        // The vessel pipe lifts from behind the motor fan in mode 0, or above the riser top in the
        // other modes.
        Quantity vesselLiftBaseQ = mode == 0
            ? couplingLengthQ + motorLengthQ + bodyWidthQ * (Quantity)0.16 + ScaledOffset(state.Context, 0.6, 40d)
            : riserTopQ + ScaledOffset(state.Context, 1d, 60d);
        Quantity vesselLiftTopQ = mode == 0
            ? vesselLiftBaseQ + ScaledOffsetFromHeight(state.Context, 0.65, 15d)
            : outletYQ + ScaledOffsetFromHeight(state.Context, 2.5, 74d);
        // The branch ends just past the discharge line, leaving room for a flange.
        Quantity vesselBranchEndQ = outletYQ + vesselBranchGapQ + ScaledOffsetFromHeight(state.Context, 0.1, 5d);
        // Double twins of the lift values, used for the vessel's Y placement.
        double vesselLiftBase = mode == 0
            ? RoundToTenth(couplingLength + motorLength + 0.16 * bodyWidth + 0.6 * state.Nominal + 40d)
            : RoundToTenth(outletY + 1d * state.Nominal + 60d);
        double vesselLiftTop = mode == 0
            ? RoundToTenth(vesselLiftBase + 0.65 * state.Amount + 15d)
            : RoundToTenth(outletY + 2.5 * state.Amount + 74d);
        double vesselPipe = RoundToTenth(0.9 * state.Amount + 10d);
        // The vessel centre Y lies beyond the lift top by half the pipe, a gap, and half the
        // vessel width.
        double vesselCenterY = RoundToTenth(vesselLiftTop + 0.5 * vesselPipe + 0.4 * state.Amount + 20d + 0.5 * vesselWidth);
        // Z for the elbow, taken from the floor-level double plus offsets for the pad, the base
        // and the Amount-scaled pipe.
        double vesselElbowZ = RoundToTenth(RoundToTenth(floorLevel + 0.5 * state.Nominal + 40d) + 0.1 * vesselWidth + 0.5 * state.Amount + 20d);
        // The valve centre sits at the outlet line plus the branch, flange and half the valve. For
        // example, Amount 100 and outletY -85 give -85 + 72 + 15 + 16 + 55 = 73.
        double vesselValveY = RoundToTenth(outletY + 0.65 * state.Amount + 7d + 0.1 * state.Amount + 5d + 0.1 * state.Amount + 6d + 0.5 * (0.8 * state.Amount + 30d));

        Vector3 vesselBranchOrigin = new Vector3(vesselCenterX, 0d, state.UpperLevel);
        // The vessel branch, flange, valve, outlet flange and pipe are chained along DownVector
        // from the outlet line at the vessel's X.
        TagShape(AddSegmentedPart(state.Map, Strings.VesselBranchId(), Strings.VesselBranchLabel(), Strings.PipeLayer(), DownVector, vesselBranchOrigin, outletYQ, vesselBranchEndQ + (Quantity)0.5, vesselPipeQ), Strings.VesselTag());
        TagShape(AddSegmentedPart(state.Map, Strings.VesselFlangeId(), Strings.VesselFlangeLabel(), Strings.FlangeLayer(), DownVector, vesselBranchOrigin, vesselBranchEndQ, vesselBranchEndQ + vesselFlangeQ, ScaledOffsetFromHeight(state.Context, 1.6, 30d)), Strings.VesselTag());

        Vector3 vesselValveOrigin = new Vector3(vesselCenterX, vesselValveY, state.UpperLevel);
        // Unlike the unit valves, this call passes the vessel tag, the flange diameter and the
        // flange thickness.
        DrawFullSection(state.Map, state.Context, true, Strings.VesselValveId(), Strings.VesselValveLabel(), DownVector, ForwardVector, vesselValveOrigin, upperLevelQ, vesselBranchEndQ + vesselFlangeQ, vesselBranchEndQ + vesselFlangeQ + vesselValveQ, Strings.VesselTag(), ScaledOffsetFromHeight(state.Context, 1.6, 30d), vesselFlangeQ);
        DrawRotorSet(state.Map, state.Context, true, Strings.VesselValveInletId(), Strings.VesselValveEndLabel(), DownVector, vesselValveOrigin, vesselBranchEndQ + vesselFlangeQ, false, ForwardVector, Strings.VesselTag(), ScaledOffsetFromHeight(state.Context, 1.6, 30d), vesselFlangeQ);
        DrawRotorSet(state.Map, state.Context, true, Strings.VesselValveOutletId(), Strings.VesselValveEndLabel(), DownVector, vesselValveOrigin, vesselBranchEndQ + vesselFlangeQ + vesselValveQ, true, ForwardVector, Strings.VesselTag(), ScaledOffsetFromHeight(state.Context, 1.6, 30d), vesselFlangeQ);
        TagShape(AddSegmentedPart(state.Map, Strings.VesselOutletFlangeId(), Strings.VesselOutletFlangeLabel(), Strings.FlangeLayer(), DownVector, vesselBranchOrigin, vesselBranchEndQ + vesselFlangeQ + vesselValveQ, vesselBranchEndQ + vesselFlangeQ * (Quantity)2d + vesselValveQ, ScaledOffsetFromHeight(state.Context, 1.6, 30d)), Strings.VesselTag());
        TagShape(AddSegmentedPart(state.Map, Strings.VesselPipeId(), Strings.VesselPipeLabel(), Strings.PipeLayer(), DownVector, vesselBranchOrigin, vesselBranchEndQ + vesselFlangeQ * (Quantity)2d + vesselValveQ - (Quantity)0.5, vesselLiftTopQ + vesselPipeQ * (Quantity)0.5 + (Quantity)0.5, vesselPipeQ), Strings.VesselTag());
        // A vertical riser runs at the lift top from the vessel base height up to the upper level.
        TagShape(CreateTextAnnotation(state.Map, Strings.VesselRiserId(), Strings.VesselRiserLabel(), Strings.PipeLayer(), vesselBaseQ + vesselSizeQ * (Quantity)0.1 + ScaledOffsetFromHeight(state.Context, 0.5, 20d) - vesselPipeQ * (Quantity)0.5, upperLevelQ + vesselPipeQ * (Quantity)0.5, vesselPipeQ, vesselCenterX, vesselLiftTop), Strings.VesselTag());
        TagShape(AddSegmentedPart(state.Map, Strings.VesselElbowId(), Strings.VesselElbowLabel(), Strings.PipeLayer(), DownVector, new Vector3(vesselCenterX, 0d, vesselElbowZ), vesselLiftTopQ, vesselLiftTopQ + vesselPipeQ * (Quantity)0.5 + vesselElbowQ + (Quantity)0.5, vesselPipeQ), Strings.VesselTag());
        // The vessel is stacked as base, body, top and nozzle, each starting where the previous
        // one ends, with a 0.5 overlap.
        TagShape(CreateTextAnnotation(state.Map, Strings.VesselBaseId(), Strings.VesselBaseLabel(), Strings.VesselLayer(), vesselBaseQ, vesselBaseQ + vesselSizeQ * (Quantity)0.1 + (Quantity)0.5, vesselSizeQ * (Quantity)0.7, vesselCenterX, vesselCenterY), Strings.VesselTag());
        TagShape(CreateTextAnnotation(state.Map, Strings.VesselLayer(), Strings.VesselBodyLabel(), Strings.VesselLayer(), vesselBaseQ + vesselSizeQ * (Quantity)0.1, vesselBaseQ + vesselSizeQ * (Quantity)0.1 + vesselHeightQ, vesselSizeQ, vesselCenterX, vesselCenterY), Strings.VesselTag());
        TagShape(CreateTextAnnotation(state.Map, Strings.VesselTopId(), Strings.VesselTopLabel(), Strings.VesselLayer(), vesselBaseQ + vesselSizeQ * (Quantity)0.1 + vesselHeightQ - (Quantity)0.5, vesselBaseQ + vesselSizeQ * (Quantity)0.22 + vesselHeightQ, vesselSizeQ * (Quantity)0.8, vesselCenterX, vesselCenterY), Strings.VesselTag());
        TagShape(CreateTextAnnotation(state.Map, Strings.VesselNozzleId(), Strings.VesselNozzleLabel(), Strings.BaseLayer(), vesselBaseQ + vesselSizeQ * (Quantity)0.22 + vesselHeightQ - (Quantity)0.5, vesselBaseQ + vesselSizeQ * (Quantity)0.22 + vesselHeightQ + ScaledOffset(state.Context, 0.3, 15d), ScaledOffset(state.Context, 0.2, 10d), vesselCenterX, vesselCenterY), Strings.VesselTag());

        int footIndex = 0;
        // Four feet sit at ±0.3 of the vessel width around its centre, numbered 1 to 4.
        var footCorners = new (int SideX, int SideY)[] { (-1, -1), (1, -1), (1, 1), (-1, 1) };
        foreach ((int sideX, int sideY) in footCorners)
        {
            footIndex++;
            TagShape(AddSizedPart(state.Map, Strings.VesselFootId() + footIndex.ToString(), Strings.VesselFootLabel() + footIndex.ToString(), Strings.BaseLayer(), state.FloorLevel - (Quantity)0.5, vesselBaseQ + (Quantity)0.5, ScaledOffset(state.Context, 0.2, 12d), ScaledOffset(state.Context, 0.2, 12d), RoundToTenth(vesselCenterX + sideX * 0.3 * vesselWidth), RoundToTenth(vesselCenterY + sideY * 0.3 * vesselWidth)), Strings.VesselTag());
        }

        // The pad depth covers the lift, the elbow gap, the vessel width and 50 extra.
        double padDepth = vesselLiftTop - vesselLiftBase + 0.45 * state.Amount + 5d + 0.4 * state.Amount + 20d + vesselWidth + 50d;
        // The pad centre is half the depth past the lift base, including the 0.5 overlap at the
        // start.
        double padCenterY = RoundToTenth(vesselLiftBase - 0.5 + 0.5 * (padDepth + 0.5));
        TagShape(AddSizedPart(state.Map, Strings.VesselPadId(), Strings.VesselPadLabel(), Strings.BaseLayer(), (Quantity)0d, state.FloorLevel, vesselSizeQ + (Quantity)100d, vesselLiftTopQ - vesselLiftBaseQ + ScaledOffsetFromHeight(state.Context, 0.45, 5d) + ScaledOffsetFromHeight(state.Context, 0.4, 20d) + vesselSizeQ + (Quantity)50.5, vesselCenterX, padCenterY), Strings.VesselTag());

        // The slab runs from just before the suction header to behind the motor fan (mode 0) or
        // past the riser (other modes).
        double slabFront = -RoundToTenth(inletOffset + 1d * state.Nominal + 60d);
        double slabBack = mode == 0
            ? RoundToTenth(couplingLength + motorLength + 0.16 * bodyWidth + 0.6 * state.Nominal + 40d)
            : RoundToTenth(outletY + 1d * state.Nominal + 60d);
        Quantity slabDepthQ = mode == 0
            ? inletOffsetQ + ScaledOffset(state.Context, 1d, 60d) + couplingLengthQ + motorLengthQ + bodyWidthQ * (Quantity)0.16 + ScaledOffset(state.Context, 0.6, 40d)
            : inletOffsetQ + ScaledOffset(state.Context, 1d, 60d) + riserTopQ + ScaledOffset(state.Context, 1d, 60d);
        // The accessory sits past the negative header end, separated by a gap scaled from Amount.
        double accessoryWidth = RoundToTenth(0.6 * state.Nominal + 200d);
        double accessoryGap = RoundToTenth(0.3 * state.Amount + 10d + 60d);
        double accessoryX = -RoundToTenth(headerHalfLength + accessoryGap + 0.5 * accessoryWidth);
        // With an accessory the slab extends to the accessory's far edge; either way it has a 40
        // margin on both sides.
        double slabLeft = hasAccessory ? accessoryX - RoundToTenth(0.5 * accessoryWidth) - 40d : -headerHalfLength - 40d;
        double slabRight = headerHalfLength + 40d;
        // The slab centre is the midpoint of its edges. The Quantity width and depth are built
        // from the same terms.
        double slabCenterX = RoundToTenth(0.5 * (slabLeft + slabRight));
        double slabCenterY = RoundToTenth(0.5 * (slabFront + slabBack));
        Quantity slabWidthQ = hasAccessory
            ? headerHalfLengthQ * (Quantity)2d + ScaledOffsetFromHeight(state.Context, 0.3, 70d) + ScaledOffset(state.Context, 0.6, 200d) + (Quantity)80d
            : headerHalfLengthQ * (Quantity)2d + (Quantity)80d;
        // Frame bars ring the slab; the inner slab is two bars smaller on each axis, so the bars
        // fill the edges.
        Quantity frameBarQ = ScaledOffset(state.Context, 0.3, 30d);
        double frameBar = RoundToTenth(0.3 * state.Nominal + 30d);
        AddSizedPart(state.Map, Strings.SlabId(), Strings.SlabLabel(), Strings.BaseLayer(), (Quantity)0d, state.FloorLevel, slabWidthQ - frameBarQ * (Quantity)2d, slabDepthQ - frameBarQ * (Quantity)2d, slabCenterX, slabCenterY);
        AddSizedPart(state.Map, Strings.FrameFrontId(), Strings.FrameFrontLabel(), Strings.FrameLayer(), (Quantity)0d, state.FloorLevel, slabWidthQ, frameBarQ, slabCenterX, RoundToTenth(slabFront + 0.5 * frameBar));
        AddSizedPart(state.Map, Strings.FrameBackId(), Strings.FrameBackLabel(), Strings.FrameLayer(), (Quantity)0d, state.FloorLevel, slabWidthQ, frameBarQ, slabCenterX, RoundToTenth(slabBack - 0.5 * frameBar));
        AddSizedPart(state.Map, Strings.FrameLeftId(), Strings.FrameLeftLabel(), Strings.FrameLayer(), (Quantity)0d, state.FloorLevel, frameBarQ, slabDepthQ - frameBarQ * (Quantity)2d, RoundToTenth(slabLeft + 0.5 * frameBar), slabCenterY);
        AddSizedPart(state.Map, Strings.FrameRightId(), Strings.FrameRightLabel(), Strings.FrameLayer(), (Quantity)0d, state.FloorLevel, frameBarQ, slabDepthQ - frameBarQ * (Quantity)2d, RoundToTenth(slabRight - 0.5 * frameBar), slabCenterY);

        // Four bolts sit at the frame bar midlines at each slab corner.
        int boltIndex = 0;
        var boltCorners = new (int SideX, int SideY)[] { (-1, -1), (1, -1), (1, 1), (-1, 1) };
        foreach ((int sideX, int sideY) in boltCorners)
        {
            boltIndex++;
            double boltX = RoundToTenth(sideX < 0 ? slabLeft + 0.5 * frameBar : slabRight - 0.5 * frameBar);
            double boltY = RoundToTenth(sideY < 0 ? slabFront + 0.5 * frameBar : slabBack - 0.5 * frameBar);
            SectorConfig bolt = AddSegmentedPart(state.Map, Strings.FrameBoltId() + boltIndex.ToString(), Strings.FrameBoltLabel() + boltIndex.ToString() + Strings.FrameBoltSuffix(), Strings.NoneText(), ForwardVector, new Vector3(boltX, boltY, 0d), (Quantity)(-0.5), state.FloorLevel + (Quantity)0.5, ScaledOffset(state.Context, 0.1, 12d));
            // Marks the bolt as void and sets its kind after creation, overriding what
            // AddSegmentedPart set.
            bolt.IsVoid = true;
            bolt.Kind = Strings.NoneText();
        }

        // Only when the accessory flag is set: feet, legs, body, panel and handle, each tagged
        // with the accessory key.
        if (hasAccessory)
        {
            double accessoryY = RoundToTenth(slabBack - 0.5 * accessoryDepth - 30d);
            Quantity accessoryBaseQ = ScaledOffset(state.Context, 1d, 600d);
            Quantity accessoryHeightQ = ResolveMeasure(state.Context, Strings.AccessoryHeightKey());
            Quantity accessoryDepthQ = ResolveMeasure(state.Context, Strings.AccessoryDepthKey());
            Quantity accessoryWidthQ = ScaledOffset(state.Context, 0.6, 200d);
            Quantity legHeightQ = ScaledOffset(state.Context, 0.25, 20d);
            Quantity footSizeQ = ScaledOffset(state.Context, 0.4, 40d);
            int partIndex = 0;
            // Four feet at ±0.4 of the width and ±0.45 of the depth, numbered 1 to 4.
            foreach (double sideX in new[] { -1d, 1d })
            {
                foreach (double sideY in new[] { -1d, 1d })
                {
                    partIndex++;
                    TagShape(AddSizedPart(state.Map, Strings.AccessoryFootId() + partIndex.ToString(), Strings.AccessoryFootLabel() + partIndex.ToString(), Strings.BaseLayer(), state.FloorLevel - (Quantity)0.5, accessoryBaseQ - legHeightQ + (Quantity)0.5, footSizeQ, footSizeQ, RoundToTenth(accessoryX + sideX * 0.4 * accessoryWidth), RoundToTenth(accessoryY + sideY * 0.45 * accessoryDepth)), Strings.AccessoryKey());
                }
            }

            partIndex = 0;
            // Two legs, one per X side, each spanning the depth plus one foot size.
            foreach (double sideX in new[] { -1d, 1d })
            {
                partIndex++;
                TagShape(AddSizedPart(state.Map, Strings.AccessoryLegId() + partIndex.ToString(), Strings.AccessoryLegLabel() + partIndex.ToString(), Strings.BaseLayer(), accessoryBaseQ - legHeightQ, accessoryBaseQ, footSizeQ, accessoryDepthQ * (Quantity)0.9 + footSizeQ, RoundToTenth(accessoryX + sideX * 0.4 * accessoryWidth), accessoryY), Strings.AccessoryKey());
            }

            TagShape(AddSizedPart(state.Map, Strings.AccessoryBodyId(), Strings.AccessoryBodyLabel(), Strings.DeviceLayer(), accessoryBaseQ, accessoryBaseQ + accessoryHeightQ, accessoryWidthQ, accessoryDepthQ, accessoryX, accessoryY), Strings.AccessoryKey());
            // The double twin of ScaledOffset(0.04, 3) places the panel flush against the body's
            // negative X face, with a 0.3 overlap.
            double panelDepth = 0.04 * state.Nominal + 3d;
            TagShape(AddSizedPart(state.Map, Strings.AccessoryPanelId(), Strings.AccessoryPanelLabel(), Strings.DeviceLayer(), accessoryBaseQ + ScaledOffset(state.Context, 0.1, 20d), accessoryBaseQ + accessoryHeightQ - ScaledOffset(state.Context, 0.1, 20d), ScaledOffset(state.Context, 0.04, 3d), accessoryDepthQ * (Quantity)0.92, RoundToTenth(accessoryX - 0.5 * accessoryWidth - 0.5 * panelDepth + 0.3), accessoryY), Strings.AccessoryKey());
            // The handle sits outside the panel at mid-height, toward the front of the body.
            TagShape(AddSizedPart(state.Map, Strings.AccessoryHandleId(), Strings.AccessoryHandleLabel(), Strings.BaseLayer(), accessoryBaseQ + accessoryHeightQ * (Quantity)0.45, accessoryBaseQ + accessoryHeightQ * (Quantity)0.55, ScaledOffset(state.Context, 0.2, 15d), ScaledOffset(state.Context, 0.1, 10d), RoundToTenth(accessoryX - 0.5 * accessoryWidth - panelDepth - 0.5 * (0.2 * state.Nominal + 15d) + 0.6), RoundToTenth(accessoryY - 0.35 * accessoryDepth)), Strings.AccessoryKey());
        }

        // The caption joins the resolved unit count, the mode name and the reserve choice.
        UnitCatalog unit = new UnitCatalog();
        unit.Prefix = Strings.UnitPrefix();
        unit.Symbol = Strings.UnitSymbol();
        unit.Caption = unitCount.ToString() + Strings.UnitCaptionPumps() + ModeNames[mode] + (hasReserve ? Strings.UnitCaptionWithReserve() : Strings.UnitCaptionWithoutReserve()) + Strings.UnitCaptionEnd();
        state.Map.Units.Add(unit);
        state.Map.Tags.Add(Strings.DiagramNote());
        // Adds a note only when the resolved count differs from the requested one; the literal 6
        // is written into that note between the two counts.
        if (Math.Abs(requestedCount - unitCount) > 1e-09)
        {
            state.Map.Tags.Add(string.Concat(
                Strings.CountLimitedStart(),
                unitCount.ToString(),
                Strings.CountLimitedMiddle(),
                6.ToString(),
                Strings.CountLimitedRequested(),
                requestedCount.ToString(Strings.CountFormat(), InvariantCulture),
                Strings.CountLimitedEnd()));
        }

        // ResolveAmount is called again here, and a note is added when it exceeds the context
        // value.
        if (ResolveAmount(state.Context) > state.Context.Value + 1e-09)
        {
            state.Map.Tags.Add(Strings.AmountLimitedStart() + ResolveAmount(state.Context).ToString(Strings.SizeFormat(), InvariantCulture) + Strings.AmountLimitedMiddle() + state.Context.Value.ToString(Strings.SizeFormat(), InvariantCulture) + Strings.AmountLimitedEnd());
        }

        // Status tags close the chart; the same map object held in the state is returned.
        AppendStatusTags(state.Map, Strings.StatusStart() + ModeNames[mode] + Strings.StatusCount() + unitCount.ToString() + (hasReserve ? Strings.StatusReserve() : Strings.NoneText()) + Strings.StatusEnd());
        return state.Map;
    }
}
