/*
 * Turns dimension variables from an EvaluationContext into ChartSettings models made of sectors
 * (solid shapes, plus inner shapes passed through MarkAsVoid) and series (markers and offset
 * lines). Each builder reads every dimension twice: once as a double through GetVariable for
 * geometry and placement, and once as a Quantity through ReadValue for the range values and labels
 * set by ResultWriter. IsKindMatch controls several branches: BuildSimpleSection hands off to
 * BuildHalfProfile, CreateOffsetLine pulls its marker inward by the wall value, and
 * GetRequiredKeys adds extra keys. BuildDefaultModel works without a context; it builds its model
 * from DefaultParameters, optional overrides and a limit.
 */
using Geometry;
using System;
using System.Collections.Generic;

namespace Charting {
    internal static partial class ShapeBuilder2 {
        /// <summary>
        /// Builds two arms that meet at angle degrees. The origin is placed so the two arm ends sit
        /// symmetrically around the axes. Example: angle 90, length 100 gives halfTangent 1, origin
        /// (-100,-100,0), firstEnd (0,-100,0) and secondEnd (about -100,0,0).
        /// </summary>
        private static ChartSettings BuildAngledBracket(EvaluationContext context, double angle) {
            ChartSettings chart = new ChartSettings();
            // Both the entry key and its text switch together on whether context.Type equals Bmf.
            ShapeBuilder2.AddLocalizedEntry(chart, (context.Type == Resources.Strings.Bmf()) ? Resources.Strings.CAW() : Resources.Strings.CAv(), (context.Type == Resources.Strings.Bmf()) ? Resources.Strings.CAw() : Resources.Strings.bbj(), false, context);
            double length = context.GetVariable(Resources.Strings.CAx());
            double height = context.GetVariable(Resources.Strings.CAX());
            double wall = context.GetVariable(Resources.Strings.baR());
            double inner = context.GetVariable(Resources.Strings.BUI());
            // angle * PI / 360 is half the angle in radians, so this is tan(angle/2). It shifts
            // the origin down and also forms part of the end offset below.
            double halfTangent = Math.Tan(angle * Math.PI / 360.0);
            double radians = angle * Math.PI / 180.0;
            Vector3 origin = new Vector3(0.0 - length, 0.0 - length * halfTangent, 0.0);
            Vector3 firstEnd = origin + new Vector3(length, 0.0, 0.0);
            Vector3 secondEnd = origin + new Vector3(length * Math.Cos(radians), length * Math.Sin(radians), 0.0);
            // firstDirection is -Y, which is perpendicular to the first arm along +X.
            // secondDirection (-sin, cos) is the second arm's direction (cos, sin) turned by +90
            // degrees, so it is perpendicular to that arm.
            Vector3 firstDirection = new Vector3(0.0, -1.0, 0.0);
            Vector3 secondDirection = new Vector3(0.0 - Math.Sin(radians), Math.Cos(radians), 0.0);
            chart.Sectors.Add(ShapeBuilder2.CreateShape(Resources.Strings.rz(), Resources.Strings.xm(), Resources.Strings.BTT(), Resources.Strings.bai(), new double[3] { origin.X, origin.Y, origin.Z }, null, new (string, double)[3]
            {
                (Resources.Strings.BUl(), 2.0 * length),
                (Resources.Strings.BUM(), height),
                (Resources.Strings.Tw(), angle)
            }));
            // The void's height is capped at min(inner * 0.9, height - 2). Example: inner 50 and
            // height 40 give min(45, 38) = 38.
            chart.Sectors.Add(ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.bEh(), Resources.Strings.CGW(), Resources.Strings.BTT(), Resources.Strings.q(), new double[3] { origin.X, origin.Y, origin.Z }, null, new (string, double)[3]
            {
                (Resources.Strings.BUl(), 2.0 * length),
                (Resources.Strings.BUM(), Math.Min(inner * 0.9, height - 2.0)),
                (Resources.Strings.Tw(), angle)
            })));
            // The offset is length * tan(angle/2) plus the wall value. For angle 90 and length 100
            // that is 100 plus the wall.
            Quantity offset = Quantity.FromNumber(length * halfTangent) + ShapeBuilder2.ReadValue(context, Resources.Strings.baR());
            // Each arm end is pushed outward by wall along its own perpendicular before the part
            // and line are placed. For the 90 degree example the first point is (0, -100 - wall,
            // 0).
            ShapeBuilder2.AddRotatedPart(chart, context, Resources.Strings.bDb(), Resources.Strings.bNK(), firstEnd + firstDirection * wall, firstDirection, offset, Resources.Strings.q());
            ShapeBuilder2.AddRotatedPart(chart, context, Resources.Strings.bEC(), Resources.Strings.bNL(), secondEnd + secondDirection * wall, secondDirection, offset, Resources.Strings.q());
            chart.Series.Add(ShapeBuilder2.CreateOffsetLine(Resources.Strings.baU(), Resources.Strings.q(), context, firstEnd + firstDirection * wall, firstDirection, offset));
            chart.Series.Add(ShapeBuilder2.CreateOffsetLine(Resources.Strings.bBF(), Resources.Strings.q(), context, secondEnd + secondDirection * wall, secondDirection, offset));
            return chart;
        }

        /// <summary>
        /// Builds a horizontal body centred on the origin, plus an upward top branch and, for one
        /// context name, a downward bottom branch. Each branch gets a solid shape, a void inside
        /// it, a rotated part at its tip and an offset line.
        /// </summary>
        private static ChartSettings BuildFlangedProfile(EvaluationContext context) {
            ChartSettings chart = new ChartSettings();
            ShapeBuilder2.AddLocalizedEntry(chart, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);
            double radius = context.GetVariable(Resources.Strings.CAY());
            double height = context.GetVariable(Resources.Strings.CAX());
            context.GetVariable(Resources.Strings.baR());
            context.GetVariable(Resources.Strings.BUI());
            Quantity radiusValue = ShapeBuilder2.ReadValue(context, Resources.Strings.CAY());
            Quantity heightValue = ShapeBuilder2.ReadValue(context, Resources.Strings.CAX());
            Quantity wallValue = ShapeBuilder2.ReadValue(context, Resources.Strings.baR());
            Quantity innerValue = ShapeBuilder2.ReadValue(context, Resources.Strings.BUI());
            // Half span = max(radius - wall, height/2 + 1). Example: radius 30, wall 5, height 40
            // give max(25, 21) = 25, so the body runs from -25 to 25.
            Quantity halfSpan = Quantity.Max(radiusValue - wallValue, heightValue / (Quantity)2.0 + (Quantity)1.0);
            // The inner height uses the same rule as in BuildAngledBracket: min(inner * 0.9,
            // height - 2).
            Quantity innerHeight = Quantity.Min(innerValue * (Quantity)0.9, heightValue - (Quantity)2.0);
            double halfWidth = halfSpan.Value;
            SectorConfig body = ShapeBuilder2.CreateShape(Resources.Strings.bai(), Resources.Strings.beX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                0.0 - halfWidth,
                0.0,
                0.0
            }, ShapeBuilder2.BaseRotation, new (string, double)[2]
            {
                (Resources.Strings.BNo(), height),
                (Resources.Strings.BNP(), 2.0 * halfWidth)
            });
            // The full body spans -halfSpan..halfSpan. The top and bottom branches below span only
            // 0..span, because their width is one half span.
            ResultWriter.SetRangeValues(body, -halfSpan, halfSpan);
            ResultWriter.SetLabel(body, heightValue);
            chart.Sectors.Add(body);
            // suffix is bdI when context.Name equals bet, and q otherwise. Only a non-empty suffix
            // makes the top branch read its own CAy, CAZ and bKM variables; otherwise it reuses
            // the base radius, height, span and inner height.
            string suffix = ((context.Name != Resources.Strings.bet()) ? Resources.Strings.q() : Resources.Strings.bdI());
            double topRadius = ((suffix.Length > 0) ? context.GetVariable(Resources.Strings.CAy()) : radius);
            double topHeight = ((suffix.Length > 0) ? context.GetVariable(Resources.Strings.CAZ()) : height);
            Quantity topRadiusValue = ((suffix.Length > 0) ? ShapeBuilder2.ReadValue(context, Resources.Strings.CAy()) : radiusValue);
            Quantity topHeightValue = ((suffix.Length > 0) ? ShapeBuilder2.ReadValue(context, Resources.Strings.CAZ()) : heightValue);
            Quantity topSpan = ((suffix.Length > 0) ? Quantity.Max(topRadiusValue - wallValue, topHeightValue / (Quantity)2.0 + (Quantity)1.0) : halfSpan);
            Quantity topInnerHeight = ((suffix.Length > 0) ? Quantity.Min(ShapeBuilder2.ReadValue(context, Resources.Strings.bKM()) * (Quantity)0.9, topHeightValue - (Quantity)2.0) : innerHeight);
            double topWidth = topSpan.Value;
            // The top body starts at the origin and is rotated toward +Y by ComputeAngle. Its
            // width is topWidth, a half span, unlike the main body's 2 * halfWidth.
            SectorConfig topBody = ShapeBuilder2.CreateShape(Resources.Strings.bDB(), Resources.Strings.CAz(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3], ShapeBuilder2.ComputeAngle(new Vector3(0.0, 1.0, 0.0)), new (string, double)[2]
            {
                (Resources.Strings.BNo(), topHeight),
                (Resources.Strings.BNP(), topWidth)
            });
            ResultWriter.SetRangeValues(topBody, (Quantity)0.0, topSpan);
            ResultWriter.SetLabel(topBody, topHeightValue);
            chart.Sectors.Add(topBody);
            // The inner void uses the same placement and width as the body, with only its height
            // reduced to innerHeight.
            SectorConfig innerBody = ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.bqj(), Resources.Strings.beY(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3]
            {
                0.0 - halfWidth,
                0.0,
                0.0
            }, ShapeBuilder2.BaseRotation, new (string, double)[2]
            {
                (Resources.Strings.BNo(), innerHeight.Value),
                (Resources.Strings.BNP(), 2.0 * halfWidth)
            }));
            ResultWriter.SetRangeValues(innerBody, -halfSpan, halfSpan);
            ResultWriter.SetLabel(innerBody, innerHeight);
            chart.Sectors.Add(innerBody);
            SectorConfig topInnerBody = ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.CaD(), Resources.Strings.Cad(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3], ShapeBuilder2.ComputeAngle(new Vector3(0.0, 1.0, 0.0)), new (string, double)[2]
            {
                (Resources.Strings.BNo(), topInnerHeight.Value),
                (Resources.Strings.BNP(), topWidth)
            }));
            ResultWriter.SetRangeValues(topInnerBody, (Quantity)0.0, topSpan);
            ResultWriter.SetLabel(topInnerBody, topInnerHeight);
            chart.Sectors.Add(topInnerBody);
            // Rotated parts are placed at -radius and +radius on X, facing outward, and at
            // topRadius on Y. Only the top part receives suffix.
            ShapeBuilder2.AddRotatedPart(chart, context, Resources.Strings.bDb(), Resources.Strings.bNK(), new Vector3(0.0 - radius, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), radiusValue, Resources.Strings.q());
            ShapeBuilder2.AddRotatedPart(chart, context, Resources.Strings.bEC(), Resources.Strings.bNL(), new Vector3(radius, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), radiusValue, Resources.Strings.q());
            ShapeBuilder2.AddRotatedPart(chart, context, Resources.Strings.CaB(), Resources.Strings.CGw(), new Vector3(0.0, topRadius, 0.0), new Vector3(0.0, 1.0, 0.0), topRadiusValue, suffix);
            // The bottom branch is added only when context.Name equals rW. It reuses the base
            // radius, height and spans, mirrored toward -Y.
            bool hasBottom = context.Name == Resources.Strings.rW();
            SeriesConfig topSeries;
            if (hasBottom) {
                SectorConfig bottomBody = ShapeBuilder2.CreateShape(Resources.Strings.CaA(), Resources.Strings.Caa(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3], ShapeBuilder2.ComputeAngle(new Vector3(0.0, -1.0, 0.0)), new (string, double)[2]
                {
                    (Resources.Strings.BNo(), height),
                    (Resources.Strings.BNP(), halfWidth)
                });
                ResultWriter.SetRangeValues(bottomBody, (Quantity)0.0, halfSpan);
                ResultWriter.SetLabel(bottomBody, heightValue);
                chart.Sectors.Add(bottomBody);
                SectorConfig bottomInnerBody = ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.CaE(), Resources.Strings.Cae(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3], ShapeBuilder2.ComputeAngle(new Vector3(0.0, -1.0, 0.0)), new (string, double)[2]
                {
                    (Resources.Strings.BNo(), innerHeight.Value),
                    (Resources.Strings.BNP(), halfWidth)
                }));
                ResultWriter.SetRangeValues(bottomInnerBody, (Quantity)0.0, halfSpan);
                ResultWriter.SetLabel(bottomInnerBody, innerHeight);
                chart.Sectors.Add(bottomInnerBody);
                ShapeBuilder2.AddRotatedPart(chart, context, Resources.Strings.CaC(), Resources.Strings.CGX(), new Vector3(0.0, 0.0 - radius, 0.0), new Vector3(0.0, -1.0, 0.0), radiusValue, Resources.Strings.q());
            }
            chart.Series.Add(ShapeBuilder2.CreateOffsetLine(Resources.Strings.baU(), Resources.Strings.q(), context, new Vector3(0.0 - radius, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), radiusValue));
            chart.Series.Add(ShapeBuilder2.CreateOffsetLine(Resources.Strings.bBF(), Resources.Strings.q(), context, new Vector3(radius, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), radiusValue));
            topSeries = ShapeBuilder2.CreateOffsetLine(Resources.Strings.blB(), Resources.Strings.q(), context, new Vector3(0.0, topRadius, 0.0), new Vector3(0.0, 1.0, 0.0), topRadiusValue);
            // The top line is filled only when the top branch has its own suffixed dimensions.
            topSeries.IsFilled = suffix.Length > 0;
            chart.Series.Add(topSeries);
            // Series end up ordered left, right, top, then bottom when a bottom branch exists.
            if (hasBottom) {
                chart.Series.Add(ShapeBuilder2.CreateOffsetLine(Resources.Strings.CaF(), Resources.Strings.q(), context, new Vector3(0.0, 0.0 - radius, 0.0), new Vector3(0.0, -1.0, 0.0), radiusValue));
            }
            return chart;
        }

        /// <summary>
        /// Builds a standalone model. overrides replaces default thresholds by parameter title, and
        /// limit becomes every support marker's min and max and the chart's Offset.
        /// </summary>
        internal static ChartSettings BuildDefaultModel(IDictionary<string, double> overrides = null, double limit = 100.0) {
            ShapeBuilder2.TypedValueState state = new ShapeBuilder2.TypedValueState {
                A = new ChartSettings()
            };
            // The entry pair goes in before the per-parameter entries, so it is the first entry.
            ShapeBuilder2.AddEntryPair(state.A, Resources.Strings.CGx(), Resources.Strings.CGY(), false);
            for (int index = 0; index < DefaultParameters.Length; index++) {
                var parameter = DefaultParameters[index];
                // A parameter keeps its default threshold when overrides is null or lacks its
                // title. Keys in overrides that match no parameter title are ignored.
                state.A.Entries.Add(new DisplayOptions { Title = parameter.Item1, Description = parameter.Item1, Threshold = (overrides == null || !overrides.TryGetValue(parameter.Item1, out var overrideValue)) ? parameter.Item2 : overrideValue, IsEnabled = parameter.Item3, Footer = parameter.Item4 });
            }
            // Dimensions are resolved by key through state, after all entries above have been
            // added to state.A.
            Quantity width = ShapeBuilder2.ResolveTypedValue(Resources.Strings.CGy(), ref state);
            Quantity depth = ShapeBuilder2.ResolveTypedValue(Resources.Strings.CGZ(), ref state);
            Quantity height = ShapeBuilder2.ResolveTypedValue(Resources.Strings.CGz(), ref state);
            Quantity wall = ShapeBuilder2.ResolveTypedValue(Resources.Strings.CgA(), ref state);
            Quantity neckWidth = ShapeBuilder2.ResolveTypedValue(Resources.Strings.Cga(), ref state);
            Quantity neckHeight = ShapeBuilder2.ResolveTypedValue(Resources.Strings.bAU(), ref state);
            Quantity supportWidth = ShapeBuilder2.ResolveTypedValue(Resources.Strings.CgB(), ref state);
            SectorConfig body = ShapeBuilder2.CreateShape(Resources.Strings.bai(), Resources.Strings.Cgb(), Resources.Strings.aTH(), Resources.Strings.bai(), new double[3], null, new (string, double)[3]
            {
                (Resources.Strings.BNQ(), width.Value),
                (Resources.Strings.BOk(), depth.Value),
                (Resources.Strings.BNP(), height.Value)
            });
            // The outer body runs from 0 up to height on the vertical range.
            ResultWriter.SetRangeValues(body, (Quantity)0.0, height);
            ResultWriter.SetLabels(body, width, depth);
            state.A.Sectors.Add(body);
            // The inner void is inset by the wall on every side. Example: width 200, depth 150,
            // height 300, wall 10 give inner 180 by 130, placed at z = 10 with height 290 - 10 =
            // 280, so its range is 10..290.
            Quantity innerWidth = width - wall * (Quantity)2.0;
            Quantity innerDepth = depth - wall * (Quantity)2.0;
            Quantity innerTop = height - wall;
            SectorConfig innerBody = ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.bhr(), Resources.Strings.bhS(), Resources.Strings.aTH(), Resources.Strings.q(), new double[3] { 0.0, 0.0, wall.Value }, null, new (string, double)[3]
            {
                (Resources.Strings.BNQ(), innerWidth.Value),
                (Resources.Strings.BOk(), innerDepth.Value),
                (Resources.Strings.BNP(), (innerTop - wall).Value)
            }));
            ResultWriter.SetRangeValues(innerBody, wall, innerTop);
            ResultWriter.SetLabels(innerBody, innerWidth, innerDepth);
            state.A.Sectors.Add(innerBody);
            // The neck sits on top of the body at z = height, so its range is height..height +
            // neckHeight.
            SectorConfig neck = ShapeBuilder2.CreateShape(Resources.Strings.bhO(), Resources.Strings.CgC(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3] { 0.0, 0.0, height.Value }, null, new (string, double)[2]
            {
                (Resources.Strings.BNo(), neckWidth.Value),
                (Resources.Strings.BNP(), neckHeight.Value)
            });
            ResultWriter.SetRangeValues(neck, height, height + neckHeight);
            ResultWriter.SetLabel(neck, neckWidth);
            state.A.Sectors.Add(neck);
            Quantity capBase = height + neckHeight;
            // The cap is 40 wider than the neck in both directions and always 20 tall. Example:
            // neckWidth 60 gives a 100 by 100 cap.
            Quantity capSize = neckWidth + (Quantity)40.0;
            SectorConfig cap = ShapeBuilder2.CreateShape(Resources.Strings.aIM(), Resources.Strings.bfg(), Resources.Strings.aTH(), Resources.Strings.bai(), new double[3] { 0.0, 0.0, capBase.Value }, null, new (string, double)[3]
            {
                (Resources.Strings.BNQ(), capSize.Value),
                (Resources.Strings.BOk(), capSize.Value),
                (Resources.Strings.BNP(), 20.0)
            });
            ResultWriter.SetRangeValues(cap, capBase, capBase + (Quantity)20.0);
            ResultWriter.SetLabels(cap, capSize, capSize);
            cap.Extras[Resources.Strings.BVI()] = Resources.Strings.Cgc();
            state.A.Sectors.Add(cap);
            // Each tuple holds a support name, a sign for the -X or +X side, and a fixed elevation
            // for that side.
            var sides = new (string, double, double)[2]
            {
                (Resources.Strings.CgD(), -1.0, 300.0),
                (Resources.Strings.Cgd(), 1.0, 280.0)
            };
            for (int index = 0; index < sides.Length; index++) {
                var side = sides[index];
                string sideName = side.Item1;
                double direction = side.Item2;
                double elevation = side.Item3;
                // Every support is 40 long and starts 10 inside the half width. Example: width 200
                // gives start 90 and end 130, so the left support sits at x = -90 and its marker
                // at x = -130.
                Quantity start = width / (Quantity)2.0 - (Quantity)10.0;
                Quantity end = width / (Quantity)2.0 + (Quantity)30.0;
                SectorConfig support = ShapeBuilder2.CreateShape(sideName, (sideName == Resources.Strings.CgD()) ? Resources.Strings.bBe() : Resources.Strings.bBf(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
                {
                    direction * start.Value,
                    0.0,
                    elevation
                }, ShapeBuilder2.ComputeAngle(new Vector3(direction, 0.0, 0.0)), new (string, double)[2]
                {
                    (Resources.Strings.BNo(), supportWidth.Value),
                    (Resources.Strings.BNP(), (end - start).Value)
                });
                ResultWriter.SetRangeValues(support, start, end);
                ResultWriter.SetLabel(support, supportWidth);
                state.A.Sectors.Add(support);
                // The marker sits at the outer end of the support, points away from the body, and
                // takes end as its offset.
                SeriesConfig series = ShapeBuilder2.CreateMarker((sideName == Resources.Strings.CgD()) ? Resources.Strings.bcp() : Resources.Strings.bcq(), (sideName == Resources.Strings.CgD()) ? Resources.Strings.aVe() : Resources.Strings.Ty(), new Vector3(direction * end.Value, 0.0, elevation), new Vector3(direction, 0.0, 0.0), end);
                series.Axis = Resources.Strings.aUI();
                // limit is used as both the lower and the upper limit, so the marker's range
                // collapses to that single value.
                series.MinLimit = limit;
                series.MaxLimit = limit;
                state.A.Series.Add(series);
            }
            state.A.CurrencyCode = Resources.Strings.BUv();
            state.A.IsEnabled = true;
            state.A.DefaultName = Resources.Strings.CgE();
            state.A.Source = Resources.Strings.Cge();
            state.A.DefaultCode = Resources.Strings.CgF();
            state.A.Units.Add(new UnitCatalog {
                Prefix = Resources.Strings.CGJ(),
                Symbol = Resources.Strings.RJ(),
                DefaultUnit = Resources.Strings.Cgf()
            });
            state.A.Footer = Resources.Strings.aZi();
            state.A.Offset = limit;
            // Extents are applied once every sector and series is present, with the same chart
            // passed as both arguments.
            ShapeBuilder2.ApplyExtents(state.A, state.A);
            return state.A;
        }

        /// <summary>
        /// Builds a flat section centred on the origin. When IsKindMatch holds, the chart, already
        /// holding its entry, is handed to BuildHalfProfile instead.
        /// </summary>
        private static ChartSettings BuildSimpleSection(EvaluationContext context) {
            ChartSettings chart = new ChartSettings();
            ShapeBuilder2.AddLocalizedEntry(chart, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);
            double width = context.GetVariable(Resources.Strings.asr());
            double height = context.GetVariable(Resources.Strings.bAQ());
            double inner = context.GetVariable(Resources.Strings.BUI());
            Quantity halfWidth = ShapeBuilder2.ReadValue(context, Resources.Strings.asr()) / (Quantity)2.0;
            if (ShapeBuilder2.IsKindMatch(context)) {
                return ShapeBuilder2.BuildHalfProfile(chart, context);
            }
            // For Type Bmf the body is a surface from BuildRadialPoints(height * 1.08) spanning
            // -width/2..width/2. Otherwise it is a shape of the given height and width.
            SectorConfig body = ((context.Type != Resources.Strings.Bmf()) ? ShapeBuilder2.CreateShape(Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                0.0 - width / 2.0,
                0.0,
                0.0
            }, ShapeBuilder2.BaseRotation, new (string, double)[2]
            {
                (Resources.Strings.BNo(), height),
                (Resources.Strings.BNP(), width)
            }) : ShapeBuilder2.CreateSurface(Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.bai(), ShapeBuilder2.BuildRadialPoints(height * 1.08), new double[3], ShapeBuilder2.BaseRotation, 0.0 - width / 2.0, width / 2.0));
            // Only the shape body gets a height label. Both variants get the range set below.
            if (context.Type != Resources.Strings.Bmf()) {
                ResultWriter.SetLabel(body, ShapeBuilder2.ReadValue(context, Resources.Strings.bAQ()));
            }
            ResultWriter.SetRangeValues(body, -halfWidth, halfWidth);
            chart.Sectors.Add(body);
            SectorConfig innerBody = ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.bEQ(), Resources.Strings.bat(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3]
            {
                0.0 - width / 2.0,
                0.0,
                0.0
            }, ShapeBuilder2.BaseRotation, new (string, double)[2]
            {
                (Resources.Strings.BNo(), inner),
                (Resources.Strings.BNP(), width)
            }));
            ResultWriter.SetRangeValues(innerBody, -halfWidth, halfWidth);
            ResultWriter.SetLabel(innerBody, ShapeBuilder2.ReadValue(context, Resources.Strings.BUI()));
            chart.Sectors.Add(innerBody);
            // Markers sit at each outer edge, point outward, and carry half the width as their
            // offset.
            chart.Series.Add(ShapeBuilder2.CreateMarker(Resources.Strings.baU(), Resources.Strings.q(), new Vector3(0.0 - width / 2.0, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), halfWidth));
            chart.Series.Add(ShapeBuilder2.CreateMarker(Resources.Strings.bBF(), Resources.Strings.q(), new Vector3(width / 2.0, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), halfWidth));
            return chart;
        }

        /// <summary>
        /// The four base keys are always required. bAQ is added for Type Bme or an IsKindMatch
        /// context, and bAr only for IsKindMatch, so a matching context needs six keys.
        /// </summary>
        private static string[] GetRequiredKeys(EvaluationContext context) {
            List<string> list = new List<string>
            {
                Resources.Strings.CAY(),
                Resources.Strings.CAX(),
                Resources.Strings.baR(),
                Resources.Strings.BUI()
            };
            if (context.Type == Resources.Strings.Bme() || ShapeBuilder2.IsKindMatch(context)) {
                list.Add(Resources.Strings.bAQ());
            }
            if (ShapeBuilder2.IsKindMatch(context)) {
                list.Add(Resources.Strings.bAr());
            }
            return list.ToArray();
        }

        /// <summary>
        /// Without IsKindMatch the marker is placed as given. With it, both the position and the
        /// offset move back by the wall. Example: position x = 50, direction +X, wall 5 give x = 45
        /// and offset - 5.
        /// </summary>
        private static SeriesConfig CreateOffsetLine(string name, string label, EvaluationContext context, Vector3 position, Vector3 direction, Quantity offset) {
            if (!ShapeBuilder2.IsKindMatch(context)) {
                return CreateMarker(name, label, position, direction, offset);
            }
            double wall = context.GetVariable(Resources.Strings.baR());
            Quantity wallValue = ShapeBuilder2.ReadValue(context, Resources.Strings.baR());
            return CreateMarker(name, label, position - direction * wall, direction, offset - wallValue);
        }

        private static double[] ToDoubleArray(Vector3 vector) {
            return new double[3] { vector.X, vector.Y, vector.Z };
        }

        /// <summary>
        /// Adds three sectors at one edge: a wall-thick body, a rim, and a void. The body spans
        /// position - direction * wall to position, so its range is offset - wall..offset. suffix
        /// is appended to the bAQ and bAr keys.
        /// </summary>
        private static void AddDimensionPair(ChartSettings chart, EvaluationContext context, string name, string label, Vector3 position, Vector3 direction, Quantity offset, string suffix, string category = "corpo") {
            string heightKey = Resources.Strings.bAQ() + suffix;
            string innerKey = Resources.Strings.bAr() + suffix;
            double height = context.GetVariable(heightKey);
            double inner = context.GetVariable(innerKey);
            double wall = context.GetVariable(Resources.Strings.baR());
            Quantity heightValue = ShapeBuilder2.ReadValue(context, heightKey);
            Quantity innerValue = ShapeBuilder2.ReadValue(context, innerKey);
            Quantity wallValue = ShapeBuilder2.ReadValue(context, Resources.Strings.baR());
            Vector3 start = position - direction * wall;
            SectorConfig body = ShapeBuilder2.CreateShape(name, label, Resources.Strings.BnL(), category, ShapeBuilder2.ToDoubleArray(start), ShapeBuilder2.ComputeAngle(direction), new (string, double)[2]
            {
                (Resources.Strings.BNo(), height),
                (Resources.Strings.BNP(), wall)
            });
            ResultWriter.SetRangeValues(body, offset - wallValue, offset);
            ResultWriter.SetLabel(body, heightValue);
            chart.Sectors.Add(body);
            // The rim depth is max(1.5, 0.08 * context.Value) passed through RoundToTenth.
            // Example: Value 50 gives 4.0, while Value 10 gives 0.8, so 1.5 is used.
            double rimDepth = ShapeBuilder2.RoundToTenth(Math.Max(1.5, 0.08 * context.Value));
            SectorConfig rim = ShapeBuilder2.CreateShape(name + Resources.Strings.blX(), label + Resources.Strings.blx(), Resources.Strings.BnL(), category, ShapeBuilder2.ToDoubleArray(position - direction * rimDepth), ShapeBuilder2.ComputeAngle(direction), new (string, double)[2]
            {
                (Resources.Strings.BNo(), height * 1.06),
                (Resources.Strings.BNP(), rimDepth)
            });
            ResultWriter.SetRangeValues(rim, offset - (Quantity)rimDepth, offset);
            ResultWriter.SetLabel(rim, heightValue * (Quantity)1.06);
            chart.Sectors.Add(rim);
            SectorConfig innerBody = ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(name + Resources.Strings.bBd(), label + Resources.Strings.bBE(), Resources.Strings.BnL(), Resources.Strings.q(), ShapeBuilder2.ToDoubleArray(start), ShapeBuilder2.ComputeAngle(direction), new (string, double)[2]
            {
                (Resources.Strings.BNo(), inner),
                (Resources.Strings.BNP(), wall + 0.01)
            }));
            // The void is 0.01 thicker than the wall and reaches 0.01 past offset, so it extends
            // slightly beyond the body's outer face.
            ResultWriter.SetRangeValues(innerBody, offset - wallValue, offset + (Quantity)0.01);
            ResultWriter.SetLabel(innerBody, innerValue);
            chart.Sectors.Add(innerBody);
        }

        /// <summary>
        /// Builds the section for IsKindMatch contexts. The central body shrinks to halfWidth -
        /// wall on each side, and AddDimensionPair fills the wall-thick strips at both edges.
        /// </summary>
        private static ChartSettings BuildHalfProfile(ChartSettings chart, EvaluationContext context) {
            double width = context.GetVariable(Resources.Strings.asr());
            double height = context.GetVariable(Resources.Strings.bAQ());
            double inner = context.GetVariable(Resources.Strings.BUI());
            context.GetVariable(Resources.Strings.baR());
            Quantity halfWidth = ShapeBuilder2.ReadValue(context, Resources.Strings.asr()) / (Quantity)2.0;
            Quantity wallValue = ShapeBuilder2.ReadValue(context, Resources.Strings.baR());
            Quantity heightValue = ShapeBuilder2.ReadValue(context, Resources.Strings.bAQ());
            // Example: width 100 and wall 5 give halfWidth 50 and innerSpan 45. The body spans
            // -45..45, and the right-hand pair's body starts at 50 - 5 = 45, meeting it exactly.
            Quantity innerSpan = halfWidth - wallValue;
            double innerHalfWidth = innerSpan.Value;
            SectorConfig body = ShapeBuilder2.CreateShape(Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                0.0 - innerHalfWidth,
                0.0,
                0.0
            }, ShapeBuilder2.BaseRotation, new (string, double)[2]
            {
                (Resources.Strings.BNo(), height * 0.92),
                (Resources.Strings.BNP(), 2.0 * innerHalfWidth)
            });
            ResultWriter.SetRangeValues(body, -innerSpan, innerSpan);
            ResultWriter.SetLabel(body, heightValue * (Quantity)0.92);
            chart.Sectors.Add(body);
            SectorConfig innerBody = ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.bEQ(), Resources.Strings.bat(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3]
            {
                0.0 - innerHalfWidth,
                0.0,
                0.0
            }, ShapeBuilder2.BaseRotation, new (string, double)[2]
            {
                (Resources.Strings.BNo(), inner),
                (Resources.Strings.BNP(), 2.0 * innerHalfWidth)
            }));
            ResultWriter.SetRangeValues(innerBody, -innerSpan, innerSpan);
            ResultWriter.SetLabel(innerBody, ShapeBuilder2.ReadValue(context, Resources.Strings.BUI()));
            chart.Sectors.Add(innerBody);
            ShapeBuilder2.AddDimensionPair(chart, context, Resources.Strings.bNj(), Resources.Strings.bNK(), new Vector3(0.0 - width / 2.0, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), halfWidth, Resources.Strings.q(), Resources.Strings.bai());
            ShapeBuilder2.AddDimensionPair(chart, context, Resources.Strings.bNk(), Resources.Strings.bNL(), new Vector3(width / 2.0, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), halfWidth, Resources.Strings.q(), Resources.Strings.bai());
            chart.Series.Add(ShapeBuilder2.CreateOffsetLine(Resources.Strings.baU(), Resources.Strings.q(), context, new Vector3(0.0 - width / 2.0, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), halfWidth));
            chart.Series.Add(ShapeBuilder2.CreateOffsetLine(Resources.Strings.bBF(), Resources.Strings.q(), context, new Vector3(width / 2.0, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), halfWidth));
            return chart;
        }

        /// <summary>
        /// A single ScaledSource is shared by Transform and Evaluator, so both delegates run
        /// through the same transform.
        /// </summary>
        private static ColumnFormula CreateFeature(string id, string template, Func<double, double> transform, string label = "") {
            ScaledSource source = new ScaledSource { Transform = transform };
            return new ColumnFormula {
                Id = id,
                Template = template,
                Transform = new Func<double, double>(source.Apply),
                Evaluator = new Func<EvaluationContext, double>(source.Evaluate),
                Label = label
            };
        }

        /// <summary>
        /// This changes the given formula in place and returns that same object, with IsKindMatch
        /// as its condition.
        /// </summary>
        private static ColumnFormula AttachPredicate(ColumnFormula formula) {
            formula.Condition = new Func<EvaluationContext, bool>(IsKindMatch);
            return formula;
        }

        /// <summary>
        /// The ProductRecordEnumerator itself is returned, built with -2 and with Source set to
        /// componentType.
        /// </summary>
        public static IEnumerable<(string, string, string)> EnumerateLabels(ComponentType componentType) {
            ShapeBuilder2.ProductRecordEnumerator enumerator = new ShapeBuilder2.ProductRecordEnumerator(-2);
            enumerator.Source = componentType;
            return enumerator;
        }

        /// <summary>
        /// A non-empty Hint gives max(15, 60 percent of span rounded to a multiple of 5). Example:
        /// span 100 gives 60, and span 20 gives round(2.4) * 5 = 10, raised to 15. Math.Round
        /// rounds halves to even, so 2.5 becomes 2. An empty Hint returns 0.
        /// </summary>
        public static double ComputeTickSpacing(ComponentType componentType, double span) {
            if (componentType.Hint.Length != 0) {
                return Math.Max(15.0, Math.Round(span * 0.6 / 5.0) * 5.0);
            }
            return 0.0;
        }
    }
}
