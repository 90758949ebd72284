/*
 * Sets up two component types and builds chart settings for front, back and side views from an
 * EvaluationContext, with helpers for profile shapes and dimension labels. ConfigureParts is the
 * setup step. It finds the two entries, sets their options and formula conditions, inserts a width
 * formula, wraps evaluators so they share one TripleMeasurer, and registers a series with a
 * per-type profile delegate. BuildFront, BuildBack and BuildSide each return a ChartSettings
 * filled with ranges, splines and segmented parts. Their sizes are derived from the context value
 * and variables and rounded with RoundToTenth. ComputeDimensions sizes label boxes for
 * ComputeThickness and AddDimensionLabels, and AddDimensionLabels also uses BuildLabelTexts and
 * AddLegendItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Changes the ComponentType objects in the given list in place. Either lookup may return
        /// null, and that type is then left untouched and skipped in the loop.
        /// </summary>
        private static void ConfigureParts(List<ComponentType> componentTypes)
        {
            EntryCollection entries = new EntryCollection { Items = componentTypes };
            ComponentType primary = FindEntryOrDefault(Resources.Strings.aTI(), ref entries);
            ComponentType secondary = FindEntryOrDefault(Resources.Strings.bbZ(), ref entries);

            if (primary != null)
            {
                primary.EmptyOptions = new[] { Resources.Strings.aBo(), Resources.Strings.biD() };
                primary.Category = Resources.Strings.agm();
            }

            if (secondary != null)
            {
                secondary.EmptyOptions = new[] { Resources.Strings.bid(), Resources.Strings.biE(), Resources.Strings.bie() };
                secondary.Category = Resources.Strings.agm();
            }

            // Per-type numbers written into the measurer later: size, padding, width and gap. A
            // null type from a failed lookup is skipped inside the loop.
            foreach ((ComponentType componentType, double size, double padding, double width, double gap) in new (ComponentType, double, double, double, double)[]
            {
                (primary, 0.6, 1000.0, 3000.0, 800.0),
                (secondary, 0.5, 1000.0, 4000.0, 1000.0)
            })
            {
                // A new measurer is made on each pass, so each type gets its own. That one
                // instance is passed to every selector built below and to AddPipeSeries through
                // MeasureTriple.
                var measurer = new TripleMeasurer();
                if (componentType == null)
                {
                    continue;
                }

                // Both formula ids get the same non-bridge condition, and an id with no formula is
                // skipped. The width formula added below uses IsBridgeType instead, so it covers
                // the other case.
                foreach (string id in new[] { Resources.Strings.BNQ(), Resources.Strings.bbF() })
                {
                    ColumnFormula formula = componentType.FindById(id);
                    if (formula != null)
                    {
                        formula.Condition = CachedDelegates.Instance.IsNotBridgeType;
                    }
                }

                // The width formula is only added when no formula with that id exists yet, so
                // running this again does not insert a second copy.
                if (componentType.FindById(Resources.Strings.bAw()) == null)
                {
                    var converter = new CurveConverter { Source = componentType.FindById(Resources.Strings.BNQ()) };
                    var widthFormula = new ColumnFormula
                    {
                        Id = Resources.Strings.bAw(),
                        Template = Resources.Strings.biF(),
                        Transform = converter.ConvertCurve,
                        Condition = IsBridgeType
                    };
                    // The width formula goes just before its source formula. If the source is null
                    // or not in Items, IndexOf gives -1 and Math.Max turns that into 0, so the
                    // formula goes first.
                    componentType.Items.Insert(Math.Max(0, componentType.Items.IndexOf(converter.Source)), widthFormula);
                }

                // EmptyOptions was set above for both found types, so index 0 exists here. The
                // first option becomes the measurer's kind.
                measurer.Kind = componentType.EmptyOptions[0];
                // Each matching formula's evaluator is replaced by a selector that holds the
                // original evaluator and the shared measurer. A formula whose evaluator is null
                // keeps it as it is.
                foreach (ColumnFormula item in componentType.Items.Where(CachedDelegates.Instance.FormulaIsKindB))
                {
                    var selector = new MeasureSelector { Measurer = measurer, Inner = item.Evaluator };
                    if (selector.Inner != null)
                    {
                        item.Evaluator = selector.ComputeWithKind;
                    }
                }

                measurer.Size = size;
                measurer.Padding = padding;
                measurer.Width = width;
                measurer.Gap = gap;

                Func<EvaluationContext, double, (double, double, double)> profile;
                // The profile is picked by reference: the primary type gets ShapeProfileN and
                // every other type gets ShapeProfileO.
                if (!ReferenceEquals(componentType, primary))
                {
                    profile = CachedDelegates.Instance.ShapeProfileO;
                }
                else
                {
                    profile = CachedDelegates.Instance.ShapeProfileN;
                }

                // Samples and magnitude come from ProfilesByName under the type's identifier. The
                // last argument is true only for the secondary type.
                AddPipeSeries(componentType, Resources.Strings.bby(), ProfilesByName[componentType.Identifier].Samples, ProfilesByName[componentType.Identifier].Magnitude, null, measurer.MeasureTriple, profile, ReferenceEquals(componentType, secondary));
                componentType.Resolver = CachedDelegates.Instance.GetFilterOResult;
            }
        }

        /// <summary>
        /// Bridge contexts get a branch model built here from flange, width and depth values. Other
        /// contexts get the overlay chart. In both cases the mirror step further down runs unless
        /// the code equals the alternate code.
        /// </summary>
        private static ChartSettings BuildFront(EvaluationContext context)
        {
            bool isBridge = IsBridgeType(context);
            // Ordinal comparison, so the alternate case needs an exact match of the context code.
            bool isAlternate = (string.CompareOrdinal(context.Code, Resources.Strings.biE()) == 0);

            ChartSettings settings;
            if (!isBridge)
            {
                settings = BuildOverlayChart(context, isAlternate);
            }
            else
            {
                settings = BuildBranchModel(context, false);

                AddAnnotation(settings, Resources.Strings.bIV(), Resources.Strings.bif(), Resources.Strings.biG(), 50);

                Quantity flangeEnd = ReadValue(context, Resources.Strings.BNP());
                Quantity width = ReadValue(context, Resources.Strings.bAw());
                double value = context.Value;
                double depth = context.GetVariable(Resources.Strings.bCn());

                // Clearances grow with the context value. For a value of 100, clearance is max(20,
                // 30) = 30, gap is 20, recess is 45 and offset is max(80, 130) = 130. The Math.Max
                // floors only apply when the value is negative.
                double clearance = RoundToTenth(Math.Max(20.0, 0.10 * value + 20.0));
                double gap = RoundToTenth(0.05 * value + 15.0);
                double recess = RoundToTenth(0.05 * value + 40.0);
                double offset = RoundToTenth(Math.Max(80.0, 0.5 * value + 80.0));

                // The fitted parts start past the flange end by the offset.
                Quantity start = (flangeEnd + (Quantity)offset);
                // Length comes from a fresh evaluation of the item with the same name, run through
                // PropagateSize, rather than from this context. It reads the same variable id as
                // the width quantity above.
                double length = PropagateSize(context, CreateEvaluation(FindItemByName(context.Name), value, context.Code, null, null, 0.0)).GetVariable(Resources.Strings.bAw());

                // The first range runs from 0 to 0.6 × depth. The second ends at the flange end
                // and is recess long. Each is widened by twice its own clearance over the width
                // quantity. The first range's heading depends on whether the context name matches
                // the primary entry's name.
                AddRange(settings, Resources.Strings.BOh(), (context.Name == Resources.Strings.aTI()) ? Resources.Strings.biH() : Resources.Strings.big(), Resources.Strings.bai(), (Quantity)0d, (Quantity)RoundToTenth(0.6 * depth), width + (Quantity)RoundToTenth(2.0 * clearance), 0d, 0d);
                AddRange(settings, Resources.Strings.bIR(), Resources.Strings.bIr(), Resources.Strings.bai(), flangeEnd - (Quantity)recess, flangeEnd, width + (Quantity)RoundToTenth(2.0 * gap), 0d, 0d);

                // Reach is capped at 600 and shift is minus a quarter of the length. For a length
                // of 1000: reach is 300, shift is -250, and spread (below) is 250.
                double reach = RoundToTenth(Math.Min(600.0, 0.30 * length));
                double collar = RoundToTenth(0.5 * offset + 60.0);
                double shift = -RoundToTenth(length / 4.0);
                // Three parts are stacked end to end from start: the collar segment, then 8 units,
                // then 12 units (collar+8 to collar+20). All share the same shift and tag.
                TagShape(AddSizedPart(settings, Resources.Strings.bih(), Resources.Strings.biI(), Resources.Strings.bai(), start, start + (Quantity)collar, Quantity.FromNumber(reach + 120.0), Quantity.FromNumber(reach + 120.0), shift, 0d), Resources.Strings.bcE());
                TagShape(AddSizedPart(settings, Resources.Strings.bGf(), Resources.Strings.bii(), Resources.Strings.bIV(), start + (Quantity)collar, start + (Quantity)collar + (Quantity)8.0, Quantity.FromNumber(reach + 160.0), Quantity.FromNumber(reach + 160.0), shift, 0d), Resources.Strings.bcE());
                TagShape(AddSizedPart(settings, Resources.Strings.biJ(), Resources.Strings.bij(), Resources.Strings.bIV(), start + (Quantity)collar + (Quantity)8.0, start + (Quantity)collar + (Quantity)20.0, Quantity.FromNumber(120.0), Quantity.FromNumber(16.0), shift, 0d), Resources.Strings.bcE());

                double spread = RoundToTenth(Math.Min(length / 4.0, 600.0));
                // Two more ranges sit from start to start+300 and from there to start+330. Both
                // are raised by shift + reach/2 + 160 and spread by the capped quarter length.
                TagShape(AddRange(settings, Resources.Strings.Bsq(), Resources.Strings.biK(), Resources.Strings.bIV(), start, start + (Quantity)300.0, Quantity.FromNumber(60.0), RoundToTenth(shift + reach / 2.0 + 160.0), spread), Resources.Strings.bcE());
                TagShape(AddRange(settings, Resources.Strings.bik(), Resources.Strings.biL(), Resources.Strings.bIV(), start + (Quantity)300.0, start + (Quantity)330.0, Quantity.FromNumber(120.0), RoundToTenth(shift + reach / 2.0 + 160.0), spread), Resources.Strings.bcE());

                AddBars(settings, context, false);
            }

            // For each of the three kinds, only the first sector found is mirrored. Sectors added
            // during the loop do not affect later lookups, because each FirstOrDefault matches a
            // different kind.
            if (!isAlternate)
            {
                string[] kinds = { Resources.Strings.bih(), Resources.Strings.bGf(), Resources.Strings.biJ() };
                for (int index = 0; index < kinds.Length; index++)
                {
                    var matcher = new KindMatcher { Kind = kinds[index] };
                    SectorConfig source = settings.Sectors.FirstOrDefault(matcher.MatchesKind);

                    if (source != null)
                    {
                        // The mirror flips the sign of the first two minimums and keeps the third.
                        SectorConfig mirror = source.Copy();
                        mirror.Key = matcher.Kind + Resources.Strings.bdI();
                        mirror.Heading = source.Heading + Resources.Strings.bil();
                        mirror.Minimums = new[] { -source.Minimums[0], -source.Minimums[1], source.Minimums[2] };
                        // Giving the mirror a new dictionary means the extra entry set next does
                        // not reach the source sector's Extras.
                        mirror.Extras = new Dictionary<string, string>(source.Extras);
                        mirror.Extras[Resources.Strings.BVI()] = Resources.Strings.biM();
                        settings.Sectors.Add(mirror);
                    }
                }

                settings.Entries.Add(new DisplayOptions
                {
                    Title = Resources.Strings.bim(),
                    Description = Resources.Strings.q(),
                    Footer = Resources.Strings.BpN(),
                    Threshold = 0d,
                    IsEnabled = true
                });

                settings.Tags.Add(Resources.Strings.biN());
            }

            return settings;
        }

        /// <summary>
        /// Starts from an empty ChartSettings rather than building on another view.
        /// </summary>
        private static ChartSettings BuildBack(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();

            AddEntryPair(settings, Resources.Strings.bin(), Resources.Strings.biO(), false);
            AddAnnotation(settings, Resources.Strings.BGu(), Resources.Strings.bio(), Resources.Strings.biP(), 40);

            Quantity outerWidth = ReadValue(context, Resources.Strings.asr());
            Quantity outerHeight = ReadValue(context, Resources.Strings.BNQ());
            Quantity bodyLength = ReadValue(context, Resources.Strings.BNP());
            Quantity bore = ReadValue(context, Resources.Strings.baR());
            double wall = context.GetVariable(Resources.Strings.BNp());
            double diameter = context.Value;
            // For a diameter of 100 and a wall of 5, outer diameter is 110 and spacing is 2000.
            double outerDiameter = RoundToTenth(diameter + 2.0 * wall);
            double span = context.GetVariable(Resources.Strings.asr());
            double spacing = RoundToTenth(10.0 * diameter + 1000.0);

            AddSpline(settings, Resources.Strings.bai(), Resources.Strings.bip(), Resources.Strings.bai(), (Quantity)0d, bodyLength, outerWidth, outerHeight, 0d, 0d);

            // The inner spline starts one wall in, runs one unit past the body length, and is
            // narrower by two walls in each dimension. It is marked void so it forms the hollow
            // inside the outer spline.
            AddSpline(settings, Resources.Strings.bhr(), Resources.Strings.biQ(), Resources.Strings.q(),
               (Quantity)wall,
               bodyLength + (Quantity)1.0,
               outerWidth - (Quantity)(2.0 * wall),
               outerHeight - (Quantity)(2.0 * wall),
               0d, 0d).IsVoid = true;

            int index = 0;
            // Two splines are placed at ±0.35 × spacing (±700 for spacing 2000). The 1-based index
            // keeps their keys and headings distinct.
            foreach (double position in new[] { -0.35 * spacing, 0.35 * spacing })
            {
                index++;
                AddSpline(settings, Resources.Strings.biq() + index.ToString(), Resources.Strings.biR() + index.ToString() + Resources.Strings.bir(), Resources.Strings.BGu(),
                   (Quantity)(-4.0),
                   (Quantity)0.0,
                   Quantity.FromNumber(RoundToTenth(0.10 * diameter + 25.0)),
                   outerHeight + (Quantity)8.0,
                   RoundToTenth(position), 0d);
            }

            // The offset variable is clamped to ±limit, and limit is floored at 0. For a span of
            // 1000, diameter 100 and wall 5, limit is 445, so a variable of 600 becomes 445 and
            // centre is 945.
            double limit = Math.Max(0d, span / 2.0 - diameter / 2.0 - wall);
            double offset = Math.Min(limit, Math.Max(-limit, context.GetVariable(Resources.Strings.bfC())));
            double centre = span / 2.0 + offset;
            double roundedOffset = RoundToTenth(offset);
            // The origin uses the rounded offset. Every part below, the figure and the marker
            // share it.
            var origin = new Vector3(roundedOffset, 0, 0);
            string layer = Resources.Strings.biS();
            Quantity halfWall = (Quantity)(0.5 * wall);

            // All four parts point along the reversed forward vector from the same origin. The
            // first two start half a wall behind the origin.
            TagShape(AddSegmentedPart(settings, Resources.Strings.bis(), Resources.Strings.biT(), Resources.Strings.bai(), ForwardVector * -1.0, origin, -halfWall, Quantity.FromNumber(RoundToTenth(0.15 * diameter + 6.0)), Quantity.FromNumber(RoundToTenth(outerDiameter * 1.25))), layer);
            TagShape(AddSegmentedPart(settings, Resources.Strings.Ty(), Resources.Strings.bit(), Resources.Strings.bai(), ForwardVector * -1.0, origin, -halfWall, bore, Quantity.FromNumber(outerDiameter)), layer);
            // A thin band 4 units wide, centred on half the bore.
            TagShape(AddSegmentedPart(settings, Resources.Strings.biU(), Resources.Strings.biu(), Resources.Strings.bai(), ForwardVector * -1.0, origin, bore * (Quantity)0.5 - (Quantity)2.0, bore * (Quantity)0.5 + (Quantity)2.0, Quantity.FromNumber(RoundToTenth(outerDiameter * 1.06))), layer);
            TagShape(AddSegmentedPart(settings, Resources.Strings.biV(), Resources.Strings.biv(), Resources.Strings.bai(), ForwardVector * -1.0, origin, bore - Quantity.FromNumber(RoundToTenth(0.10 * diameter + 4.0)), bore, Quantity.FromNumber(RoundToTenth(outerDiameter * 1.04))), layer);
            // The figure reaches 0.01 past both the wall and the bore, so its ends lie just
            // outside the parts it overlaps.
            CreateFigure(settings, Resources.Strings.bEQ(), Resources.Strings.biW(), ForwardVector * -1.0, origin, (Quantity)(-(wall + 0.01)), bore + (Quantity)0.01, Quantity.FromNumber(diameter));

            settings.Series.Add(CreateMarker(Resources.Strings.bcq(), Resources.Strings.Ty(), origin, new Vector3(0, 0, -1)));
            settings.Entries.Add(new DisplayOptions
            {
                Title = Resources.Strings.biS(),
                Description = Resources.Strings.q(),
                Footer = Resources.Strings.BpN(),
                Threshold = 1.0,
                IsEnabled = true
            });

            settings.Tags.Add(Resources.Strings.biw());
            // The tag records the clamped offset and the derived centre, both rounded.
            settings.Tags.Add(Resources.Strings.biX() + RoundToTenth(offset).ToString() + Resources.Strings.bix() + RoundToTenth(centre).ToString() + Resources.Strings.biY());
            return settings;
        }

        /// <summary>
        /// Starts from BuildFrame and removes sectors and colors of certain kinds. If a matching
        /// color remains, it is renamed and recoloured.
        /// </summary>
        private static ChartSettings BuildSide(EvaluationContext context)
        {
            ChartSettings settings = BuildFrame(context);
            settings.Sectors.RemoveAll(CachedDelegates.Instance.SectorIsKindG);
            settings.Colors.RemoveAll(CachedDelegates.Instance.ColorIsKindI);

            HexColor color = settings.Colors.FirstOrDefault(CachedDelegates.Instance.ColorIsKindJ);
            if (color != null)
            {
                color.DisplayName = Resources.Strings.biy();
                color.HexValue = Resources.Strings.biZ();
            }

            AddAnnotation(settings, Resources.Strings.biz(), Resources.Strings.bJA(), Resources.Strings.bJa(), 30);
            AddAnnotation(settings, Resources.Strings.TZ(), Resources.Strings.bJB(), Resources.Strings.bJb(), 40);

            // Both measures are resolved before the width and depth variables are read below.
            ResolveMeasure(context, Resources.Strings.bAw());
            ResolveMeasure(context, Resources.Strings.baH());
            double value = context.Value;
            double baseHeight = context.GetVariable(Resources.Strings.bJC());
            double width = context.GetVariable(Resources.Strings.bAw());
            double depth = context.GetVariable(Resources.Strings.baH());

            // The centre sits one radius above the base height. For a width of 400: radius 200,
            // fillet max(8, 14) = 14, and centre height is the base height plus 200.
            double radius = RoundToTenth(width / 2.0);
            double centreHeight = RoundToTenth(baseHeight + 0.5 * width);
            var centre = new Vector3(0, 0, centreHeight);
            double halfDepth = RoundToTenth(depth / 2.0);
            double fillet = RoundToTenth(Math.Max(8.0, 0.035 * width));

            // The half-profile goes from the axis at -halfDepth, through a quarter-circle fillet
            // at the lower corner (angles 0 to π/2 in steps of π/8), up the side at x = radius,
            // through the mirrored upper fillet, and back to the axis at +halfDepth.
            var outline = new List<double[]>();
            outline.Add(new[] { 0.0, -halfDepth });
            for (int step = 0; step <= 4; step++)
            {
                double angle = step * Math.PI / 8.0;
                outline.Add(new[] { RoundToTenth(radius - fillet + fillet * Math.Sin(angle)), RoundToTenth(-halfDepth + fillet - fillet * Math.Cos(angle)) });
            }
            for (int step = 4; step >= 0; step--)
            {
                double angle = step * Math.PI / 8.0;
                outline.Add(new[] { RoundToTenth(radius - fillet + fillet * Math.Sin(angle)), RoundToTenth(halfDepth - fillet + fillet * Math.Cos(angle)) });
            }
            outline.Add(new[] { 0.0, halfDepth });

            SectorConfig body = CreateShape(Resources.Strings.bai(), Resources.Strings.bJc(), Resources.Strings.BnM(), Resources.Strings.bai(),
                        new[] { 0.0, 0.0, centreHeight }, (double[])BaseRotation.Clone(), Array.Empty<(string, double)>());
            // Distinct with PointComparer removes repeated points from the outline.
            body.Outer = new DataNode { Samples = outline.Distinct(new PointComparer()).ToList() };
            body.Ratio = 0d;
            body.FullCircle = 360d;
            // Inserted at index 0 so the body comes before every sector BuildFrame added.
            settings.Sectors.Insert(0, body);

            double lip = RoundToTenth(Math.Max(4.0, 0.006 * width));
            double rim = RoundToTenth(Math.Max(3.0, 0.004 * width));

            // Each side is built with the up axis negated (-1) or kept (+1). The side string is
            // added to the keys and, upper-cased, to the headings.
            foreach ((double direction, string side) in new (double, string)[] { (-1d, Resources.Strings.yv()), (1d, Resources.Strings.FQ()) })
            {
                // The lip starts 1 inside the half depth and reaches lip beyond it. Its diameter
                // is pulled in by 0.7 of the fillet on each side.
                AddSegmentedPart(settings, Resources.Strings.bJD() + side, Resources.Strings.bJd() + side.ToUpperInvariant() + Resources.Strings.bJE(), Resources.Strings.biz(), UpAxis * direction, centre,
                   Quantity.FromNumber(RoundToTenth(halfDepth - 1.0)),
                   Quantity.FromNumber(RoundToTenth(halfDepth + lip)),
                   Quantity.FromNumber(RoundToTenth(2.0 * (radius - fillet * 0.7))));
                AddSegmentedPart(settings, Resources.Strings.bJD() + side + Resources.Strings.bgJ(), Resources.Strings.bJd() + side.ToUpperInvariant() + Resources.Strings.bgj(), Resources.Strings.biz(), UpAxis * direction, centre,
                   Quantity.FromNumber(RoundToTenth(halfDepth - 2.0 * fillet)),
                   Quantity.FromNumber(RoundToTenth(halfDepth - fillet)),
                   Quantity.FromNumber(RoundToTenth(width + 2.0 * rim)));
            }

            double bandWidth = RoundToTenth(Math.Max(15.0, 0.04 * width));
            double bandRise = RoundToTenth(Math.Max(2.0, 0.004 * width));
            int index = 0;
            // Three bands at -0.3, 0 and +0.3 of the depth. Each is bandWidth wide around its
            // offset and stands bandRise proud of the body on each side.
            foreach (double bandOffset in new[] { -0.3 * depth, 0d, 0.3 * depth })
            {
                index++;
                AddSegmentedPart(settings, Resources.Strings.bJe() + index.ToString(), Resources.Strings.bJF() + index.ToString() + Resources.Strings.bam(), Resources.Strings.bIR(), UpAxis, centre,
                   Quantity.FromNumber(RoundToTenth(bandOffset - bandWidth / 2.0)),
                   Quantity.FromNumber(RoundToTenth(bandOffset + bandWidth / 2.0)),
                   Quantity.FromNumber(RoundToTenth(width + 2.0 * bandRise)));
            }

            double ribThickness = RoundToTenth(Math.Max(5.0, 0.012 * width));
            double ribOuter = RoundToTenth(0.38 * width);
            double ribInner = RoundToTenth(0.24 * width);
            // The square root is the distance from the centre to a chord of half-width ribInner.
            // Because ribInner (0.24 × width) is below the radius (0.5 × width), the root is real
            // for any positive width. For width 400 and base 0: 200 - √(40000 - 9216) + 12 ≈ 36.5.
            double ribSpacing = RoundToTenth(centreHeight - Math.Sqrt(radius * radius - ribInner * ribInner) + 0.03 * width);

            index = 0;
            foreach (double ribOffset in new[] { -0.3 * depth, 0.3 * depth })
            {
                index++;
                SectorConfig rib = new SectorConfig
                {
                    Key = Resources.Strings.bJf() + index.ToString(),
                    Heading = Resources.Strings.bJG() + index.ToString() + Resources.Strings.bJg(),
                    Theme = Resources.Strings.BnT(),
                    Kind = Resources.Strings.TZ(),
                    Minimums = new[] { RoundToTenth(ribOffset), 0.0, 0.0 },
                    Maximums = new double[3],
                    Remarks = Resources.Strings.agB()
                };
                // The outer and inner rectangles are both ribThickness wide. The inner one is
                // shorter (±ribInner against ±ribOuter).
                rib.Outer = new DataNode { Samples = new List<double[]> { new[] { -ribThickness / 2.0, -ribOuter }, new[] { ribThickness / 2.0, -ribOuter }, new[] { ribThickness / 2.0, ribOuter }, new[] { -ribThickness / 2.0, ribOuter } } };
                rib.Inner = new DataNode { Samples = new List<double[]> { new[] { -ribThickness / 2.0, -ribInner }, new[] { ribThickness / 2.0, -ribInner }, new[] { ribThickness / 2.0, ribInner }, new[] { -ribThickness / 2.0, ribInner } } };
                rib.Spacing = ribSpacing;
                settings.Sectors.Add(rib);

                // Adds a plate at each rib offset, one rib thick, 4 × thickness + 20 wide and 2 ×
                // ribOuter + 10 tall.
                AddSizedPart(settings, Resources.Strings.bJf() + index.ToString() + Resources.Strings.bJH(), Resources.Strings.bJG() + index.ToString() + Resources.Strings.bJh(), Resources.Strings.TZ(),
                   Quantity.FromNumber(0.0),
                   Quantity.FromNumber(RoundToTenth(ribThickness)),
                   Quantity.FromNumber(RoundToTenth(4 * ribThickness + 20.0)),
                   Quantity.FromNumber(RoundToTenth(2 * ribOuter + 10.0)),
                   RoundToTenth(ribOffset), 0d);
            }

            foreach (SeriesConfig series in settings.Series)
            {
                // Bounds is split into its length along the direction and a base point
                // perpendicular to it. Keeping the series' expression name keeps the position
                // symbolic.
                Vector3 direction = Vector3.FromArray(series.DefaultValues).Normalized;
                double along = Vector3.FromArray(series.Bounds).Dot(direction);
                Vector3 basePoint = Vector3.FromArray(series.Bounds) - direction * along;
                Quantity position = series.Name != null ? new Quantity(along, series.Name) : Quantity.FromNumber(along);
                double collarSize = ComputeAdjusted(value);
                double ringStep = RoundToTenth(0.12 * value + 4.0);

                string key = Resources.Strings.bJI() + series.Title.ToLowerInvariant();
                // Reach depends on the main axis of the direction. Along X it stops 5 inside the
                // half depth. Along Z it stops 5 below the body top. Otherwise it stops 5 inside
                // the radius.
                double reach = Math.Abs(direction.X) > 0.5 ? halfDepth - 5.0 : (Math.Abs(direction.Z) > 0.5 ? centreHeight + radius - 5.0 : radius - 5.0);

                // Any sector already using this key is removed first, so building again does not
                // pile up duplicates.
                settings.Sectors.RemoveAll((shape) => shape.Key == key);
                AddSegmentedPart(settings, key, Resources.Strings.bJi() + series.Title + Resources.Strings.dt(), Resources.Strings.BPU(), direction, basePoint,
                   Quantity.FromNumber(RoundToTenth(reach)), position, Quantity.FromNumber(collarSize));

                // Rings sit behind the position in steps of ringStep. For ringStep 10 they cover
                // [p-20, p-10], [p-40, p-30] and [p-60, p-50].
                for (int ring = 1; ring <= 3; ring++)
                {
                    AddSegmentedPart(settings, key + Resources.Strings.bHW() + ring.ToString(), Resources.Strings.bJJ() + ring.ToString() + Resources.Strings.dt(), Resources.Strings.BPU(), direction, basePoint,
                       position - (Quantity)(ringStep * (2 * ring)), position - (Quantity)(ringStep * (2 * ring - 1)), Quantity.FromNumber(RoundToTenth(collarSize * 1.06)));
                }
            }

            double nozzleOffset = RoundToTenth(-0.15 * depth);

            // The second nozzle part starts exactly where the first ends, at centreHeight + radius
            // + 0.35 × value + 18.
            AddSegmentedPart(settings, Resources.Strings.bJj(), Resources.Strings.bJK(), Resources.Strings.BPU(), ForwardVector, new Vector3(nozzleOffset, 0, 0),
               Quantity.FromNumber(RoundToTenth(centreHeight + radius - 4.0)), Quantity.FromNumber(RoundToTenth(centreHeight + radius + 0.35 * value + 18.0)), Quantity.FromNumber(RoundToTenth(0.30 * value + 12.0)));
            AddSegmentedPart(settings, Resources.Strings.bJk(), Resources.Strings.bJL(), Resources.Strings.biz(), ForwardVector, new Vector3(nozzleOffset, 0, 0),
               Quantity.FromNumber(RoundToTenth(centreHeight + radius + 0.35 * value + 18.0)), Quantity.FromNumber(RoundToTenth(centreHeight + radius + 0.45 * value + 24.0)), Quantity.FromNumber(RoundToTenth(0.36 * value + 14.0)));
            AddSegmentedPart(settings, Resources.Strings.bJl(), Resources.Strings.bJM(), Resources.Strings.biz(), DownVector * -1.0, new Vector3(RoundToTenth(0.05 * depth), 0, centreHeight),
               Quantity.FromNumber(RoundToTenth(radius - 5.0)), Quantity.FromNumber(RoundToTenth(radius + 10.0)), Quantity.FromNumber(RoundToTenth(0.16 * width)));

            settings.Tags.Add(Resources.Strings.bJm());
            return settings;
        }

        /// <summary>
        /// The points are mapped through ComputeCurvePair and deduplicated. The shape gets a zero
        /// origin and a null rotation, and is appended to the sectors.
        /// </summary>
        private static SectorConfig AddShape(ChartSettings settings, string key, string heading, string kind, List<double[]> points, double ratio = 0d, double fullCircle = 360d)
        {
            SectorConfig shape = CreateShape(key, heading + Resources.Strings.bJN(), Resources.Strings.BnM(), kind, new double[3], null, Array.Empty<(string, double)>());

            shape.Outer = new DataNode { Samples = points.Select(CachedDelegates.Instance.ComputeCurvePair).Distinct(new PointComparer()).ToList() };
            shape.Ratio = ratio;
            shape.FullCircle = fullCircle;
            settings.Sectors.Add(shape);
            return shape;
        }

        /// <summary>
        /// The x values are floored at 0 and both coordinates are rounded. A point within Manhattan
        /// distance 1.5 of the last kept point is dropped. For example, (10.5, 0.6) after (10, 0)
        /// is 1.1 away and is skipped.
        /// </summary>
        private static SectorConfig AddSimplifiedShape(ChartSettings settings, string key, string heading, string kind, List<double[]> points, double ratio = 0d, double fullCircle = 360d)
        {
            var simplified = new List<double[]>();
            foreach (var point in points)
            {
                var rounded = new[] { RoundToTenth(Math.Max(0.0, point[0])), RoundToTenth(point[1]) };
                if (simplified.Count > 0 && Math.Abs(simplified[simplified.Count - 1][0] - rounded[0]) + Math.Abs(simplified[simplified.Count - 1][1] - rounded[1]) < 1.5)
                {
                    continue;
                }
                simplified.Add(rounded);
            }

            // If more than three points remain and the last is within 1.5 of the first, the last
            // is dropped so the outline does not repeat its start.
            if (simplified.Count > 3 && Math.Abs(simplified[0][0] - simplified[simplified.Count - 1][0]) + Math.Abs(simplified[0][1] - simplified[simplified.Count - 1][1]) < 1.5)
            {
                simplified.RemoveAt(simplified.Count - 1);
            }

            return AddShape(settings, key, heading, kind, simplified, ratio, fullCircle);
        }

        /// <summary>
        /// Applies the minimum first and the maximum last, so if minimum is above maximum the
        /// result is maximum.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum) =>
            Math.Min(maximum, Math.Max(minimum, value));

        /// <summary>
        /// Adds segments + 1 points, both ends included. Angles are given in degrees. From 0 to 90
        /// with 2 segments, the points are at 0°, 45° and 90°.
        /// </summary>
        private static void AppendArc(List<double[]> points, double centreX, double centreY, double radius, double startAngle, double endAngle, int segments)
        {
            for (int index = 0; index <= segments; index++)
            {
                double angle = (startAngle + (endAngle - startAngle) * index / (double)segments) * Math.PI / 180.0;
                points.Add(new[] { centreX + radius * Math.Cos(angle), centreY + radius * Math.Sin(angle) });
            }
        }

        /// <summary>
        /// For size 20 with no limit: Left 38, Right 4 (3.9 clamped up), Top 2.5, Bottom 25, Width
        /// 28, Height 30.4, Spacing 10.4, Margin 41.
        /// </summary>
        private static Bounds ComputeDimensions(double size, double limit)
        {
            var dimensions = new Bounds
            {
                Left = RoundToTenth(1.7 * size + 4.0),
                Right = RoundToTenth(Clamp(3.5 + 0.02 * size, 4.0, 6.0)),
                Top = 2.5,
                Bottom = RoundToTenth(Math.Max(25.0, 0.7 * size)),
                Width = RoundToTenth(1.2 * size + 4.0),
                Height = RoundToTenth(1.22 * size + 6.0),
                Spacing = RoundToTenth(0.22 * size + 6.0),
                Margin = RoundToTenth(1.55 * size + 10.0)
            };

            // Clamping only happens with a positive limit. For size 20 and limit 200, Left 38 is
            // over 30, so Left stays max(30, 38) = 38, Margin becomes 38, Height becomes max(26,
            // 26) = 26, and Width becomes min(28, 24) = 24.
            if (limit > 0.0 && dimensions.Left > 0.15 * limit)
            {
                dimensions.IsClamped = true;
                dimensions.Left = RoundToTenth(Math.Max(0.15 * limit, dimensions.Width + 10.0));
                dimensions.Bottom = RoundToTenth(Math.Max(25.0, 0.5 * size));
                dimensions.Margin = Math.Min(dimensions.Margin, dimensions.Left);
                dimensions.Height = RoundToTenth(Math.Max(1.1 * size + 4.0, Math.Min(dimensions.Height, dimensions.Left - 12.0)));
                dimensions.Width = Math.Min(dimensions.Width, RoundToTenth(dimensions.Height - 2.0));
            }

            return dimensions;
        }

        internal static double ComputeThickness(double size)
        {
            // A limit of 0 means the box is never clamped. For size 20 the result is 2.5 + 4 + 25
            // = 31.5, which is also the cap AddDimensionLabels uses for clamped boxes.
            Bounds dimensions = ComputeDimensions(size, 0d);
            return RoundToTenth(dimensions.Top + dimensions.Right + dimensions.Bottom);
        }

        private static void AddDimensionLabels(ChartSettings settings, EvaluationContext context, Func<Vector3, double, double> upperProfile, Func<Vector3, double, double> lowerProfile, double limit,
                             Func<Vector3, Quantity> anchor = null, Quantity? span = null,
                             Dictionary<string, string> legends = null)
        {
            // Legends passed in by the caller take precedence. Generated texts only fill titles
            // that are not already present.
            legends = legends ?? new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> entry in BuildLabelTexts(settings))
            {
                if (!legends.ContainsKey(entry.Key))
                {
                    legends[entry.Key] = entry.Value;
                }
            }

            // Tagged sectors are removed and frame lines added before any section is drawn.
            settings.Sectors.RemoveAll(CachedDelegates.Instance.SectorHasTagMatch);
            AddFrameLines(settings);

            Quantity extension = ReadValue(context, Resources.Strings.bCl());
            var clampedNotes = new List<string>();

            foreach (SeriesConfig series in settings.Series.Where(CachedDelegates.Instance.SampleIsLow))
            {
                // The size comes from the series' max limit, then its min limit, then the context
                // value.
                double size = series.MaxLimit ?? series.MinLimit ?? context.Value;
                Bounds dimensions = ComputeDimensions(size, limit);
                Vector3 direction = Vector3.FromArray(series.DefaultValues).Normalized;
                double along = series.Bounds[2];
                // Here along is the third component of Bounds, but the base point is still found
                // by projecting Bounds onto the direction.
                Vector3 basePoint = Vector3.FromArray(series.Bounds) - direction * Vector3.FromArray(series.Bounds).Dot(direction);
                double upperStart = upperProfile(direction, along), upperMax = upperStart;
                double lowerStart = lowerProfile(direction, along), lowerMin = lowerStart;

                // Both profiles are sampled at 17 points covering ±Left/2 around along, to find
                // the highest upper value and lowest lower value near the label.
                for (int step = -8; step <= 8; step++)
                {
                    double sample = along + 0.5 * dimensions.Left * step / 8.0;
                    upperMax = Math.Max(upperMax, upperProfile(direction, sample));
                    lowerMin = Math.Min(lowerMin, lowerProfile(direction, sample));
                }

                upperStart = RoundToTenth(upperStart); upperMax = RoundToTenth(upperMax); lowerMin = RoundToTenth(lowerMin);

                // With an anchor, start and end are the anchor value and bottom is the anchor
                // minus the span (or the profile gap at along). Without one, start is the upper
                // maximum, end is the upper value at along, and bottom is the lower minimum.
                Quantity labelStart = anchor != null ? anchor(direction) : Quantity.FromNumber(upperMax);
                Quantity labelEnd = anchor != null ? labelStart : Quantity.FromNumber(upperStart);
                Quantity labelBottom = anchor != null ? labelStart - (span ?? Quantity.FromNumber(upperStart - lowerStart)) : Quantity.FromNumber(lowerMin);
                // A clamped box uses the smaller of the extension and the ComputeThickness-style
                // sum, which keeps clamped labels close.
                Quantity labelPosition = labelStart + (dimensions.IsClamped ? Quantity.Min(extension, Quantity.FromNumber(RoundToTenth(dimensions.Top + dimensions.Right + dimensions.Bottom))) : extension);
                // The series is updated in place, so another call starts from the moved bounds and
                // the new expression name.
                series.Bounds = ToDoubleArray(basePoint + direction * labelPosition.Value);
                series.Name = labelPosition.Expression;

                if (dimensions.IsClamped)
                {
                    clampedNotes.Add(series.Title + Resources.Strings.bJn() + size.ToString(Resources.Strings.i(), InvariantCulture) + Resources.Strings.bJO() + dimensions.Left.ToString(Resources.Strings.i(), InvariantCulture) + Resources.Strings.dt());
                }

                string legend = null;
                legends.TryGetValue(series.Title, out legend);

                DrawSection(settings, series.Title, direction, basePoint, labelStart, labelEnd, labelBottom, labelPosition, dimensions, size, legend);
            }

            settings.Tags.Add(Resources.Strings.bJo());

            // Each distinct legend text gets one entry, and AddLegendItem also skips titles
            // already present. These entries fall between the two tags added around this loop.
            foreach (string legend in legends.Values.Distinct())
            {
                AddLegendItem(settings, legend, 1.0);
            }

            settings.Tags.Add(Resources.Strings.bJP());

            // The note is only added when at least one box was clamped. It reports the 0.15 ×
            // limit cap and lists every clamped series.
            if (clampedNotes.Count > 0)
            {
                settings.Tags.Add(Resources.Strings.bJp() + RoundToTenth(0.15 * limit).ToString(Resources.Strings.i(), InvariantCulture) + Resources.Strings.bJQ() + string.Join(Resources.Strings.dr(), clampedNotes) + Resources.Strings.bJq());
            }
        }

        private static Dictionary<string, string> BuildLabelTexts(ChartSettings settings)
        {
            var texts = new Dictionary<string, string>();
            // Valid series are grouped by label kind. If titles repeat, the later series
            // overwrites the text of the earlier one.
            foreach (var group in settings.Series.Where(CachedDelegates.Instance.SampleIsValid).GroupBy(SelectLabelKind))
            {
                int number = 0;
                foreach (SeriesConfig series in group)
                {
                    number++;

                    // A number suffix is added only when the group has more than one series. A
                    // group of three gets numbers 1, 2 and 3 in series order.
                    texts[series.Title] = Resources.Strings.bJR() + group.Key +
                                (group.Count() > 1 ? Resources.Strings.es() + number.ToString() : Resources.Strings.q());
                }
            }

            return texts;
        }

        private static void AddLegendItem(ChartSettings settings, string title, double threshold)
        {
            // Looks for an entry with the same title, so calling this twice with the same title
            // adds only one entry.
            if (!settings.Entries.Any((x) => x.Title == title))
            {
                settings.Entries.Add(new DisplayOptions
                {
                    Title = title,
                    Description = Resources.Strings.q(),
                    Footer = Resources.Strings.BpN(),
                    Threshold = threshold,
                    IsEnabled = true
                });
            }
        }
    }
}
