/*
 * Builds ChartSettings layouts from an EvaluationContext by reading measures and variables from
 * the context and adding shapes, annotations, markers and tags to a fresh chart through shared
 * helpers. RegisterBuilders2 attaches four of these builders as Resolver delegates on
 * ComponentType entries found by group, so each runs only when its component is resolved. Every
 * builder follows the same order: create the chart, add the entry pair and any annotations, place
 * geometry from the measured sizes, then add the end marker and tags. BuildFrame and
 * BuildRoofLayout keep their chart, context and sizes in a struct that they pass by ref to
 * DrawPairedLabels or DrawLabelGroup, so those fields must be filled before those calls.
 */
namespace Charting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Geometry;
    using Strings = global::Resources.Strings;

    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Fills a PairedLabelState so that the two DrawPairedLabels calls can read Context, Chart,
        /// Depth and WallThickness from one ref argument. The method then takes one of two
        /// branches. If the context's Code matches the Tv resource string, parts are stacked along
        /// ForwardVector. Any other code gives a body centred along UpAxis that rests on two
        /// supports. Both branches finish by adding the same two tags.
        /// </summary>
        private static ChartSettings BuildFrame(EvaluationContext context)
        {
            PairedLabelState scope = default(PairedLabelState);
            scope.Context = context;
            scope.Chart = new ChartSettings();
            AddEntryPair(scope.Chart, Strings.bSP(), Strings.bSp(), false);
            AddAnnotation(scope.Chart, Strings.tO(), Strings.Cdi(), Strings.bSr(), 50);
            AddAnnotation(scope.Chart, Strings.BPU(), Strings.CdJ(), Strings.bgL(), 60);
            AddAnnotation(scope.Chart, Strings.bIR(), Strings.bSQ(), Strings.bSq(), 60);
            AddAnnotation(scope.Chart, Strings.bwp(), Strings.Cdj(), Strings.brj(), 30);
            AddAnnotation(scope.Chart, Strings.ZZ(), Strings.CdK(), Strings.Cdk(), 40);
            // width, length and Depth are Quantities that set the extents of the parts. The
            // doubles read from the evaluation below only scale offsets and diameters.
            Quantity width = ResolveMeasure(scope.Context, Strings.bAw());
            Quantity length = ResolveMeasure(scope.Context, Strings.baH());
            scope.Depth = ResolveMeasure(scope.Context, Strings.bCl());
            double size = scope.Context.Value;
            double baseHeight = scope.Context.GetVariable(Strings.bJC());
            scope.WallThickness = scope.Context.GetVariable(Strings.BNp());
            // Evaluates the item found under the context's Name again, at the same size and Code,
            // and passes the result through PropagateSize. The width and length variables of that
            // evaluation drive the proportional factors in both branches, such as 0.8 and 0.32.
            EvaluationContext evaluated = PropagateSize(scope.Context, CreateEvaluation(FindItemByName(scope.Context.Name), size, scope.Context.Code, null, null, 0.0));
            double evaluatedWidth = evaluated.GetVariable(Strings.bAw());
            double evaluatedLength = evaluated.GetVariable(Strings.baH());
            scope.Adjusted = ComputeAdjusted(size);
            // lowerStep and upperStep are the lengths of the two narrowing stages at the end of
            // the body. In each branch these stages follow the body in the same order: lowerStep
            // at 0.88 width, then upperStep at 0.55 width.
            Quantity lowerStep = ScaledOffset(scope.Context, 0.4, 14.0);
            Quantity upperStep = ScaledOffset(scope.Context, 0.3, 10.0);
            if (scope.Context.Code == Strings.Tv())
            {
                AddPlaneItem(scope.Chart, Strings.Bnh(), Strings.CdL(), Strings.tO(), ForwardVector, (Quantity)0.0, (Quantity)baseHeight, Quantity.FromNumber(RoundToTenth(0.8 * evaluatedWidth)), null);
                // Places three parts on a circle of radius 0.32·evaluatedWidth, spaced 120° apart:
                // 0.16 = 0.32·cos 60° and 0.277 ≈ 0.32·sin 60°. With evaluatedWidth 100 the
                // offsets are (32, 0), (−16, 27.7) and (−16, −27.7).
                foreach ((string name, double offsetX, double offsetY) in new (string, double, double)[]
                {
                    (Strings.Cdl(),
                    0.32 * evaluatedWidth,
                    0.0),
                    (Strings.CdM(),
                    -0.16 * evaluatedWidth,
                    0.277 * evaluatedWidth),
                    (Strings.Cdm(),
                    -0.16 * evaluatedWidth,
                    -0.277 * evaluatedWidth)
                })
                {
                    AddSizedPart(scope.Chart, name, Strings.CdN(), Strings.tO(), (Quantity)0.0, (Quantity)6.0, ScaledOffset(scope.Context, 0.6, 30.0), ScaledOffset(scope.Context, 0.6, 30.0), offsetX, offsetY);
                }
                // The pieces along ForwardVector lie end to end. A 0.9-width piece runs from
                // baseHeight to baseHeight+upperStep. The full-width body then runs on to
                // length+baseHeight.
                AddPlaneItem(scope.Chart, Strings.Cdn(), Strings.CdO(), Strings.bai(), ForwardVector, (Quantity)baseHeight, (Quantity)baseHeight + upperStep, width * (Quantity)0.9, null);
                AddPlaneItem(scope.Chart, Strings.bai(), Strings.bBX(), Strings.bai(), ForwardVector, (Quantity)baseHeight + upperStep, length + (Quantity)baseHeight, width, null);
                // Two bands 8 units thick (±4), slightly wider than the body (1.012), are centred
                // at 20% and 80% of length above baseHeight. With length 1000 and baseHeight 50
                // they span 246–254 and 846–854.
                AddPlaneItem(scope.Chart, Strings.Cdo(), Strings.CdP(), Strings.bIR(), ForwardVector, (Quantity)baseHeight + length * (Quantity)0.2 - (Quantity)4.0, (Quantity)baseHeight + length * (Quantity)0.2 + (Quantity)4.0, width * (Quantity)1.012, null);
                AddPlaneItem(scope.Chart, Strings.Cdp(), Strings.CdQ(), Strings.bIR(), ForwardVector, (Quantity)baseHeight + length * (Quantity)0.8 - (Quantity)4.0, (Quantity)baseHeight + length * (Quantity)0.8 + (Quantity)4.0, width * (Quantity)1.012, null);
                AddPlaneItem(scope.Chart, Strings.Cdq(), Strings.CdR(), Strings.bai(), ForwardVector, length + (Quantity)baseHeight, length + (Quantity)baseHeight + lowerStep, width * (Quantity)0.88, null);
                AddPlaneItem(scope.Chart, Strings.Cdr(), Strings.CdS(), Strings.bai(), ForwardVector, length + (Quantity)baseHeight + lowerStep, length + (Quantity)baseHeight + lowerStep + upperStep, width * (Quantity)0.55, null);
                // top is where the last stage ends. The two ZZ-layer parts start 2 units below the
                // start of that stage, so they overlap the stack. The second part begins exactly
                // where the first one ends.
                Quantity top = length + (Quantity)baseHeight + lowerStep + upperStep;
                AddSegmentedPart(scope.Chart, Strings.Cds(), Strings.CdT(), Strings.ZZ(), ForwardVector, new Vector3(RoundToTenth(0.18 * evaluatedWidth), 0.0, 0.0), top - upperStep - (Quantity)2.0, top + ScaledOffset(scope.Context, 1.2, 40.0), ScaledOffset(scope.Context, 0.9, 16.0));
                AddSegmentedPart(scope.Chart, Strings.Cdt(), Strings.CdU(), Strings.ZZ(), ForwardVector, new Vector3(RoundToTenth(0.18 * evaluatedWidth), 0.0, 0.0), top + ScaledOffset(scope.Context, 1.2, 40.0), top + ScaledOffset(scope.Context, 1.5, 48.0), ScaledOffset(scope.Context, 1.1, 20.0));
                // This part mirrors the first ZZ part on the opposite side of the x axis (−0.18
                // instead of +0.18) and is shorter.
                AddSegmentedPart(scope.Chart, Strings.aVG(), Strings.Cdu(), Strings.tO(), ForwardVector, new Vector3(RoundToTenth(-0.18 * evaluatedWidth), 0.0, 0.0), top - upperStep - (Quantity)2.0, top + ScaledOffset(scope.Context, 0.6, 20.0), ScaledOffset(scope.Context, 0.5, 12.0));
                // Sits at 30% of evaluatedLength above baseHeight. The two parts along −DownVector
                // meet end to end at width/2 + ScaledOffset(1.0, 30). The first starts 5 units
                // inside the body's half width so it joins the wall.
                Vector3 hubCenter = new Vector3(0.0, 0.0, RoundToTenth(baseHeight + 0.3 * evaluatedLength));
                AddSegmentedPart(scope.Chart, Strings.bJl(), Strings.CdV(), Strings.bwp(), DownVector * -1.0, hubCenter, width / (Quantity)2.0 - (Quantity)5.0, width / (Quantity)2.0 + ScaledOffset(scope.Context, 1.0, 30.0), Quantity.FromNumber(RoundToTenth(0.25 * evaluatedWidth)));
                AddSegmentedPart(scope.Chart, Strings.Cdv(), Strings.CdW(), Strings.tO(), DownVector * -1.0, hubCenter, width / (Quantity)2.0 + ScaledOffset(scope.Context, 1.0, 30.0), width / (Quantity)2.0 + ScaledOffset(scope.Context, 1.3, 40.0), Quantity.FromNumber(RoundToTenth(0.08 * evaluatedWidth)));
                // The label pairs sit at 15% and 85% of the length and point in opposite x
                // directions. Each radial range starts WallThickness inside the outer face and
                // ends Depth beyond it.
                DrawPairedLabels(Strings.Ij(), Strings.Cdd(), Strings.aVe(), new Vector3(0.0, 0.0, RoundToTenth(baseHeight + 0.15 * evaluatedLength)), new Vector3(-1.0, 0.0, 0.0), width / (Quantity)2.0 - (Quantity)scope.WallThickness, width / (Quantity)2.0 + scope.Depth, ref scope);
                DrawPairedLabels(Strings.akw(), Strings.Cde(), Strings.Ty(), new Vector3(0.0, 0.0, RoundToTenth(baseHeight + 0.85 * evaluatedLength)), new Vector3(1.0, 0.0, 0.0), width / (Quantity)2.0 - (Quantity)scope.WallThickness, width / (Quantity)2.0 + scope.Depth, ref scope);
            }
            else
            {
                // The body lies along UpAxis at height baseHeight + evaluatedWidth/2, so its
                // lowest face is roughly at baseHeight. For example, baseHeight 50 and
                // evaluatedWidth 200 give centerHeight 150.
                double centerHeight = RoundToTenth(baseHeight + 0.5 * evaluatedWidth);
                Vector3 center = new Vector3(0.0, 0.0, centerHeight);
                AddSegmentedPart(scope.Chart, Strings.bai(), Strings.bBX(), Strings.bai(), UpAxis, center, -length / (Quantity)2.0, length / (Quantity)2.0, width);
                // The stages are built in mirrored pairs. Two use UpAxis·−1 and two use UpAxis,
                // over the same ranges from length/2 outward, so both ends of the body get the
                // 0.88 and 0.55 stages.
                AddSegmentedPart(scope.Chart, Strings.Cdw(), Strings.CdX(), Strings.bai(), UpAxis * -1.0, center, length / (Quantity)2.0, length / (Quantity)2.0 + lowerStep, width * (Quantity)0.88);
                AddSegmentedPart(scope.Chart, Strings.Cdx(), Strings.CdY(), Strings.bai(), UpAxis * -1.0, center, length / (Quantity)2.0 + lowerStep, length / (Quantity)2.0 + lowerStep + upperStep, width * (Quantity)0.55);
                AddSegmentedPart(scope.Chart, Strings.Cdy(), Strings.CdZ(), Strings.bai(), UpAxis, center, length / (Quantity)2.0, length / (Quantity)2.0 + lowerStep, width * (Quantity)0.88);
                AddSegmentedPart(scope.Chart, Strings.Cdz(), Strings.CEA(), Strings.bai(), UpAxis, center, length / (Quantity)2.0 + lowerStep, length / (Quantity)2.0 + lowerStep + upperStep, width * (Quantity)0.55);
                // index is incremented before it is used, so the support names get the suffixes 1
                // and 2 and never 0.
                int index = 0;
                foreach (double offset in new double[] { -0.3 * evaluatedLength, 0.3 * evaluatedLength })
                {
                    index++;
                    // rise is the support height: centerHeight + 0.15·evaluatedWidth − width/2,
                    // which is the body's underside plus a small overlap. With centerHeight 150,
                    // evaluatedWidth 200 and width 200 this is about 150 + 30 − 100 = 80.
                    Quantity rise = -(width / (Quantity)2.0) + (Quantity)(centerHeight + RoundToTenth(0.15 * evaluatedWidth));
                    SectorConfig support = CreateShape(Strings.bJf() + index.ToString(), Strings.CEa(), Strings.aTH(), Strings.tO(), new double[3] { RoundToTenth(offset), 0.0, 0.0 }, null, new (string, double)[]
                    {
                        (Strings.BNQ(), RoundToTenth(0.12 * evaluatedWidth + 20.0)),
                        (Strings.BOk(), RoundToTenth(0.7 * evaluatedWidth)),
                        (Strings.BNP(), rise.Value)
                    });
                    // Sets the support's range to 0..rise, which matches the rise.Value passed as
                    // its height parameter.
                    ResultWriter.SetRangeValues(support, (Quantity)0.0, rise);
                    scope.Chart.Sectors.Add(support);
                    // Each support has three more parts at its offset: a pad from 0 to 8 at ground
                    // level, a cap from rise−8 to rise, and an 8-unit band (offset ±4) around the
                    // body at 1.012 width.
                    AddSizedPart(scope.Chart, Strings.CEB() + index.ToString(), Strings.CEb() + index.ToString(), Strings.tO(), (Quantity)0.0, (Quantity)8.0, Quantity.FromNumber(RoundToTenth(0.12 * evaluatedWidth + 50.0)), Quantity.FromNumber(RoundToTenth(0.75 * evaluatedWidth)), offset, 0.0);
                    AddSizedPart(scope.Chart, Strings.CEC() + index.ToString(), Strings.CEc() + index.ToString(), Strings.tO(), rise - (Quantity)8.0, rise, Quantity.FromNumber(RoundToTenth(0.12 * evaluatedWidth + 30.0)), width * (Quantity)0.72, offset, 0.0);
                    AddSegmentedPart(scope.Chart, Strings.bJe() + index.ToString(), Strings.bJF() + index.ToString(), Strings.bIR(), UpAxis, center, (Quantity)RoundToTenth(offset - 4.0), (Quantity)RoundToTenth(offset + 4.0), width * (Quantity)1.012);
                }
                {
                    // This second hub group moves 5% of evaluatedLength toward negative x. Its
                    // vertical ranges add centerHeight to the half width because the body is
                    // raised in this branch.
                    Vector3 sideCenter = new Vector3(RoundToTenth(-0.05 * evaluatedLength), 0.0, centerHeight);
                    AddSegmentedPart(scope.Chart, Strings.bJl(), Strings.CdV(), Strings.bwp(), DownVector * -1.0, sideCenter, width / (Quantity)2.0 - (Quantity)5.0, width / (Quantity)2.0 + ScaledOffset(scope.Context, 1.0, 30.0), Quantity.FromNumber(RoundToTenth(0.25 * evaluatedWidth)));
                    AddSegmentedPart(scope.Chart, Strings.Cdv(), Strings.CdW(), Strings.tO(), DownVector * -1.0, sideCenter, width / (Quantity)2.0 + ScaledOffset(scope.Context, 1.0, 30.0), width / (Quantity)2.0 + ScaledOffset(scope.Context, 1.3, 40.0), Quantity.FromNumber(RoundToTenth(0.08 * evaluatedWidth)));
                    // These ranges use size directly (1.2·size+40, 1.5·size+48) rather than
                    // ScaledOffset. The second part starts where the first ends.
                    AddSegmentedPart(scope.Chart, Strings.Cds(), Strings.CdT(), Strings.ZZ(), ForwardVector, new Vector3(RoundToTenth(-0.3 * evaluatedLength + 0.12 * evaluatedWidth + 60.0), 0.0, 0.0), width / (Quantity)2.0 + (Quantity)(centerHeight - 5.0), width / (Quantity)2.0 + (Quantity)(centerHeight + RoundToTenth(1.2 * size + 40.0)), ScaledOffset(scope.Context, 0.9, 16.0));
                    AddSegmentedPart(scope.Chart, Strings.Cdt(), Strings.CdU(), Strings.ZZ(), ForwardVector, new Vector3(RoundToTenth(-0.3 * evaluatedLength + 0.12 * evaluatedWidth + 60.0), 0.0, 0.0), width / (Quantity)2.0 + (Quantity)(centerHeight + RoundToTenth(1.2 * size + 40.0)), width / (Quantity)2.0 + (Quantity)(centerHeight + RoundToTenth(1.5 * size + 48.0)), ScaledOffset(scope.Context, 1.1, 20.0));
                    // The first label pair points along −x from the end face of the outer stage
                    // (length/2+lowerStep+upperStep), starting WallThickness inside it. The second
                    // points up along +z at x = 0.3·evaluatedLength, raised by centerHeight.
                    DrawPairedLabels(Strings.Ij(), Strings.Cdd(), Strings.aVe(), new Vector3(0.0, 0.0, RoundToTenth(centerHeight - 0.3 * evaluatedWidth)), new Vector3(-1.0, 0.0, 0.0), length / (Quantity)2.0 + lowerStep + upperStep - (Quantity)scope.WallThickness, length / (Quantity)2.0 + lowerStep + upperStep + scope.Depth, ref scope);
                    DrawPairedLabels(Strings.akw(), Strings.Cde(), Strings.Ty(), new Vector3(RoundToTenth(0.3 * evaluatedLength), 0.0, 0.0), new Vector3(0.0, 0.0, 1.0), width / (Quantity)2.0 - (Quantity)scope.WallThickness + (Quantity)centerHeight, width / (Quantity)2.0 + scope.Depth + (Quantity)centerHeight, ref scope);
                }
            }
            scope.Chart.Tags.Add(Strings.CED());
            scope.Chart.Tags.Add(Strings.CEd());
            return scope.Chart;
        }

        /// <summary>
        /// Adds a solid described by a profile of four points: (0,0), (radius,0), (radius,top) and
        /// (0,top), a rectangle in radius-height space. Ratio and FullCircle are set to 0 and 360.
        /// The blades in BuildTopLayout set the same two fields to blade·45 ∓ 4. The sector is
        /// returned after it has been added, so callers can still change it.
        /// </summary>
        private static SectorConfig AddCylinder(ChartSettings chart, string name, string label, string layer, double elevation, double diameter, double height)
        {
            SectorConfig sector = CreateShape(name, label + Strings.bJN(), Strings.BnM(), layer, new double[3] { 0.0, 0.0, RoundToTenth(elevation) }, null, Array.Empty<(string, double)>());
            double radius = RoundToTenth(diameter / 2.0);
            double top = RoundToTenth(height);
            DataNode outline = new DataNode();
            List<double[]> samples = new List<double[]>();
            samples.Add(new double[2]);
            samples.Add(new double[2] { radius, 0.0 });
            samples.Add(new double[2] { radius, top });
            samples.Add(new double[2] { 0.0, top });
            outline.Samples = samples;
            sector.Outer = outline;
            sector.Ratio = 0.0;
            sector.FullCircle = 360.0;
            chart.Sectors.Add(sector);
            return sector;
        }

        /// <summary>
        /// Finds the first ComponentType in each of four groups through FindFirstByGroup, sharing
        /// one GroupEntries scope by ref. Each found entry's Resolver is set to a builder from this
        /// file, converted from a method group.
        /// </summary>
        private static void RegisterBuilders2(List<ComponentType> items)
        {
            GroupEntries scope = default(GroupEntries);
            scope.Items = items;
            FindFirstByGroup(Strings.abx(), ref scope).Resolver = BuildBaseLayout;
            FindFirstByGroup(Strings.BVh(), ref scope).Resolver = BuildSideLayout;
            FindFirstByGroup(Strings.CEE(), ref scope).Resolver = BuildTopLayout;
            FindFirstByGroup(Strings.CEe(), ref scope).Resolver = BuildRoofLayout;
        }

        /// <summary>
        /// The base layout reads width, depth, height and length with ReadValue. The wall thickness
        /// comes from a context variable, and size is context.Value.
        /// </summary>
        private static ChartSettings BuildBaseLayout(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddEntryPair(chart, Strings.bin(), Strings.biO(), false);
            AddAnnotation(chart, Strings.BGu(), Strings.CEF(), Strings.biP(), 40);
            Quantity width = ReadValue(context, Strings.asr());
            Quantity depth = ReadValue(context, Strings.BNQ());
            Quantity height = ReadValue(context, Strings.BNP());
            Quantity length = ReadValue(context, Strings.baR());
            double wall = context.GetVariable(Strings.BNp());
            double size = context.Value;
            // Example: size 100 and wall 5 give outerSize 110. The same size gives spacing 2000,
            // so the two repeated pairs below sit at offsets ±700.
            double outerSize = RoundToTenth(size + 2.0 * wall);
            double spacing = RoundToTenth(10.0 * size + 1000.0);
            AddSpline(chart, Strings.bai(), Strings.ads(), Strings.bai(), (Quantity)0.0, height, width, depth, 0.0, 0.0);
            // The inner void is offset by wall on each side and starts at wall. It ends 0.01 above
            // height so it cuts through the top face rather than stopping flush with it. IsVoid is
            // set on the spline that AddSpline returns.
            AddSpline(chart, Strings.bhr(), Strings.CEf(), Strings.q(), (Quantity)wall, height + (Quantity)0.01, width - (Quantity)(2.0 * wall), depth - (Quantity)(2.0 * wall), 0.0, 0.0).IsVoid = true;
            // Two ledges run across the full width: a top rim from height−wall to height that is
            // 20 deeper, and a lower band from height−6·wall to height−5·wall that is 10 deeper.
            AddSpline(chart, Strings.CEG(), Strings.CEg(), Strings.bai(), height - (Quantity)wall, height, width, depth + (Quantity)20.0, 0.0, 0.0);
            AddSpline(chart, Strings.CEH(), Strings.CEh(), Strings.bai(), height - (Quantity)(6.0 * wall), height - (Quantity)(5.0 * wall), width, depth + (Quantity)10.0, 0.0, 0.0);
            int index = 0;
            foreach (double offset in new double[] { -0.35 * spacing, 0.35 * spacing })
            {
                index++;
                // Each offset gets a foot that reaches 4 below the base (−4..0) and a 4-unit band
                // centred on height.
                AddSpline(chart, Strings.biq() + index.ToString(), Strings.biR() + index.ToString() + Strings.CEI(), Strings.BGu(), (Quantity)(-4.0), (Quantity)0.0, Quantity.FromNumber(RoundToTenth(0.1 * size + 25.0)), depth + (Quantity)8.0, RoundToTenth(offset), 0.0);
                AddSpline(chart, Strings.CEi() + index.ToString(), Strings.CEJ() + index.ToString() + Strings.CEj(), Strings.BGu(), height - (Quantity)2.0, height + (Quantity)2.0, Quantity.FromNumber(RoundToTenth(0.06 * size + 15.0)), depth + (Quantity)4.0, RoundToTenth(offset), 0.0);
            }
            // The items along −ForwardVector start at −halfWall, so they overlap the base by half
            // a wall. The simple item runs from −(wall+0.01) to length+0.01, so it extends a
            // little past both ends of the tube.
            Quantity halfWall = (Quantity)(0.5 * wall);
            AddPlaneItem(chart, Strings.bis(), Strings.CEK(), Strings.bai(), ForwardVector * -1.0, -halfWall, Quantity.FromNumber(RoundToTenth(0.15 * size + 6.0)), Quantity.FromNumber(RoundToTenth(outerSize * 1.25)), null);
            AddPlaneItem(chart, Strings.Ty(), Strings.CEk(), Strings.bai(), ForwardVector * -1.0, -halfWall, length, Quantity.FromNumber(outerSize), null);
            AddPlaneItem(chart, Strings.biU(), Strings.CEL(), Strings.bai(), ForwardVector * -1.0, length * (Quantity)0.5 - (Quantity)2.0, length * (Quantity)0.5 + (Quantity)2.0, Quantity.FromNumber(RoundToTenth(outerSize * 1.06)), null);
            AddPlaneItem(chart, Strings.biV(), Strings.CEl(), Strings.bai(), ForwardVector * -1.0, length - Quantity.FromNumber(RoundToTenth(0.1 * size + 4.0)), length, Quantity.FromNumber(RoundToTenth(outerSize * 1.04)), null);
            AddSimpleItem(chart, Strings.bEQ(), Strings.CEM(), ForwardVector * -1.0, (Quantity)(-(wall + 0.01)), length + (Quantity)0.01, Quantity.FromNumber(size));
            // Marks the far end at z = −length with direction −z, carrying length as its value.
            chart.Series.Add(CreateMarker(Strings.bcq(), Strings.Ty(), new Vector3(0.0, 0.0, -length.Value), new Vector3(0.0, 0.0, -1.0), length));
            chart.Tags.Add(Strings.CEm());
            chart.Tags.Add(Strings.CEN());
            return chart;
        }

        /// <summary>
        /// The side layout has a cover plate at 0, a box sunk to −pitDepth with a void inside it, a
        /// shaft with collars along −ForwardVector, and four bolts on the cover. Here the wall is
        /// derived from size (0.03·size+2) instead of being read from the context.
        /// </summary>
        private static ChartSettings BuildSideLayout(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddEntryPair(chart, Strings.CEn(), Strings.CEO(), false);
            AddAnnotation(chart, Strings.tO(), Strings.CEo(), Strings.CDo(), 60);
            double size = context.Value;
            double pitLength = context.GetVariable(Strings.CEP());
            double pitDepth = context.GetVariable(Strings.CEp());
            double pitWidth = context.GetVariable(Strings.CEQ());
            double wall = RoundToTenth(0.03 * size + 2.0);
            double coverDiameter = context.GetVariable(Strings.CEq());
            Quantity coverSize = ResolveMeasure(context, Strings.CEq());
            Quantity shaftSize = ResolveMeasure(context, Strings.CEQ());
            Quantity shaftLength = ResolveMeasure(context, Strings.CER());
            Quantity shaftStart = ResolveMeasure(context, Strings.CEp());
            Quantity coverThickness = ScaledOffset(context, 0.03, 2.0);
            AddPlaneItem(chart, Strings.Bnv(), Strings.CEr(), Strings.bai(), ForwardVector, (Quantity)0.0, coverThickness, coverSize, null);
            // The box starts at −pitDepth and is pitDepth+0.5 tall, so it rises 0.5 above zero.
            // The void starts 0.01 lower and is wall+0.02 taller, so it passes through both faces
            // of the box. The void is 0.95·size wide and its length is pitLength minus two walls.
            chart.Sectors.Add(CreateShape(Strings.bNY(), Strings.CES(), Strings.Bnl(), Strings.bai(), new double[3] { 0.0, 0.0, 0.0 - pitDepth }, null, new (string, double)[] { (Strings.BUJ(), pitWidth), (Strings.BUj(), pitLength), (Strings.BNP(), pitDepth + 0.5) }));
            chart.Sectors.Add(MarkAsVoid(CreateShape(Strings.CEs(), Strings.CET(), Strings.Bnl(), Strings.q(), new double[3] { 0.0, 0.0, 0.0 - pitDepth - 0.01 }, null, new (string, double)[] { (Strings.BUJ(), RoundToTenth(size * 0.95)), (Strings.BUj(), RoundToTenth(pitLength - 2.0 * wall)), (Strings.BNP(), pitDepth + wall + 0.02) })));
            // The shaft starts 1 unit past pitDepth and ends at shaftStart+shaftLength. The
            // collars that follow sit at shaftStart, and the bands at 40% and 70% of shaftLength
            // are 1.035 times as wide.
            AddPlaneItem(chart, Strings.bEt(), Strings.CEt(), Strings.bai(), ForwardVector * -1.0, Quantity.FromNumber(pitDepth - 1.0), shaftStart + shaftLength, shaftSize, null);
            AddPlaneItem(chart, Strings.CEU(), Strings.CEu(), Strings.bai(), ForwardVector * -1.0, shaftStart, shaftStart + ScaledOffset(context, 0.06, 3.0), shaftSize * (Quantity)1.1, null);
            AddPlaneItem(chart, Strings.CEV(), Strings.CEv(), Strings.bai(), ForwardVector * -1.0, shaftStart + shaftLength * (Quantity)0.4 - ScaledOffset(context, 0.015, 1.0), shaftStart + shaftLength * (Quantity)0.4 + ScaledOffset(context, 0.015, 1.0), shaftSize * (Quantity)1.035, null);
            AddPlaneItem(chart, Strings.CEW(), Strings.CEw(), Strings.bai(), ForwardVector * -1.0, shaftStart + shaftLength * (Quantity)0.7 - ScaledOffset(context, 0.015, 1.0), shaftStart + shaftLength * (Quantity)0.7 + ScaledOffset(context, 0.015, 1.0), shaftSize * (Quantity)1.035, null);
            // This runs from 0.01 before pitDepth to 0.01 past the shaft end, so it passes through
            // both ends.
            AddSimpleItem(chart, Strings.bEQ(), Strings.CEX(), ForwardVector * -1.0, Quantity.FromNumber(pitDepth - 0.01), shaftStart + shaftLength + (Quantity)0.01, BuildAmount(context) * (Quantity)0.95);
            for (int boltIndex = 0; boltIndex < 4; boltIndex++)
            {
                // The four bolts sit at π/4 + k·π/2, which is 45°, 135°, 225° and 315°, on a
                // radius of 0.42·coverDiameter. With coverDiameter 200 the radius is 84 and the
                // first bolt is at about (59.4, 59.4).
                double angle = 0.7853981633974483 + (double)boltIndex * Math.PI / 2.0;
                double boltRadius = RoundToTenth(0.42 * coverDiameter);
                // Each bolt starts 0.5 below the top of the cover, so it overlaps the plate.
                AddSegmentedPart(chart, Strings.bgs() + (boltIndex + 1).ToString(), Strings.CEx() + (boltIndex + 1).ToString(), Strings.tO(), ForwardVector, new Vector3(RoundToTenth(boltRadius * Math.Cos(angle)), RoundToTenth(boltRadius * Math.Sin(angle)), 0.0), coverThickness - (Quantity)0.5, coverThickness + ScaledOffset(context, 0.03, 2.5), ScaledOffset(context, 0.06, 6.0));
            }
            Quantity shaftEnd = shaftStart + shaftLength;
            chart.Series.Add(CreateMarker(Strings.bcq(), Strings.Ty(), new Vector3(0.0, 0.0, -shaftEnd.Value), new Vector3(0.0, 0.0, -1.0), shaftEnd));
            chart.Tags.Add(Strings.CEY());
            AppendStatusTags(chart, Strings.bbo());
            return chart;
        }

        /// <summary>
        /// The top layout has a plate and a lip, a dome made by revolving an arc profile, two rings
        /// and a cap on the dome, eight void blades, and a shaft with collars below.
        /// </summary>
        private static ChartSettings BuildTopLayout(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddEntryPair(chart, Strings.CEy(), Strings.bIB(), false);
            double size = context.Value;
            double radius = context.GetVariable(Strings.CEZ()) / 2.0;
            double lift = RoundToTenth(0.04 * size + 3.0);
            Quantity coverSize = ResolveMeasure(context, Strings.CEq());
            Quantity shaftSize = ResolveMeasure(context, Strings.CEQ());
            Quantity shaftLength = ResolveMeasure(context, Strings.CER());
            Quantity plateThickness = ScaledOffset(context, 0.04, 3.0);
            AddPlaneItem(chart, Strings.Bnv(), Strings.CEr(), Strings.bai(), ForwardVector, (Quantity)0.0, plateThickness, coverSize, null);
            AddPlaneItem(chart, Strings.CEz(), Strings.CeA(), Strings.bai(), ForwardVector, plateThickness, plateThickness + ScaledOffset(context, 0.02, 1.5), coverSize * (Quantity)0.88, null);
            // The profile starts at the origin, then takes 13 arc points from 0 to π/2 in steps of
            // π/24 (7.5°), then (0, radius). The last arc point falls at the same place as the
            // closing point. Distinct with PointComparer drops points that the comparer treats as
            // equal.
            List<double[]> dome = new List<double[]>();
            dome.Add(new double[2]);
            for (int step = 0; step <= 12; step++)
            {
                double angle = (double)step * Math.PI / 24.0;
                dome.Add(new double[2]
                {
                    RoundToTenth(radius * Math.Cos(angle)),
                    RoundToTenth(radius * Math.Sin(angle))
                });
            }
            dome.Add(new double[2] { 0.0, RoundToTenth(radius) });
            // The dome is placed half a unit below lift.
            SectorConfig domeSector = CreateShape(Strings.bhb(), Strings.Cea(), Strings.BnM(), Strings.bai(), new double[3] { 0.0, 0.0, lift - 0.5 }, null, Array.Empty<(string, double)>());
            domeSector.Outer = new DataNode
            {
                Samples = dome.Distinct(new PointComparer()).ToList()
            };
            domeSector.Ratio = 0.0;
            domeSector.FullCircle = 360.0;
            chart.Sectors.Add(domeSector);
            int ringIndex = 0;
            // Each ring sits at lift + fraction·radius. Its diameter is the dome's chord at that
            // height, 2r·√(1−f²), plus 3. With radius 100 this gives about 193.8 at f = 0.3 and
            // about 159.9 at f = 0.62.
            foreach (double fraction in new double[] { 0.3, 0.62 })
            {
                ringIndex++;
                double ringElevation = RoundToTenth(lift + fraction * radius);
                double ringDiameter = RoundToTenth(2.0 * radius * Math.Sqrt(1.0 - fraction * fraction) + 3.0);
                // The elevation is shifted down by 0.03·radius and the height is 0.06·radius, so
                // each ring is centred on its computed elevation.
                AddCylinder(chart, Strings.bIL() + ringIndex.ToString(), Strings.CeB() + ringIndex.ToString(), Strings.bai(), ringElevation - 0.03 * radius, ringDiameter, 0.06 * radius);
            }
            // The cap sits near the top of the dome at 0.93·radius, with diameter 0.35·radius.
            AddCylinder(chart, Strings.Ceb(), Strings.CeC(), Strings.bai(), lift + 0.93 * radius, 0.35 * radius, 0.12 * radius);
            for (int blade = 0; blade < 8; blade++)
            {
                // Each blade is a void at lift + 0.12·radius. Its profile is a rectangle from
                // 0.22·radius to 1.1·radius out and 0.6·radius high.
                SectorConfig bladeSector = MarkAsVoid(CreateShape(Strings.Cec() + (blade + 1).ToString(), Strings.CeD() + (blade + 1).ToString() + Strings.bJN(), Strings.BnM(), Strings.q(), new double[3]
                {
                    0.0,
                    0.0,
                    RoundToTenth(lift + 0.12 * radius)
                }, null, Array.Empty<(string, double)>()));
                double innerRadius = RoundToTenth(0.22 * radius);
                double outerRadius = RoundToTenth(1.1 * radius);
                double bladeHeight = RoundToTenth(0.6 * radius);
                DataNode bladeOutline = new DataNode();
                List<double[]> bladePoints = new List<double[]>();
                bladePoints.Add(new double[2] { innerRadius, 0.0 });
                bladePoints.Add(new double[2] { outerRadius, 0.0 });
                bladePoints.Add(new double[2] { outerRadius, bladeHeight });
                bladePoints.Add(new double[2] { innerRadius, bladeHeight });
                bladeOutline.Samples = bladePoints;
                bladeSector.Outer = bladeOutline;
                // The pair is blade·45 ∓ 4. Blade 0 gets −4 and 4, and blade 1 gets 41 and 49, so
                // the eight blades are spaced 45 apart.
                bladeSector.Ratio = (double)blade * 45.0 - 4.0;
                bladeSector.FullCircle = (double)blade * 45.0 + 4.0;
                chart.Sectors.Add(bladeSector);
            }
            // The shaft runs from −1 to shaftLength along −ForwardVector. The simple item starts
            // on the far side of the plate and lip thickness and ends 0.01 past shaftLength.
            AddPlaneItem(chart, Strings.bEt(), Strings.Ced(), Strings.bai(), ForwardVector * -1.0, (Quantity)(-1.0), shaftLength, shaftSize, null);
            AddPlaneItem(chart, Strings.CEU(), Strings.CEu(), Strings.bai(), ForwardVector * -1.0, (Quantity)0.0, ScaledOffset(context, 0.05, 2.0), shaftSize * (Quantity)1.12, null);
            AddPlaneItem(chart, Strings.CEV(), Strings.CEv(), Strings.bai(), ForwardVector * -1.0, shaftLength * (Quantity)0.45 - ScaledOffset(context, 0.015, 1.0), shaftLength * (Quantity)0.45 + ScaledOffset(context, 0.015, 1.0), shaftSize * (Quantity)1.04, null);
            AddPlaneItem(chart, Strings.CEW(), Strings.CEw(), Strings.bai(), ForwardVector * -1.0, shaftLength * (Quantity)0.75 - ScaledOffset(context, 0.015, 1.0), shaftLength * (Quantity)0.75 + ScaledOffset(context, 0.015, 1.0), shaftSize * (Quantity)1.04, null);
            AddSimpleItem(chart, Strings.aTL(), Strings.CeE(), ForwardVector * -1.0, -(plateThickness + ScaledOffset(context, 0.02, 1.5)), shaftLength + (Quantity)0.01, shaftSize * (Quantity)0.82);
            chart.Series.Add(CreateMarker(Strings.bcq(), Strings.Ty(), new Vector3(0.0, 0.0, -shaftLength.Value), new Vector3(0.0, 0.0, -1.0), shaftLength));
            chart.Tags.Add(Strings.Cee());
            AppendStatusTags(chart, Strings.bbo());
            return chart;
        }

        /// <summary>
        /// Fills a LabelGroupState with Width, Depth, OuterSize and WallThickness before the two
        /// DrawLabelGroup calls, which read them through the ref scope. reach = 4·size+200 sets the
        /// heights of the hub and the labels.
        /// </summary>
        private static ChartSettings BuildRoofLayout(EvaluationContext context)
        {
            LabelGroupState scope = default(LabelGroupState);
            scope.Context = context;
            scope.Chart = new ChartSettings();
            AddEntryPair(scope.Chart, Strings.CeF(), Strings.Cef(), false);
            AddAnnotation(scope.Chart, Strings.aIM(), Strings.bfg(), Strings.CeG(), 40);
            AddAnnotation(scope.Chart, Strings.bHs(), Strings.Ceg(), Strings.CeH(), 70);
            scope.Width = ResolveMeasure(scope.Context, Strings.bAw());
            Quantity height = ResolveMeasure(scope.Context, Strings.BNP());
            scope.Depth = ResolveMeasure(scope.Context, Strings.bCl());
            Quantity flange = ScaledOffset(scope.Context, 0.03, 6.0);
            scope.OuterSize = ScaledOffset(scope.Context, 1.15, 6.0);
            double size = scope.Context.Value;
            scope.WallThickness = scope.Context.GetVariable(Strings.BNp());
            double reach = RoundToTenth(4.0 * size + 200.0);
            AddPlaneItem(scope.Chart, Strings.Bnh(), Strings.CCQ(), Strings.aIM(), ForwardVector, (Quantity)0.0, ScaledOffset(scope.Context, 0.05, 6.0), scope.Width * (Quantity)1.04, null);
            AddPlaneItem(scope.Chart, Strings.bai(), Strings.bBX(), Strings.bai(), ForwardVector, (Quantity)0.0, height, scope.Width, null);
            // Two bands at 30% and 72% of height are 1.025 times as wide as the body.
            AddPlaneItem(scope.Chart, Strings.Cdo(), Strings.CdP(), Strings.bai(), ForwardVector, height * (Quantity)0.3 - ScaledOffset(scope.Context, 0.02, 2.0), height * (Quantity)0.3 + ScaledOffset(scope.Context, 0.02, 2.0), scope.Width * (Quantity)1.025, null);
            AddPlaneItem(scope.Chart, Strings.Cdp(), Strings.CdQ(), Strings.bai(), ForwardVector, height * (Quantity)0.72 - ScaledOffset(scope.Context, 0.02, 2.0), height * (Quantity)0.72 + ScaledOffset(scope.Context, 0.02, 2.0), scope.Width * (Quantity)1.025, null);
            // Stacked above the body: a flange from height to height+flange, wider by one flange
            // on each side, then a 0.6-width neck, then a spline that continues from where the
            // neck ends.
            AddPlaneItem(scope.Chart, Strings.aIM(), Strings.bfg(), Strings.aIM(), ForwardVector, height, height + flange, scope.Width + flange * (Quantity)2.0, null);
            AddPlaneItem(scope.Chart, Strings.bcn(), Strings.bcO(), Strings.aIM(), ForwardVector, height + flange, height + flange + ScaledOffset(scope.Context, 0.03, 4.0), scope.Width * (Quantity)0.6, null);
            AddSpline(scope.Chart, Strings.bco(), Strings.Ceh(), Strings.aIM(), height + flange + ScaledOffset(scope.Context, 0.03, 4.0), height + flange + ScaledOffset(scope.Context, 0.15, 14.0), scope.Width * (Quantity)0.35, ScaledOffset(scope.Context, 0.08, 8.0), 0.0, 0.0);
            // The hub is at 0.4·reach. Example: size 100 gives reach 600, so the hub is at 240 and
            // the label groups are at 480 and 330.
            Vector3 hub = new Vector3(0.0, 0.0, RoundToTenth(0.4 * reach));
            AddSegmentedPart(scope.Chart, Strings.bHs(), Strings.CeI(), Strings.bHs(), DownVector * -1.0, hub, scope.Width / (Quantity)2.0 - (Quantity)2.0, scope.Width / (Quantity)2.0 + ScaledOffset(scope.Context, 0.03, 3.0), ScaledOffset(scope.Context, 0.6, 30.0));
            AddSegmentedPart(scope.Chart, Strings.Cei(), Strings.CeJ(), Strings.aIM(), DownVector * -1.0, hub, scope.Width / (Quantity)2.0 - (Quantity)2.0, scope.Width / (Quantity)2.0 + ScaledOffset(scope.Context, 0.02, 2.0), ScaledOffset(scope.Context, 0.75, 38.0));
            // The two label groups point in opposite directions along UpAxis.
            DrawLabelGroup(Strings.bcp(), Strings.Cej(), Strings.aVe(), new Vector3(0.0, 0.0, RoundToTenth(0.8 * reach)), UpAxis * -1.0, ref scope);
            DrawLabelGroup(Strings.bcq(), Strings.CeK(), Strings.Ty(), new Vector3(0.0, 0.0, RoundToTenth(0.55 * reach)), UpAxis, ref scope);
            // The downward pipe runs from −5 to Depth at OuterSize. A collar 1.1 times as wide
            // sits at its end. The simple item spans from −WallThickness to Depth+0.01.
            AddPlaneItem(scope.Chart, Strings.Cek(), Strings.CeL(), Strings.bai(), ForwardVector * -1.0, (Quantity)(-5.0), scope.Depth, scope.OuterSize, null);
            AddPlaneItem(scope.Chart, Strings.Cel(), Strings.CeM(), Strings.bai(), ForwardVector * -1.0, scope.Depth - ScaledOffset(scope.Context, 0.25, 8.0), scope.Depth, scope.OuterSize * (Quantity)1.1, null);
            AddSimpleItem(scope.Chart, Strings.Cem(), Strings.CeN(), ForwardVector * -1.0, (Quantity)(-scope.WallThickness), scope.Depth + (Quantity)0.01, BuildAmount(scope.Context));
            // Marks the pipe end at z = −Depth with direction −z, carrying Depth as its value.
            scope.Chart.Series.Add(CreateMarker(Strings.Cen(), Strings.Ty(), new Vector3(0.0, 0.0, -scope.Depth.Value), new Vector3(0.0, 0.0, -1.0), scope.Depth));
            scope.Chart.Tags.Add(Strings.CeO());
            AppendStatusTags(scope.Chart, Strings.Ceo());
            return scope.Chart;
        }
    }
}
