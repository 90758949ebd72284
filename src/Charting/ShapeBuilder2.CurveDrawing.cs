/*
 * Builds revolved and extruded outline geometry for a chart scene and writes it into a shared
 * ChartSettings, whose Series, Sectors and Tags lists every method here changes in place.
 * BuildDrawing2 is the entry point. Its non-bridge path hands off to a quaternary scene. Its
 * bridge path adjusts the branch model with OffsetSegments and then samples the shifted series
 * with FindClearHeight to place gaps in a sloped wall profile. It then adds a shell, twelve vanes,
 * twelve blades and a cap. LabelSegments, DrawSection and DrawFrame add labelled, flanged and
 * ribbed parts to the same settings in a similar way.
 */
namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// For each series that has an entry in labelTexts, builds a key from the title and tags
        /// every matching sector with that entry's text. It adds one legend item per series that
        /// matched at least one sector. The settings object passed in is changed and returned, not
        /// copied.
        /// </summary>
        private static ChartSettings LabelSegments(ChartSettings settings)
        {
            System.Collections.Generic.Dictionary<string, string> labelTexts =
                BuildLabelTexts(settings);
            int labeledCount = 0;
            using (System.Collections.Generic.List<SeriesConfig>.Enumerator enumerator =
                       settings.Series.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    // A fresh matcher is made for each series because its IsKeyOrChild predicate
                    // reads the matcher's own Legend and Key, so each filter stays bound to the
                    // current series.
                    ShapeBuilder2.ChildMatcher matcher = new ShapeBuilder2.ChildMatcher();
                    matcher.Legend = enumerator.Current;
                    string labelText;
                    if
                        (labelTexts.TryGetValue(matcher.Legend.Title, out labelText))
                    {
                        // The prefix comes from the first StartsWith test that succeeds, checked
                        // in the order written, and the last value is the fallback. If one tested
                        // prefix begins with another, reordering the tests changes which key is
                        // built.
                        string prefix = matcher.Legend.Title.StartsWith(Resources.Strings.bJr()) ?
                            Resources.Strings.bJS() : matcher.Legend.Title.StartsWith(Resources.Strings.md()) ? Resources.Strings.aVC()
                                : matcher.Legend.Title.StartsWith(Resources.Strings.ada()) ? Resources.Strings.Ty() :
                                Resources.Strings.aVe();
                        // Keeps every digit of the title in its original order, so a title such as
                        // "A1-2" yields "12". The filter delegate is created on first use and then
                        // reused through CachedFilters.
                        string digits = new
                            string(System.Linq.Enumerable.ToArray<char>(
                                System.Linq.Enumerable.Where<char>((System.Collections.Generic.IEnumerable<char>)
                                    matcher.Legend.Title,
                                    global::Charting.ShapeBuilder2.CachedFilters.DigitFilter ?? (global::Charting.ShapeBuilder2.CachedFilters.DigitFilter =
                                        new global::System.Func<char,
                                            bool>(char.IsDigit)))));
                        // The digits are added after a separator only when there are some and they
                        // differ from one specific resource value. In every other case a fixed
                        // suffix resource is used, so titles with no digits share one key per
                        // prefix.
                        matcher.Key = prefix + (digits.Length > 0
                            && digits != Resources.Strings.Ff()
                            ? Resources.Strings.S() + digits : Resources.Strings.q());
                        System.Collections.Generic.List<SectorConfig> matchingSectors =
                            System.Linq.Enumerable.ToList<SectorConfig>(System.Linq.Enumerable.Where<SectorConfig>((System.Collections.Generic.IEnumerable<SectorConfig>)
                                    settings.Sectors,
                                new global::System.Func<SectorConfig, bool>(matcher.IsKeyOrChild)));
                        // A series with no matching sector gets no legend item and is not counted,
                        // even though its title had a label text.
                        if (matchingSectors.Count !=
                                0)
                        {
                            foreach (SectorConfig sector in matchingSectors)
                            {
                                TagShape(sector,
                                    labelText);
                            }
                            // The legend item is added once per series, after all of its sectors
                            // are tagged, not once per sector.
                            AddLegendItem(settings, labelText, 1d);
                            labeledCount++;
                        }
                    }
                }
            }
            // The summary tag is added only when at least one series was actually labelled.
            if (labeledCount > 0)
            {
                settings.Tags.Add(Resources.Strings.bJs());
            }
            return settings;
        }
        /// <summary>
        /// Its first arguments are the same layer strings that DrawSection passes as the third
        /// argument of AddSegmentedPart, Zp() for most parts and bJt() for one part.
        /// </summary>
        private static void AddFrameLines(ChartSettings settings)
        {
            AddAnnotation(settings, Resources.Strings.Zp(), Resources.Strings.bJT(), Resources.Strings.bBA(), 20);
            AddAnnotation(settings, Resources.Strings.bJt(),
                Resources.Strings.bJU(), Resources.Strings.bcj(), 10);
        }
        /// <summary>
        /// Draws a flanged, threaded fitting along axis from origin. The parts are a flange plate,
        /// a raised face, six bolts with heads, one offset part, a shaft, a bore part, a hexagonal
        /// collar, a second shaft, thread rings and two void markers. Positions along the axis are
        /// built from startLevel, topLevel, flangeLevel and endLevel offset by layout fields. Every
        /// solid part is tagged with tag.
        /// </summary>
        private static void DrawSection(ChartSettings settings, string
            name, Vector3 axis, Vector3 origin, global::Geometry.Quantity startLevel, global::Geometry.Quantity topLevel, global::Geometry.Quantity flangeLevel, global::Geometry.Quantity
            endLevel, ShapeBuilder2.Bounds layout, double diameter, string tag)
        {
            // Ids use the lower-case name while display names keep it as given, so two names
            // differing only in case produce the same ids.
            string idPrefix = Resources.Strings.bJu() + name.ToLowerInvariant();
            string namePrefix = Resources.Strings.bJV() + name;
            // With diameter 40: flangeHeight = 0.45*40+10 = 28. hubHeight = min(0.55*40+8 = 30,
            // 28+Right-3), which is also 30 when layout.Right is 5.
            double flangeHeight = RoundToTenth(0.45 * diameter + 10d);
            double hubHeight = RoundToTenth(System.Math.Min(0.55 * diameter + 8d, flangeHeight + layout.Right - 3d));
            // innerWidth stays at least 8 below layout.Left, and rim is the width left on each
            // side. For Left 60 and Height 50: innerWidth = min(50, 52) = 50 and rim = 5.
            double innerWidth = RoundToTenth(System.Math.Min(layout.Height, layout.Left - 8d));
            double
                rim = (layout.Left - innerWidth) / 2d;
            double collarHeight = RoundToTenth(0.2 * diameter + 5d);
            double hexWidth =
                RoundToTenth(System.Math.Min(1.35 * diameter + 6d, 0.92 * layout.Left /
                    1.1547));
            // Rings are spaced 2.2 pitches apart, leaving 1.2 pitches between them. For diameter
            // 40: depth 1.8, pitch 3.6, spacing 7.9.
            double threadDepth = RoundToTenth(0.025 * diameter + 0.8);
            double threadPitch =
                RoundToTenth(0.06 * diameter +
                    1.2);
            double threadSpacing =
                RoundToTenth(2.2 *
                    threadPitch);
            // The thread length is at least 6, so the thread count below stays at least 1 even for
            // a short layout.Bottom.
            double threadLength =
                System.Math.Max(6d, layout.Bottom - collarHeight);
            // Keeping the shaft 2 narrower than the hex flat width means the collar always stands
            // out from the shaft.
            double shaftWidth =
                RoundToTenth(System.Math.Min(layout.Width, hexWidth - 2d));
            // The plate fills from flangeLevel-(Right+flangeHeight) up to flangeLevel-Right at
            // innerWidth. The next part fills from there to flangeLevel at full layout.Left width,
            // so the two stack without a gap.
            TagShape(AddSegmentedPart(settings, idPrefix + Resources.Strings.bhH(), namePrefix + Resources.Strings.bJv(), Resources.Strings.Zp(), axis, origin, flangeLevel -
                (global::Geometry.Quantity)(layout.Right + flangeHeight), flangeLevel - (global::Geometry.Quantity)layout.Right, global::Geometry.Quantity.FromNumber(innerWidth)), tag);
            TagShape(AddSegmentedPart(settings, idPrefix + Resources.Strings.bJW(), namePrefix + Resources.Strings.bJw(), Resources.Strings.Zp(), axis, origin, flangeLevel -
                (global::Geometry.Quantity)layout.Right, flangeLevel, global::Geometry.Quantity.FromNumber(layout.Left)), tag);
            // UpAxis is used when the axis points mostly along Z; otherwise ForwardVector is used.
            // This keeps the cross product below from becoming near zero for an axis parallel to
            // the helper vector.
            Vector3 sideAxis = System.Math.Abs(axis.Z) >
                0.5 ? UpAxis : ForwardVector;
            Vector3 normal;
            double boltSize;
            DataNode hexNode;
            SectorConfig hexSector;
            int threadCount;
            // Two cross products give normal and sideAxis, both perpendicular to axis and to each
            // other. These two vectors span the plane in which the bolts are laid out around the
            // axis.
            Vector3 cross = axis.Cross(sideAxis);
            normal = cross.Normalized;
            cross = normal.Cross(axis);
            sideAxis = cross.Normalized;
            // The bolt size is at least 2.5 and at most the smaller of 0.05*diameter+1.5 and
            // 0.9*rim. For diameter 40 and rim 5: min(3.5, 4.5) = 3.5.
            boltSize = RoundToTenth(System.Math.Max(2.5,
                System.Math.Min(0.05 * diameter + 1.5, 0.9 * rim)));
            int boltIndex;
            double angle;
            Vector3 direction;
            // Six bolts at 30, 90, 150, 210, 270 and 330 degrees from sideAxis, each 60 degrees
            // from the next.
            for (boltIndex = 0; boltIndex < 6; boltIndex++)
            {
                angle = (30 + 60 * boltIndex) * 3.141592653589793 / 180d;
                direction = sideAxis *
                    System.Math.Cos(angle) + normal * System.Math.Sin(angle);
                // The shank sits at radius innerWidth/2+0.3*rim. It runs from 0.85*flangeHeight
                // below the face bottom to 0.5 above it, so it overlaps the face part.
                TagShape(AddSegmentedPart(settings, idPrefix + Resources.Strings.bBv() + (boltIndex + 1).ToString(),
                    namePrefix + Resources.Strings.bJX() + (boltIndex + 1).ToString() + Resources.Strings.dt(),
                    Resources.Strings.Zp(), axis, origin + direction * RoundToTenth(innerWidth / 2d + 0.3 * rim), flangeLevel -
                    (global::Geometry.Quantity)(layout.Right + 0.85 * flangeHeight), flangeLevel - (global::Geometry.Quantity)layout.Right + (global::Geometry.Quantity)0.5,
                    global::Geometry.Quantity.FromNumber(boltSize)), tag);
                // The second part of each bolt sits further out, at 0.7*rim. It is shorter,
                // reaching only 0.4*flangeHeight below the face, and has the same width.
                TagShape(AddSegmentedPart(settings, idPrefix + Resources.Strings.bBv() + (boltIndex + 1).ToString() +
                    Resources.Strings.aEe(),
                    namePrefix + Resources.Strings.bJX() + (boltIndex + 1).ToString() +
                    Resources.Strings.bJx(),
                    Resources.Strings.Zp(), axis, origin + direction * RoundToTenth(innerWidth / 2d + 0.7 * rim), flangeLevel -
                    (global::Geometry.Quantity)(layout.Right + 0.4 * flangeHeight), flangeLevel - (global::Geometry.Quantity)layout.Right + (global::Geometry.Quantity)0.5,
                    global::Geometry.Quantity.FromNumber(boltSize)), tag);
            }
            // One extra part is pushed along sideAxis to layout.Left/2 minus 0.6 of its own width,
            // 0.06*diameter+2.5. For diameter 40 the width is 4.9 and the inset is 2.94.
            TagShape(AddSegmentedPart(settings,
                idPrefix + Resources.Strings.bJY(), namePrefix + Resources.Strings.bJy(), Resources.Strings.Zp(), axis,
                origin + sideAxis *
                RoundToTenth(layout.Left /
                    2d -
                    0.6 *
                    (0.06 *
                        diameter +
                        2.5)),
                flangeLevel - (global::Geometry.Quantity)(layout.Right + RoundToTenth(0.12 * diameter + 3d)), flangeLevel -
                (global::Geometry.Quantity)layout.Right + (global::Geometry.Quantity)0.5, global::Geometry.Quantity.FromNumber(RoundToTenth(0.06 * diameter +
                    2.5))), tag);
            // The shaft runs from the face bottom up to half the collar height above
            // startLevel+Top+Right, so it overlaps the lower half of the hex collar.
            TagShape(AddSegmentedPart(settings, idPrefix + Resources.Strings.bJZ(), namePrefix + Resources.Strings.bJz(), Resources.Strings.Zp(), axis, origin, flangeLevel -
                (global::Geometry.Quantity)layout.Right, startLevel + (global::Geometry.Quantity)(layout.Top + layout.Right + 0.5 * collarHeight),
                global::Geometry.Quantity.FromNumber(shaftWidth)), tag);
            // This part goes on the bJt() layer, not Zp(), and spans from 1 below topLevel to
            // startLevel+Top.
            TagShape(AddSegmentedPart(settings, idPrefix + Resources.Strings.bdL(), namePrefix + Resources.Strings.bjA(), Resources.Strings.bJt(), axis, origin, topLevel -
                (global::Geometry.Quantity)1d, startLevel + (global::Geometry.Quantity)layout.Top,
                global::Geometry.Quantity.FromNumber(RoundToTenth(0.95 * layout.Left))), tag);
            TagShape(AddSegmentedPart(settings,
                idPrefix + Resources.Strings.bja(), namePrefix + Resources.Strings.bjB(), Resources.Strings.Zp(), axis, origin,
                startLevel + (global::Geometry.Quantity)layout.Top,
                startLevel + (global::Geometry.Quantity)(layout.Top + layout.Right),
                global::Geometry.Quantity.FromNumber(RoundToTenth(0.95 * layout.Left))), tag);
            // The hexagon is built at corner width, and a child node with two zero coefficients is
            // added to it. The child's Limit is 0.4*diameter, which is 16 for diameter 40.
            hexNode = BuildRadialPoints(RoundToTenth(hexWidth * 1.1547));
            System.Collections.Generic.List<DataNode> children = hexNode.Children;
            DataNode child = new DataNode();
            child.Coefficients = new double[2];
            child.Limit = new global::System.Nullable<double>(RoundToTenth(0.4 * diameter));
            children.Add(child);
            // The collar is made with CreateSurface, not AddSegmentedPart. It therefore has to be
            // added to settings.Sectors and tagged explicitly, and its range is also set through
            // ResultWriter using Quantity values.
            hexSector = CreateSurface(idPrefix + Resources.Strings.bjb(),
                namePrefix + Resources.Strings.bjC(), Resources.Strings.Zp(), hexNode, ToDoubleArray(origin),
                ToEulerAngles(axis), (startLevel + (global::Geometry.Quantity)(layout.Top + layout.Right)).Value, (startLevel + (global::Geometry.Quantity)(layout.Top + layout.Right +
                                                                                              collarHeight)).Value);
            global::Geometry.ResultWriter.SetRangeValues(hexSector, startLevel + (global::Geometry.Quantity)(layout.Top + layout.Right),
                startLevel + (global::Geometry.Quantity)(layout.Top + layout.Right + collarHeight));
            settings.Sectors.Add(hexSector);
            TagShape(hexSector, tag);
            // The second shaft starts 0.5 below the top of the collar so the two overlap, and it
            // runs to endLevel.
            TagShape(AddSegmentedPart(settings, idPrefix + Resources.Strings.bjc(),
                namePrefix + Resources.Strings.bjD(), Resources.Strings.Zp(), axis, origin,
                startLevel + (global::Geometry.Quantity)(layout.Top + layout.Right + collarHeight - 0.5), endLevel, global::Geometry.Quantity.FromNumber(shaftWidth)), tag);
            {
                // For threadLength 20 and spacing 7.9: floor((20-3)/7.9) = 2 rings. A very short
                // length still gives one ring.
                threadCount = System.Math.Max(1,
                    (int)System.Math.Floor((threadLength - 3d) / threadSpacing));
                int threadIndex = 0;
                for (; threadIndex < threadCount; threadIndex++)
                {
                    // Ring i spans from endLevel-(1.5+i*spacing+pitch) to
                    // endLevel-(1.5+i*spacing), so the first ring starts 1.5 from endLevel. Each
                    // ring is 2*threadDepth wider than the shaft.
                    TagShape(AddSegmentedPart(settings, idPrefix + Resources.Strings.bHW() +
                            (threadIndex + 1).ToString(),
                        namePrefix + Resources.Strings.bjd() +
                        (threadIndex + 1).ToString() +
                        Resources.Strings.dt(),
                        Resources.Strings.Zp(), axis, origin, endLevel -
                        (global::Geometry.Quantity)(1.5 + threadIndex * threadSpacing + threadPitch), endLevel -
                        (global::Geometry.Quantity)(1.5 + threadIndex * threadSpacing), global::Geometry.Quantity.FromNumber(RoundToTenth(shaftWidth + 2d * threadDepth))), tag);
                }
            }
            // The void marker reaches 0.01 past the flange bottom and rises hubHeight from there
            // at full diameter. The extra 0.01 keeps its end from sitting exactly on a face it
            // cuts.
            SectorConfig outerMarker =
                AddSegmentedPart(settings, idPrefix + Resources.Strings.bBd(), namePrefix +
                    Resources.Strings.bjE(), Resources.Strings.q(), axis, origin, flangeLevel -
                    (global::Geometry.Quantity)(layout.Right +
                        flangeHeight) -
                    (global::Geometry.Quantity)0.01, flangeLevel -
                    (global::Geometry.Quantity)(layout.Right + flangeHeight) + (global::Geometry.Quantity)hubHeight, global::Geometry.Quantity.FromNumber(RoundToTenth(diameter)));
            outerMarker.IsVoid = true;
            outerMarker.Kind = Resources.Strings.q();
            // The inner void starts 0.5 below the top of the outer one so they overlap, and it
            // ends 0.01 past endLevel at 0.8*diameter.
            SectorConfig innerMarker =
                AddSegmentedPart(settings,
                    idPrefix + Resources.Strings.bdR(), namePrefix + Resources.Strings.bje(), Resources.Strings.q(), axis, origin, flangeLevel -
                    (global::Geometry.Quantity)(layout.Right + flangeHeight) + (global::Geometry.Quantity)hubHeight -
                    (global::Geometry.Quantity)0.5, endLevel + (global::Geometry.Quantity)0.01,
                    global::Geometry.Quantity.FromNumber(RoundToTenth(0.8 * diameter)));
            innerMarker.IsVoid = true;
            innerMarker.Kind = Resources.Strings.q();
            // Only with a non-null tag is the extra part added, with an Extras entry wrapped
            // around the tag. It is not itself passed to TagShape.
            if (tag != null)
            {
                AddSegmentedPart(settings, idPrefix + Resources.Strings.bhi(), namePrefix + Resources.Strings.bjF(), Resources.Strings.bai(), axis, origin, flangeLevel -
                    (global::Geometry.Quantity)0.5, topLevel + (global::Geometry.Quantity)0.5,
                    global::Geometry.Quantity.FromNumber(RoundToTenth(0.8 * diameter))).Extras[Resources.Strings.BVI()] = Resources.Strings.bhj() + tag + Resources.Strings.bhK();
            }
        }
        /// <summary>
        /// Splits the series into two groups using the calculator predicates. It takes the largest
        /// required offset in each group and moves that whole group by it along the third bound
        /// coordinate: down for the upper group, up for the lower one. Each applied shift is
        /// recorded as a tag.
        /// </summary>
        private static void OffsetSegments(ChartSettings settings, EvaluationContext context, double
            length, double lowerLimit, double upperLimit)
        {
            ShapeBuilder2.HeightCalculator calculator = new ShapeBuilder2.HeightCalculator();
            calculator.Bar = context;
            calculator.Factor = length;
            calculator.Offset = upperLimit;
            calculator.Limit = lowerLimit;
            System.Collections.Generic.List<SeriesConfig> upperSeries =
                System.Linq.Enumerable.ToList<SeriesConfig>(
                    System.Linq.Enumerable.Where<SeriesConfig>((System.Collections.Generic.IEnumerable<SeriesConfig>)settings.Series,
                        new global::System.Func<SeriesConfig, bool>(calculator.IsAboveHalf)));
            System.Collections.Generic.List<SeriesConfig>
                lowerSeries = System.Linq.Enumerable.ToList<SeriesConfig>(System.Linq.Enumerable.Where<SeriesConfig>((System.Collections.Generic.IEnumerable<SeriesConfig>)
                        settings.Series,
                    new global::System.Func<SeriesConfig, bool>(calculator.IsAtOrBelowHalf)));
            // The Count check matters because Enumerable.Max throws on an empty sequence of
            // doubles. An empty group yields a shift of 0 instead.
            double downShift = upperSeries.Count ==
                    0 ? 0d :
                    RoundToTenth(System.Linq.Enumerable.Max<SeriesConfig>((System.Collections.Generic.IEnumerable<SeriesConfig>)upperSeries,
                        new global::System.Func<SeriesConfig,
                            double>(calculator.OffsetTop)));
            double upShift = lowerSeries.Count ==
                    0 ? 0d :
                    RoundToTenth(System.Linq.Enumerable.Max<SeriesConfig>((System.Collections.Generic.IEnumerable<SeriesConfig>)lowerSeries,
                        new global::System.Func<SeriesConfig,
                            double>(calculator.OffsetBottom)));
            // Only a positive shift is applied, so a zero or negative maximum leaves the group and
            // the tags unchanged.
            if (downShift > 0d)
            {
                foreach (SeriesConfig series in upperSeries)
                {
                    // Bounds is replaced by a new three-element array, so it must hold at least
                    // three values. Any values past the third are dropped.
                    series.Bounds = new double[]
                    {
                        series.Bounds[0],
                        series.Bounds[1],
                        RoundToTenth(series.Bounds[2] - downShift)
                    };
                }
                // Formatting with InvariantCulture keeps the decimal separator in the tag the same
                // on every machine.
                settings.Tags.Add(Resources.Strings.bjf() +
                    downShift.ToString(Resources.Strings.i(),
                        (global::System.IFormatProvider)InvariantCulture) +
                    Resources.Strings.bjG());
            }
            if (upShift > 0d)
            {
                foreach (SeriesConfig series in lowerSeries)
                {
                    // Mirror of the downward case: the lower group is raised by upShift and
                    // rounded to a tenth.
                    series.Bounds = new double[]
                    {
                        series.Bounds[0],
                        series.Bounds[1],
                        RoundToTenth(series.Bounds[2] + upShift)
                    };
                }
                settings.Tags.Add(Resources.Strings.bjg() +
                    upShift.ToString(Resources.Strings.i(), (global::System.IFormatProvider)InvariantCulture) +
                    Resources.Strings.bjH());
            }
        }
        /// <summary>
        /// Searches [from, to] for a center where every series range computed with half-width gap
        /// lies outside. It rounds the first center that works to a tenth and falls back to the
        /// midpoint when none does.
        /// </summary>
        private static double FindClearHeight(ChartSettings settings, EvaluationContext context, double length,
            double from, double to, double gap)
        {
            ShapeBuilder2.RangeCalculator calculator = new ShapeBuilder2.RangeCalculator();
            calculator.Source = context;
            calculator.Scale = length;
            calculator.HalfSpan = gap;
            System.Collections.Generic.List<(double, double)> ranges =
                System.Linq.Enumerable.ToList<(double, double)>(System.Linq.Enumerable.Select<SeriesConfig,
                        (double, double)>((System.Collections.Generic.IEnumerable<SeriesConfig>)settings.Series,
                    new global::System.Func<SeriesConfig, (double, double)>(calculator.ComputeRange)));
            // There are 25 candidates, walking inward from both ends. Integer division of step by
            // 2 gives the fractions 0, 24, 1, 23, 2, ... 12 over 24. For from 30 and to 38, the
            // first candidates are 30, 38 and 30.33.
            for (int step = 0; step <= 24; step++)
            {
                // A new checker is made for each step because IsOutside reads its Center.
                ShapeBuilder2.OutsideChecker checker = new ShapeBuilder2.OutsideChecker();
                checker.Range = calculator;
                checker.Center = from + (to - from) *
                    (step % 2 == 0 ? step / 2 : 24 - step / 2) /
                        24d;
                if (System.Linq.Enumerable.All<(double, double)>((System.Collections.Generic.IEnumerable<(double, double)>)
                        ranges,
                    new global::System.Func<(double, double), bool>(checker.IsOutside)))
                {
                    return RoundToTenth(checker.Center);
                }
            }
            return RoundToTenth((from + to) /
                2d);
        }
        private static double SineBulge(double position)
        {
            // The result is 0 outside the open interval (0, 1) and is capped at 1 where sin(πp) ≥
            // 0.625, roughly between p 0.215 and 0.785. A NaN input fails both comparisons and
            // returns NaN.
            if (!(position <= 0d) && !(position >= 1d))
            {
                return
                    System.Math.Min(1d,
                        1.6 * System.Math.Sin(3.141592653589793 * position));
            }
            return 0d;
        }
        /// <summary>
        /// Draws a revolved frame: a profile from the axis at lowerEdge out to outerRadius, up to a
        /// rounded corner, and back to the axis at upperEdge. It then adds 24 ribs, each 5 degrees
        /// wide, centered every 15 degrees around the full circle.
        /// </summary>
        private static void DrawFrame(ChartSettings settings, double length, double
            bottom, double radius, double height)
        {
            AddAnnotation(settings, Resources.Strings.bjh(), Resources.Strings.bjI(),
                Resources.Strings.bgm(), 30);
            // With radius 100, bottom 0, height 200 and length 1000: outerRadius 112, lowerEdge
            // 70, upperEdge 200+max(12, 30) = 230.
            double outerRadius = RoundToTenth(radius * 1.12);
            double lowerEdge = RoundToTenth(bottom + height * 0.35);
            double upperEdge = RoundToTenth(bottom +
                height + System.Math.Max(12d,
                    0.03 * length));
            // For the same values: ribThickness max(2, 6) = 6, and cornerRadius clamp(0.08*160 =
            // 12.8, 3, 10) = 10.
            double ribThickness =
                RoundToTenth(System.Math.Max(2d, 0.006 * length));
            double cornerRadius =
                RoundToTenth(Clamp(0.08 * (upperEdge - lowerEdge),
                    3d, 10d));
            System.Collections.Generic.List<double[]> outline;
            System.Collections.Generic.List<double[]> points =
                new
                    System.Collections.Generic.List<double[]>();
            points.Add(new double[]
            {
                0d,
                lowerEdge
            });
            points.Add(new double[]
            {
                outerRadius,
                lowerEdge
            });
            outline = points;
            // The corner arc is centered one cornerRadius inside the upper outer corner and spans
            // 0 to 90 degrees. The profile then closes on the axis at upperEdge.
            AppendArc(outline, outerRadius - cornerRadius, upperEdge - cornerRadius, cornerRadius, 0d, 90d, 4);
            outline.Add(new double[]
            {
                0d,
                upperEdge
            });
            TagShape(AddSimplifiedShape(settings, Resources.Strings.aIM(),
                Resources.Strings.bji(), Resources.Strings.bjh(), outline, 0d, 360d), Resources.Strings.bcE());
            for (int ribIndex = 0; ribIndex <
                             24; ribIndex++)
            {
                ChartSettings target = settings;
                string id =
                    Resources.Strings.bjJ() +
                    (ribIndex + 1).ToString();
                string name =
                    Resources.Strings.bjj() +
                    (ribIndex + 1).ToString() +
                    Resources.Strings.dt();
                string
                    layer = Resources.Strings.bjh();
                // The rib starts 1 inside outerRadius so it overlaps the shell. It stops 2 below
                // where the rounded corner begins, so it never crosses the arc.
                points = new System.Collections.Generic.List<double[]>();
                points.Add(new double[]
                {
                    outerRadius - 1d,
                    lowerEdge + 3d
                });
                points.Add(new double[]
                {
                    outerRadius + ribThickness,
                    lowerEdge + 3d
                });
                points.Add(new double[]
                {
                    outerRadius + ribThickness,
                    upperEdge - cornerRadius - 2d
                });
                points.Add(new double[]
                {
                    outerRadius - 1d,
                    upperEdge - cornerRadius - 2d
                });
                // Rib i covers i*15-2.5 to i*15+2.5 degrees; rib 0 spans -2.5 to 2.5.
                TagShape(AddShape(target, id, name, layer, points, ribIndex * 15 - 2.5,
                    ribIndex * 15 + 2.5),
                    Resources.Strings.bcE());
            }
        }
        /// <summary>
        /// Builds the drawing for a context. A non-bridge context gets a quaternary scene with
        /// size-based dimension labels and returns early. A bridge context gets a branch model
        /// overlaid with a sloped revolved wall, a top shell, vanes, blades and a cap.
        /// </summary>
        private static ChartSettings BuildDrawing2(EvaluationContext context)
        {
            ShapeBuilder2.CurveModel model = new ShapeBuilder2.CurveModel();
            model.Bar = context;
            // Sizes are propagated before any variable is read, because every GetVariable call
            // below depends on the evaluated values.
            PropagateSize(model.Bar,
                CreateEvaluation(FindItemByName(model.Bar.Name), model.Bar.Value, model.Bar.Code, null, null, 0d));
            model.Baseline =
                model.Bar.GetVariable(Resources.Strings.BNp());
            ChartSettings result;
            double diameter;
            double minimum;
            double cos;
            double sin;
            double slopeDegrees;
            double bottomRadius;
            double topHeight;
            System.Collections.Generic.List<double[]> outline;
            double arcRise;
            double lowerRadius;
            double lowerCenter;
            double lowerStart;
            double innerEdge;
            double tipRadius;
            double hubEdge;
            System.Collections.Generic.List<double[]> shell;
            double bladeThickness;
            double hubRadius;
            double bladeHalfAngle;
            double gapAngle;
            System.Collections.Generic.List<double[]> cap;
            ShapeBuilder2.SizedCurve sized;
            double length;
            // The non-bridge path reads its own variables through SizedCurve and never reaches the
            // profile code below.
            if (!IsBridgeType(model.Bar))
            {
                sized = new ShapeBuilder2.SizedCurve();
                sized.Model = model;
                ChartSettings scene = BuildQuaternaryScene(sized.Model.Bar, false);
                sized.LargeSize =
                    sized.Model.Bar.GetVariable(Resources.Strings.BNQ());
                sized.SmallSize =
                    sized.Model.Bar.GetVariable(Resources.Strings.bbF());
                length =
                    sized.Model.Bar.GetVariable(Resources.Strings.BNP());
                sized.Model.Baseline =
                    sized.Model.Bar.GetVariable(Resources.Strings.BNp());
                sized.Curve = new global::System.Func<Vector3,
                    double, double>(sized.HalfSizeFor);
                AddDimensionLabels(scene, sized.Model.Bar,
                    sized.Curve, new global::System.Func<Vector3, double, double>(sized.CurveOffset), length, new
                    global::System.Func<Vector3, global::Geometry.Quantity>(sized.Model.PickSizeByDirection), ResolveMeasure(sized.Model.Bar,
                        Resources.Strings.BNp()), new global::System.Collections.Generic.Dictionary<string, string>
                    { [Resources.Strings.bcp()] = Resources.Strings.bjK() });
                return scene;
            }
            result = BuildBranchModel(model.Bar, false);
            // Sectors of one kind are removed from the branch model before the new profile shapes
            // are added, so the removal cannot affect them.
            result.Sectors.RemoveAll(global::Charting.ShapeBuilder2.CachedDelegates.SectorIsKindHPredicate ??
                (global::Charting.ShapeBuilder2.CachedDelegates.SectorIsKindHPredicate = new
                    global::System.Predicate<SectorConfig>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.SectorIsKindH)));
            diameter =
                model.Bar.GetVariable(Resources.Strings.bAw());
            model.Length = model.Bar.GetVariable(Resources.Strings.BNP());
            // Both minimum and Baseline have a floor of 3, which keeps the lower arc and the wall
            // offset from collapsing to zero.
            minimum = System.Math.Max(3d,
                model.Bar.GetVariable(Resources.Strings.bCn()));
            model.Baseline =
                System.Math.Max(3d, model.Baseline);
            // The two values always sum to the diameter. For diameter 1000 they are 546.4 and
            // 453.6; with Length 2000 the slope is atan(92.8/2000), about 2.66 degrees.
            model.EndValue =
                RoundToTenth(0.5464 * diameter);
            model.StartValue =
                RoundToTenth(0.4536 * diameter);
            double
                slope = System.Math.Atan((model.EndValue - model.StartValue) / model.Length);
            cos = System.Math.Cos(slope);
            sin =
                System.Math.Sin(slope);
            slopeDegrees = slope * 180d /
                3.141592653589793;
            // For diameter 1000 and Length 2000: bottomRadius 22, Width 55 (98 capped), Amplitude
            // 18, topHeight 43, Extra 8 (9 capped).
            bottomRadius =
                RoundToTenth(Clamp(0.022 * diameter, 12d, 30d));
            model.Width =
                RoundToTenth(Clamp(0.045 *
                    model.Length + 8d, 25d, 55d));
            model.Amplitude =
                RoundToTenth(Clamp(0.012 *
                    diameter + 6d, 12d, 30d));
            topHeight =
                RoundToTenth(Clamp(0.035 *
                    diameter + 8d, 40d, 60d));
            model.Extra =
                RoundToTenth(Clamp(0.005 *
                    diameter + 4d, 5d, 8d));
            // Dividing by cos converts a thickness measured across the sloped wall into its
            // horizontal equivalent. At 2.66 degrees the factor is about 1.001.
            model.Shift =
                model.Baseline / cos;
            // The series are shifted here before FindClearHeight samples them below, so the gaps
            // are placed against the shifted positions. In the example the limits are 30 and
            // 2000-55-8 = 1937.
            OffsetSegments(result, model.Bar,
                model.Length, bottomRadius + 8d, model.Length - System.Math.Max(topHeight, model.Width) - 8d);
            // For the example: GapWidth clamp(46, 15, 25) = 25 and GapHeight clamp(6, 4, 8) = 6.
            model.GapWidth =
                RoundToTenth(Clamp(0.02 *
                    model.Length + 6d, 15d, 25d));
            model.GapHeight =
                RoundToTenth(Clamp(0.004 *
                    diameter + 2d, 4d, 8d));
            // One gap is sought in 30–38% of Length and one in 55–62%, which is 600–760 and
            // 1100–1240 for Length 2000. Any NaN result is dropped, so there can be fewer than two
            // gaps.
            model.Gaps =
                System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.Where<double>((System.Collections.Generic.IEnumerable<double>)
                        new double[]
                        {
                            FindClearHeight(result,
                            model.Bar, model.Length, 0.3 * model.Length, 0.38 * model.Length, model.GapWidth),
                            FindClearHeight(result, model.Bar, model.Length,
                            0.55 * model.Length, 0.62 * model.Length, model.GapWidth)
                        },
                    global::Charting.ShapeBuilder2.CachedDelegates.IsNotNaNFunc ??
                    (global::Charting.ShapeBuilder2.CachedDelegates.IsNotNaNFunc = new
                        global::System.Func<double, bool>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.IsNotNaN))));
            System.Collections.Generic.List<double[]>
                points = new System.Collections.Generic.List<double[]>();
            // The wall profile starts on the axis at height 0.
            points.Add(new double[2]);
            outline = points;
            // If AppendArc places points at center + r(cos a, sin a), the arc ending at
            // -slopeDegrees lands exactly at (Interpolate(arcRise), arcRise). The bottom fillet
            // therefore meets the sloped line tangentially. For r 22 and sin 0.0464, arcRise is
            // about 20.98.
            arcRise = bottomRadius * (1d - sin);
            AppendArc(outline, model.Interpolate(arcRise) - bottomRadius * cos,
                bottomRadius, bottomRadius, -90d, -slopeDegrees, 8);
            int number;
            // Each gap is drawn over GapWidth centered on its height, using ArcOffsets as
            // fractions across that width. x is taken from ComputeCurve, not from the straight
            // interpolation.
            foreach (double gap in model.Gaps)
            {
                foreach (double offset in ArcOffsets)
                {
                    double y = gap - model.GapWidth / 2d + model.GapWidth * offset;
                    outline.Add(new double[]
                    {
                        model.ComputeCurve(y),
                        y
                    });
                }
            }
            // This point at Length-Width is where the top bulge begins.
            outline.Add(new double[]
            {
                model.Interpolate(model.Length - model.Width),
                model.Length - model.Width
            });
            // Seventeen points trace half an ellipse from -90 to 90 degrees. They run from
            // (EndValue, Length-Width) through (EndValue+Amplitude, Length-Width/2) to (EndValue,
            // Length); in the example the bulge reaches 564.4 at height 1972.5.
            for (int step = 0; step <= 16; step++)
            {
                double angle = (-90d + 180d * step / 16d) *
                    3.141592653589793 / 180d;
                outline.Add(new double[]
                {
                    model.EndValue + model.Amplitude * System.Math.Cos(angle),
                    model.Length - model.Width / 2d + model.Width / 2d * System.Math.Sin(angle)
                });
            }
            // These two points form a 3-by-3 chamfer at the top of the shifted inner line.
            outline.Add(new double[]
            {
                model.InterpolateShifted(model.Length) + 3d,
                model.Length
            });
            outline.Add(new double[]
            {
                model.InterpolateShifted(model.Length),
                model.Length - 3d
            });
            // The inner fillet radius is bottomRadius reduced by the smaller of Baseline and
            // minimum, and never below 4. For 22, 10 and 6 it is 16, centered at height 22, and
            // starts at 22-16*0.0464 ≈ 21.26.
            lowerRadius = System.Math.Max(4d, bottomRadius -
                System.Math.Min(model.Baseline, minimum));
            lowerCenter = minimum + lowerRadius;
            lowerStart = lowerCenter - lowerRadius *
                sin;
            AppendArc(outline, model.InterpolateShifted(lowerStart) -
                lowerRadius * cos, lowerCenter, lowerRadius, -slopeDegrees, -90d, 8);
            // Closing on the axis at height minimum makes the bottom thickness equal to minimum.
            outline.Add(new double[]
            {
                0d,
                minimum
            });
            AddSimplifiedShape(result,
                Resources.Strings.bai(), Resources.Strings.bjk(), Resources.Strings.bai(), outline, 0d,
                360d);
            // For the example: innerEdge 546.4+18+3 = 567.4, Span 575.4, Bulge 80.6, tipRadius 12,
            // Period 548.4 and Magnitude 6.9.
            innerEdge =
                RoundToTenth(model.EndValue + model.Amplitude + 3d);
            model.Span = RoundToTenth(innerEdge +
                model.Extra);
            model.Bulge = RoundToTenth(0.14 * model.Span);
            tipRadius = RoundToTenth(1.5 *
                model.Extra);
            model.Period = RoundToTenth(model.Span - tipRadius - 15d);
            hubEdge = RoundToTenth(model.InterpolateShifted(model.Length) + 2d);
            model.Magnitude =
                RoundToTenth(Clamp(0.012 * model.Span, 3d, 10d));
            // The shell starts at (Period, tail-Extra), follows ComputeTail in 5 points to the tip
            // arc and steps to Length-topHeight. It then goes in to innerEdge, up to Length,
            // across to hubEdge and down to the tail again.
            points = new System.Collections.Generic.List<double[]>();
            points.Add(new double[2]
            {
                model.Period, model.ComputeTail(model.Period) - model.Extra
            });
            shell = points;
            for (
                int step = 0; step <= 4; step++)
            {
                double x = model.Period + (model.Span - tipRadius - model.Period) * step /
                    4d;
                shell.Add(new double[]
                {
                    x,
                    model.ComputeTail(x)
                });
            }
            AppendArc(shell, model.Span - tipRadius, model.ComputeTail(model.Span) - tipRadius,
                tipRadius, 90d, 0d, 5);
            shell.Add(new double[]
            {
                model.Span,
                model.Length - topHeight + 2d
            });
            shell.Add(new double[]
            {
                model.Span - 2d,
                model.Length - topHeight
            });
            shell.Add(new double[]
            {
                innerEdge,
                model.Length - topHeight
            });
            shell.Add(new double[] { innerEdge, model.Length });
            shell.Add(new double[]
            {
                hubEdge,
                model.Length
            });
            shell.Add(new double[]
            {
                hubEdge,
                model.ComputeTail(hubEdge) - model.Extra
            });
            TagShape(AddSimplifiedShape(result, Resources.Strings.aIM(), Resources.Strings.bjL(), Resources.Strings.aIM(), shell, 0d,
                360d), Resources.Strings.bcE());
            // For the example: bladeThickness 9 and hubRadius clamp(28.8, 18, 40) = 28.8.
            bladeThickness =
                RoundToTenth(Clamp(0.006 * diameter + 3d, 6d, 12d));
            hubRadius = RoundToTenth(Clamp(0.05 * model.Span, 18d,
                40d));
            bladeHalfAngle = 1.8;
            gapAngle = 1d;
            {
                // Vane v covers 30v+1 to 30v+29 degrees and blade v covers 30v-1.8 to 30v+1.8.
                // Each blade fills the 2-degree gap between neighbouring vanes and overlaps each
                // of them by 0.8 degrees.
                for (int vane = 0;
                     vane < 12;
                     vane++)
                {
                    System.Collections.Generic.List<double[]> vanePoints =
                        new System.Collections.Generic.List<double[]>();
                    System.Collections.Generic.List<double[]>
                        bladePoints;
                    double bladeStart;
                    double bladeEnd;
                    // The vane is a closed band, 15 points out along the lower edge and 15 back
                    // along the upper edge, from 0 to Period+10. The two edges are Extra apart
                    // everywhere.
                    for (int step = 0;
                         step <= 14;
                         step++)
                    {
                        double x = (model.Period + 10d) * step /
                            14d;
                        vanePoints.Add(new double[]
                        {
                            x,
                            model.ComputeTail(x) - model.Extra - model.ComputeWave(x)
                        });
                    }
                    for (int step = 14;
                         step >= 0;
                         step--)
                    {
                        double x =
                            (model.Period + 10d) * step / 14d;
                        vanePoints.Add(new double[]
                        {
                            x,
                            model.ComputeTail(x) - model.ComputeWave(x)
                        });
                    }
                    ChartSettings vaneTarget = result;
                    string vaneIdPrefix = Resources.Strings.bjl();
                    number =
                        vane + 1;
                    string vaneId = vaneIdPrefix + number.ToString();
                    string vaneNamePrefix =
                        Resources.Strings.bjM();
                    number = vane + 1;
                    TagShape(AddSimplifiedShape(vaneTarget, vaneId, vaneNamePrefix + number.ToString() +
                        Resources.Strings.dt(), Resources.Strings.aIM(), vanePoints, vane * 30 + gapAngle, vane * 30 +
                        30 - gapAngle), Resources.Strings.bcE());
                    bladePoints = new System.Collections.Generic.List<double[]
                    >();
                    // The blade runs from just inside the hub to 0.6 of tipRadius short of Span,
                    // which is 568.2 in the example.
                    bladeStart = hubRadius - 2d;
                    bladeEnd = model.Span - 0.6 *
                        tipRadius;
                    for (int step =
                             0;
                         step <= 10;
                         step++)
                    {
                        double x = bladeStart +
                            (bladeEnd -
                             bladeStart) * step / 10d;
                        bladePoints.Add(new
                            double[]
                            {
                                x,
                                model.ComputeTail(x) -
                                model.ComputeWave(x) -
                                2d
                            });
                    }
                    // The upper edge is thickened by bladeThickness, scaled from 0.6 at the axis
                    // to 1.0 at Span. It is tapered over the last max(10, 0.1*Span) before
                    // bladeEnd+2. In the example the thickness at bladeEnd is about 9*0.995*2/57.5
                    // ≈ 0.31.
                    for (int step =
                             10;
                         step >= 0;
                         step--)
                    {
                        double x =
                            bladeStart + (bladeEnd - bladeStart) * step / 10d;
                        bladePoints.Add(new double[]
                        {
                            x,
                            model.ComputeTail(x) +
                            bladeThickness * (0.6 + 0.4 * x / model.Span) * System.Math.Min(1d, (bladeEnd + 2d - x) / System.Math.Max(10d,
                                0.1 * model.Span))
                        });
                    }
                    ChartSettings bladeTarget = result;
                    string bladeIdPrefix = Resources.Strings.bjm();
                    number = vane + 1;
                    string bladeId = bladeIdPrefix + number.ToString();
                    string bladeNamePrefix = Resources.Strings.bjN();
                    number = vane + 1;
                    TagShape(AddSimplifiedShape(bladeTarget, bladeId, bladeNamePrefix + number.ToString() + Resources.Strings.dt(), Resources.Strings.aIM(), bladePoints, vane * 30 - bladeHalfAngle, vane * 30 +
                        bladeHalfAngle), Resources.Strings.bcE());
                }
                // The cap runs from the axis at 2 below the tail out to hubRadius. Its radius-4
                // corner is centered at (hubRadius-4, tail(0)+bladeThickness+2), so the top closes
                // at tail(0)+bladeThickness+6.
                points = new System.Collections.Generic.List<
                double[]>();
                points.Add(new double[] { 0d, model.ComputeTail(0d) - 2d });
                points.Add(new double[]
                {
                    hubRadius,
                    model.ComputeTail(hubRadius) - 2d
                });
                cap = points;
                AppendArc(cap, hubRadius - 4d, model.ComputeTail(0d) +
                    bladeThickness + 2d, 4d, 0d, 90d, 3);
                cap.Add(new double[]
                {
                    0d,
                    model.ComputeTail(0d) +
                    bladeThickness + 6d
                });
                TagShape(AddSimplifiedShape(result,
                    Resources.Strings.bcn(), Resources.Strings.bjn(), Resources.Strings.aIM(), cap,
                    0d, 360d),
                    Resources.Strings.bcE());
                // Dimension labels are added only after all profile shapes exist, using the
                // model's own curve functions and no size picker.
                AddDimensionLabels(result, model.Bar,
                    new global::System.Func<Vector3, double, double>(model.CurveAt), new
                    global::System.Func<Vector3, double, double>(model.CurveShiftedAt), model.Length, null, null, new
                    global::System.Collections.Generic.Dictionary<string, string>
                    { [Resources.Strings.bcp()] = Resources.Strings.bjK() });
                // The prefix-based removal runs before the Add, so the newly added tag is never
                // removed by it.
                result.Tags.RemoveAll(global::Charting.ShapeBuilder2.CachedDelegates.StartsWithPrefixBPredicate
                    ??
                    (global::Charting.ShapeBuilder2.CachedDelegates.StartsWithPrefixBPredicate = new
                        global::System.Predicate<string
                        >(global::Charting.ShapeBuilder2.CachedDelegates.Instance.StartsWithPrefixB)));
                result.Tags.Add(Resources.Strings.bjO());
                return result;
            }
        }
    }
}
