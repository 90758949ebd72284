/*
 * Builds several chart models from an EvaluationContext: an angled scale face, a frame, a case, a
 * panel and an indicator. Each builder starts a ChartSettings, reads measures from the context by
 * key and derives extents from them. It then places sectors and series through the helpers shared
 * by this partial class, usually as pairs mirrored on two sides, and ends by adding layers or
 * tags. ContainsName looks up a wrapped name in a finished model. HookFirstEntry rewires the
 * delegates of one component in a list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Geometry;

namespace Charting;

internal static partial class ShapeBuilder2 {
    /// <summary>
    /// Builds a face whose two arms open by tanque_alpha degrees. The whole figure is turned by
    /// (180 - alpha) / 2 so that it is symmetric about the rotated frame.
    /// </summary>
    private static ChartSettings BuildScaleFace(EvaluationContext z, double tanque_alpha) {
        var x = new ChartSettings();
        AddSheetLabels(x, z);
        var div = CreateMetrics(z, false);
        // Alpha in radians. Only n3 uses it.
        double num1 = tanque_alpha * Math.PI / 180.0;
        // Tangent of half the angle, since alpha * pi / 360 is alpha / 2 in radians. For alpha =
        // 90 this is 1, and for alpha = 60 it is about 0.577.
        double num2 = Math.Tan(tanque_alpha * Math.PI / 360.0);
        // Rotation in degrees applied to every vector and shape below. For alpha = 90 it is 45,
        // and for alpha = 180 it is 0.
        var num3 = (180.0 - tanque_alpha) / 2.0;
        var lDG = z.GetVariable(Resources.Strings.bDr());
        var mho = div.Height.Value;
        var mho1 = div.Spacing.Value;
        Quantity associado = ResolveMeasure(z, Resources.Strings.bDr());
        Quantity B1 = ScaledOffset(z, 0.25, 10.0);
        // Start of each arm's items: the smaller of the rounded variable-based value and the
        // resolved measure scaled the same way, minus 1. For lDG = 10 and alpha = 90, the first
        // term is RoundToTenth(9.5) = 9.5.
        Quantity c = Quantity.Min(Quantity.FromNumber(RoundToTenth(lDG * num2 - 0.5)),
            associado * (Quantity)num2 - (Quantity)1.0);
        // End of each arm: the resolved measure scaled by the half-angle tangent plus a
        // context-scaled offset. The segments run from Origin to b.
        Quantity b = associado * (Quantity)num2 + B1;
        // Point (-lDG, -lDG * tan(alpha/2)) turned by num3. Its rounded X and Y position both
        // shapes below.
        Vector3 n1 = Rotate(new Vector3(-lDG, -lDG * num2, 0.0), num3);
        Vector3 n2 = Rotate(new Vector3(0.0, -1.0, 0.0), num3);
        // This is the unit direction 180 - alpha degrees away from n2, so the two arms in the
        // loop point 180 - alpha apart; with n2 this puts the arm's tangent point on the bend's arc.
        Vector3 n3 = Rotate(new Vector3(-Math.Sin(num1), Math.Cos(num1), 0.0), num3);
        // Main shape: placed at n1, turned by num3 about Z, with twice lDG, the metric height and
        // the angle as named parameters.
        x.Sectors.Add(CreateShape(Resources.Strings.rz(), Resources.Strings.bEH(), Resources.Strings.BTT(),
            Resources.Strings.bai(),
            new[] {
                RoundToTenth(n1.X), RoundToTenth(n1.Y), n1.Z
            }, new[] {
                0.0, 0.0, num3
            },
            new (string, double)[] {
                (Resources.Strings.BUl(), 2.0 * lDG), (Resources.Strings.BUM(), mho), (Resources.Strings.Tw(), tanque_alpha)
            }));
        // Void copy at the same place and rotation. Its height is capped at the smaller of the
        // spacing and height - 2, so it is never taller than height - 2.
        x.Sectors.Add(MarkAsVoid(CreateShape(Resources.Strings.bEh(),
            Resources.Strings.bEI(), Resources.Strings.BTT(), Resources.Strings.q(), new[] {
                RoundToTenth(n1.X), RoundToTenth(n1.Y), n1.Z
            }, new[] {
                0.0, 0.0, num3
            },
            new (string, double)[] {
                (Resources.Strings.BUl(), 2.0 * lDG), (Resources.Strings.BUM(), Math.Min(mho1, mho - 2.0)), (Resources.Strings.Tw(), tanque_alpha)
            }
        )));
        (string sufixo, Vector3 vetor)[] dw = [
            (Resources.Strings.Ff(), n2),
            (Resources.Strings.Di(), n3)
        ];
        // Runs once per arm, n2 then n3. The suffix keeps the keys of the two arms distinct.
        foreach ((string sufixo, Vector3 vetor) ax in dw) {
            string item1 = ax.sufixo;
            Vector3 vetor = ax.vetor;
            var rotationVector = vetor;
            string sufixo2 = item1;
            // The plane runs from c to 0.5 past the arm length b.
            AddPlaneItem(x, Resources.Strings.bEi() + sufixo2, Resources.Strings.bEJ() + sufixo2 + Resources.Strings.bEj(),
                Resources.Strings.bai(), rotationVector, c, b + (Quantity)0.5, div.Height, null);
            // Segment from Origin along the arm, of length b.
            AddSegment(x, z, Resources.Strings.bEK() + sufixo2, Resources.Strings.bEk() + sufixo2,
                Resources.Strings.hS() + sufixo2, vetor, Origin, b, false, false, default);
            // Reaches 0.01 before c and 0.1 beyond the plane's end, since b + 0.6 is 0.1 past b +
            // 0.5.
            AddSimpleItem(x, Resources.Strings.bEi() + sufixo2 + Resources.Strings.bdR(),
                Resources.Strings.bEL() + sufixo2 + Resources.Strings.bEl(), vetor,
                c - (Quantity)0.01, b + (Quantity)0.6, div.Spacing);
        }

        AddDefaultLayers(x, Resources.Strings.bEM());
        // The invariant culture keeps the decimal separator fixed whatever the machine locale.
        // With alpha = 90 the tag carries 45 formatted by Kq.
        x.Tags.Add(Resources.Strings.bfT() + num3.ToString(Resources.Strings.Kq(), CultureInfo.InvariantCulture) + Resources.Strings.bft());
        return x;
    }

    /// <summary>
    /// Starts from the 90-degree angled profile and adds a plane, a marker and a simple item along
    /// +Y.
    /// </summary>
    private static ChartSettings BuildFrame2(EvaluationContext z) {
        var modelo = BuildAngledProfile(z, 90.0);
        var div = CreateMetrics(z, false);
        var vetor = new Vector3(0.0, 1.0, 0.0);
        Quantity associado = ResolveMeasure(z, Resources.Strings.bFt());
        Quantity B1 = ScaledOffset(z, 0.22, 10.0);
        // Usable length: the resolved measure minus a scaled offset. The plane ends 0.5 past it
        // and the simple item 0.01 past it.
        Quantity c = associado - B1;
        AddPlaneItem(modelo, Resources.Strings.bfU(), Resources.Strings.bfu(), Resources.Strings.bai(), vetor,
            (Quantity)0.0, c + (Quantity)0.5, div.Height, null);

        // Marker centred half the metric height down, less an offset. It spans from c to the full
        // measure.
        DrawMarker(modelo, z, Resources.Strings.bfV(), Resources.Strings.bfv(), vetor,
            div.Height * (Quantity)0.5 - ScaledOffset(z, 0.06, 3.0), c, associado,
            ResolveMeasure(z, Resources.Strings.bFV()), div.Spacing, 24);
        AddSimpleItem(modelo, Resources.Strings.bfW(), Resources.Strings.bfw(), vetor,
            (Quantity)0.0, c + (Quantity)0.01, div.Spacing);
        modelo.Tags.Add(Resources.Strings.bfX());
        return modelo;
    }

    /// <summary>
    /// Builds a rounded box body with an open top sector, side items, two segments, stacked top
    /// layers, recesses and two triangular side parts.
    /// </summary>
    private static ChartSettings BuildCase(EvaluationContext z) {
        var modelo = new ChartSettings();
        AddHeader(modelo, z);
        // The annotation text depends on IsPrimaryKind.
        AddAnnotation(modelo, Resources.Strings.bBU(), Resources.Strings.bBu(),
            IsPrimaryKind(z) ? Resources.Strings.bfY() : Resources.Strings.bfx(), 30);
        var div = CreateMetrics(z, false);
        // Half of the measure. It is used outward in both up and down directions, so the side
        // items together span the full measure.
        Quantity associado1 = ResolveMeasure(z, Resources.Strings.bFx()) / (Quantity)2.0;
        Quantity associado2 = ResolveMeasure(z, Resources.Strings.bFZ());
        Quantity associado3 = ResolveMeasure(z, Resources.Strings.bfa());
        var mho1 = associado2.Value;
        // Body width is 5% over the depth measure, and B2 (12% of the depth) is the corner inset.
        Quantity B1 = associado2 * (Quantity)1.05;
        Quantity B2 = associado2 * (Quantity)0.12;
        Quantity B3 = ScaledOffset(z, 0.1, 6.0);
        Quantity B4 = ScaledOffset(z, 0.03, 2.0);
        // Top of the body: the third measure minus two scaled offsets. The stacked forward plane
        // items then fill from c - 0.5 up to associado3.
        Quantity c = associado3 - B3 - B4;
        // The body extends down to -B5, half the metric height plus an offset.
        Quantity B5 = div.Height * (Quantity)0.5 + ScaledOffset(z, 0.06, 4.0);
        var mho2 = B1.Value;
        var mho3 = B2.Value;
        // Two overlapping boxes: one narrowed by 2*B2 in width, one by 2*B2 in depth. Together
        // they leave B2-by-B2 notches at the four corners, which the loop below fills. For
        // associado2 = 20: B1 = 21 and B2 = 2.4, giving 16.2 by 20 and 21 by 15.2.
        AddSizedPart(modelo, Resources.Strings.bfy(), Resources.Strings.bfZ(), Resources.Strings.bai(),
            B5 * (Quantity)(-1.0), c, B1 - B2 * (Quantity)2.0, associado2,
            0.0, 0.0);
        AddSizedPart(modelo, Resources.Strings.bfz(), Resources.Strings.bGA(), Resources.Strings.bai(),
            B5 * (Quantity)(-1.0), c, B1,
            associado2 - B2 * (Quantity)2.0, 0.0, 0.0);
        (double, double, string)[] dw =
        [
            (1.0, 1.0, Resources.Strings.Ff()), (-1.0, 1.0, Resources.Strings.Di()), (-1.0, -1.0, Resources.Strings.BAE()),
            (1.0, -1.0, Resources.Strings.bGa())
        ];
        // Each corner part is centred at the inset corner (±(B1/2 - B2), ±(depth/2 - B2)) with
        // extent 2*B2, so it reaches the outer edges. With the numbers above the centres are
        // (±8.1, ±7.6), and they reach x = 10.5 and y = 10.
        foreach ((double num1, double num2, string str) in dw)
        {
            AddSegmentedPart(modelo, Resources.Strings.bGB() + str, Resources.Strings.bGb() + str + Resources.Strings.dt(),
                Resources.Strings.bai(),
                ForwardVector,
                new Vector3(RoundToTenth(num1 * (mho2 / 2.0 - mho3)), RoundToTenth(num2 * (mho1 / 2.0 - mho3)), 0.0),
                B5 * (Quantity)(-1.0),
                c, B2 * (Quantity)2.0);
        }

        var num3 = B5.Value;
        // Rounded fractions of the body size used by the sector below. num5 and num6 are the
        // half-extents minus 0.3.
        var num4 = RoundToTenth(0.42 * mho1);
        var num5 = RoundToTenth(mho2 / 2.0 - 0.3);
        var num6 = RoundToTenth(mho1 / 2.0 - 0.3);
        var num7 = RoundToTenth(0.28 * mho2);
        var num8 = RoundToTenth(0.09 * mho1);
        var fundo = modelo.Sectors;
        var sector = new SectorConfig() {
            Key = Resources.Strings.bGC(),
            Heading = Resources.Strings.bGc(),
            Theme = Resources.Strings.BnT(),
            Kind = Resources.Strings.bai()
        };
        // The third minimum is 0.5 above the body's lower bound -B5.
        sector.Minimums = [0.0, 0.0, RoundToTenth(-num3 + 0.5)];
        double[] numArray3 = [180.0, 0.0, 0.0];
        sector.Maximums = numArray3;
        // The outer outline sits 0.3 inside the body's half-width and half-depth. The inner one
        // uses half-extents of 0.28 of the width and 0.09 of the depth, which before rounding are
        // 5.88 and 1.8 for the example.
        var outer = new DataNode() {
            Samples = [[-num5, -num6], [num5, -num6], [num5, num6], [-num5, num6]]
        };
        sector.Outer = outer;
        var inner = new DataNode() {
            Samples = [[-num7, -num8], [num7, -num8], [num7, num8], [-num7, num8]]
        };
        sector.Inner = inner;
        sector.Spacing = num4 + 0.5;
        sector.Remarks = Resources.Strings.agB();
        fundo.Add(sector);
        (double r, string s)[] collection =
        [
            (-1.0, Resources.Strings.Ff()), (1.0, Resources.Strings.Di())
        ];
        // The -Up side with suffix Ff comes first, then +Up with Di. Each plane starts 0.5 inside
        // half the body width and ends 0.5 past associado1.
        foreach ((double r, string sufixo) in collection)
        {
            var r1 = r;
            string sufixo1 = sufixo;
            Vector3 vetor = UpAxis * r1;
            AddPlaneItem(modelo, Resources.Strings.bGD() + sufixo1, Resources.Strings.bGd() + sufixo1, Resources.Strings.bai(), vetor,
                B1 * (Quantity)0.5 - (Quantity)0.5, associado1 + (Quantity)0.5, div.Height, null);
            AddSimpleItem(modelo, Resources.Strings.bGD() + sufixo1 + Resources.Strings.bdR(), Resources.Strings.bGE() + sufixo1, vetor,
                B1 * (Quantity)0.5 - (Quantity)0.01, associado1 + (Quantity)0.01, div.Spacing);
        }

        // Two segments of length associado1 from Origin, one down and one up.
        AddSegment(modelo, z, Resources.Strings.bDb(), Resources.Strings.bBe(), Resources.Strings.baU(), UpAxis * -1.0, Origin,
            associado1, false, false, default);
        AddSegment(modelo, z, Resources.Strings.bEC(), Resources.Strings.bBf(), Resources.Strings.bBF(), UpAxis, Origin,
            associado1, false, false, default);
        // Relabels every series in the model, including any added earlier by helpers. Only the one
        // titled baU gets the aVe legend; any other gets Ty.
        foreach (SeriesConfig index in modelo.Series)
            index.Legend =
                index.Title == Resources.Strings.baU() ? Resources.Strings.aVe() : Resources.Strings.Ty();
        // Three stacked forward layers of shrinking width (0.97, 0.92, 0.88 of depth) that climb
        // from c - 0.5 to associado3. Each consecutive pair overlaps by 0.3.
        AddPlaneItem(modelo, Resources.Strings.bGe(), Resources.Strings.bGF(), Resources.Strings.bai(), ForwardVector,
            c - (Quantity)0.5, c + B4,
            associado2 * (Quantity)0.97, null);
        AddPlaneItem(modelo, Resources.Strings.bGf(), Resources.Strings.bGG(), Resources.Strings.bai(), ForwardVector,
            c + B4 - (Quantity)0.3, associado3 - (Quantity)0.5, associado2 * (Quantity)0.92, null);
        AddPlaneItem(modelo, Resources.Strings.bGg(), Resources.Strings.bFi(), Resources.Strings.bai(), ForwardVector,
            associado3 - (Quantity)0.8, associado3,
            associado2 * (Quantity)0.88, null);
        // Recess depth: 55% of the larger top offset.
        Quantity B6 = B3 * (Quantity)0.55;
        (double r, string s)[] a1 =
        [
            (1.0, Resources.Strings.Ff()), (-1.0, Resources.Strings.Di())
        ];
        foreach ((double r, string sufixo) in a1)
        {
            var num9 = r;
            string sufixo2 = sufixo;
            // Void parts sunk B6 into the top face and poking 0.01 above it, offset sideways by
            // ±0.2 of the depth.
            AddSizedPart(modelo, Resources.Strings.bGH() + sufixo2, Resources.Strings.bGh() + sufixo2 + Resources.Strings.dt(),
                Resources.Strings.q(), associado3 - B6, associado3 + (Quantity)0.01, associado2 * (Quantity)0.34,
                associado2 * (Quantity)0.11, 0.0, RoundToTenth(num9 * 0.2 * mho1)).IsVoid = true;
        }

        // Half the depth less 0.6. The two side parts sit just outside it at ±(rounded mho4 +
        // B8/2).
        var associated = associado2 * (Quantity)0.5 - (Quantity)0.6;
        var mho4 = associated.Value;
        Quantity B7 = ScaledOffset(z, 0.4, 9.0);
        Quantity B8 = ScaledOffset(z, 0.03, 1.2);
        Quantity B9 = ScaledOffset(z, 0.06, 3.0);
        // Triangle base width and length grow linearly with z.Value. For z.Value = 50 they are 14
        // and 18.
        var num10 = RoundToTenth(0.16 * z.Value + 6.0);
        var num11 = RoundToTenth(0.2 * z.Value + 8.0);
        (double r, string s)[] collection1 =
        [
            (1.0, Resources.Strings.Ff()), (-1.0, Resources.Strings.Di())
        ];
        foreach ((double r, string sufixo) in collection1)
        {
            var num12 = r;
            string sufixo3 = sufixo;
            // Side bar of length B7 and thickness B8. It is centred in height between ±B9/2 and
            // shifted back by half the triangle length.
            AddSizedPart(modelo, Resources.Strings.bGI() + sufixo3, Resources.Strings.bGi() + sufixo3 + Resources.Strings.bGJ(),
                Resources.Strings.bBU(), B9 * (Quantity)(-0.5), B9 * (Quantity)0.5, B7, B8, RoundToTenth(-num11 / 2.0),
                RoundToTenth(num12 * (RoundToTenth(mho4) + B8.Value / 2.0)));
            (double x, double z)[] numArray4 =
            [
                (0.0, -num10 / 2.0), (num11, 0.0), (0.0, num10 / 2.0)
            ];

            // Triangle with its tip at (num11, 0) and a base of width num10 on x = 0. It is
            // shifted by (B7 - num11)/2 and rotated -90 for the +1 side and +90 for the -1 side.
            var item = CreateSurface(Resources.Strings.bGI() + sufixo3 + Resources.Strings.bdS(),
                Resources.Strings.bGi() + sufixo3 + Resources.Strings.bGj(), Resources.Strings.bBU(), new DataNode() {
                    Samples = numArray4
                        .Select(n2 => new[] {
                            n2.x,
                            n2.z
                        }).ToList()
                }
                , new[] {
                    RoundToTenth((B7.Value - num11) / 2.0),
                    0.0, 0.0
                }, new[] {
                    num12 > 0.0 ? -90.0 : 90.0,
                    0.0, 0.0
                }, mho4, mho4 + B8.Value);
            // SweepAngle and Spacing take the range start and end values. SetRangeValues records
            // the same range from the Quantities.
            item.SweepAngle = associated.Value;
            item.Spacing = (associated + B8).Value;
            ResultWriter.SetRangeValues(item, associated, associated + B8);
            modelo.Sectors.Add(item);
        }

        // Final item spanning the full body width along the up axis.
        AddSimpleItem(modelo, Resources.Strings.bGK(), Resources.Strings.bGk(), UpAxis, B1 * (Quantity)(-0.5), B1 * (Quantity)0.5, div.Spacing);
        AddDefaultLayers(modelo, Resources.Strings.bGL());
        return modelo;
    }

    /// <summary>
    /// True when any sector heading or any series title equals the published name wrapped in the qY
    /// and ss pieces. String == compares ordinally and case-sensitively. An empty model gives
    /// false.
    /// </summary>
    internal static bool ContainsName(ChartSettings m, string published) =>
        m.Sectors.Any(sector => sector.Heading == Resources.Strings.qY() + published + Resources.Strings.ss()) ||
        m.Series.Any(series => series.Title == Resources.Strings.qY() + published + Resources.Strings.ss());

    /// <summary>
    /// Changes only the first component whose Summary is q; returns at once when there is none.
    /// </summary>
    private static void HookFirstEntry(List<ComponentType> elins) {
        var component = elins.FirstOrDefault(entry => entry.Summary == Resources.Strings.q());
        if (component == null)
            return;
        // The options are read once, here. Afterwards, key bja always yields this same object
        // instead of asking the component again.
        var defaults = component.GetOptions(Resources.Strings.yx());
        var fallback = component.Resolver;
        var mapper = component.OptionsByName;
        // The old mapper is captured before the property is replaced. The new lambda therefore
        // calls the previous delegate rather than itself, and every other key behaves as before.
        component.OptionsByName = sufixo => sufixo == Resources.Strings.bja() ? defaults : mapper(sufixo);
        // Each call is forwarded to the captured earlier resolver. Assigning the property directly
        // inside the lambda would recurse.
        component.Resolver = z => fallback(z);
        var formula = component.Items.FirstOrDefault(item => item.Label == Resources.Strings.bkz());
        if (formula == null)
            return;
        var extra = formula.Condition;
        formula.Condition = z => extra(z);
    }

    /// <summary>
    /// Builds a symmetric panel about the origin. Bands run from the inset (half-length -
    /// associado2) to the half-length on both sides, plus a forward stack and two end markers.
    /// </summary>
    private static ChartSettings BuildPanel(EvaluationContext z) {
        var modelo = new ChartSettings();
        AddLocalizedEntry(modelo, Resources.Strings.bGl(), Resources.Strings.bGM(), false, z);
        AddAnnotation(modelo, Resources.Strings.tO(), Resources.Strings.bGm(), Resources.Strings.bGN(), 60);
        AddAnnotation(modelo, Resources.Strings.Zp(), Resources.Strings.bGn(), Resources.Strings.bBA(), 30);
        AddAnnotation(modelo, Resources.Strings.bGO(), Resources.Strings.bGo(), Resources.Strings.bGP(), 30);
        AddAnnotation(modelo, Resources.Strings.bGp(), Resources.Strings.bGQ(), Resources.Strings.bGq(), 40);

        Quantity associado1 = ResolveMeasure(z, Resources.Strings.asr());
        Quantity associado2 = ResolveMeasure(z, Resources.Strings.baR());
        // Half-length. associado2 is the inset measured inward from each end.
        Quantity associado3 = associado1 / (Quantity)2.0;
        Quantity associado4 = ResolveMeasure(z, Resources.Strings.bAQ());
        Quantity associado5 = ResolveMeasure(z, Resources.Strings.BUI());
        Quantity associado6 = ResolveMeasure(z, Resources.Strings.bAr());
        Quantity associado7 = ResolveMeasure(z, Resources.Strings.bAw());
        Quantity associado8 = ResolveMeasure(z, Resources.Strings.bAx());
        Quantity associado9 = ResolveMeasure(z, Resources.Strings.bAy());
        Quantity associado10 = ResolveMeasure(z, Resources.Strings.bGR());
        AddPlaneItem(modelo, Resources.Strings.bai(), Resources.Strings.bGr(), Resources.Strings.bai(), UpAxis,
            -ScaledOffset(z, 0.5, 8.0), ScaledOffset(z, 0.5, 8.0),
            associado7, null);
        AddPlaneItem(modelo, Resources.Strings.bGS(), Resources.Strings.bGs(), Resources.Strings.bai(), UpAxis,
            -ScaledOffset(z, 0.04, 1.2), ScaledOffset(z, 0.04, 1.2),
            associado7 * (Quantity)1.04, null);
        AddPlaneItem(modelo, Resources.Strings.BnC(), Resources.Strings.bGT(), Resources.Strings.bai(), ForwardVector,
            -ScaledOffset(z, 0.5, 8.0), (Quantity)0.0,
            associado7 * (Quantity)0.62, null);
        // Plane covering only the span between the two insets, from -(a3 - a2) to +(a3 - a2).
        AddPlaneItem(modelo, Resources.Strings.zZ(), Resources.Strings.bGt(), Resources.Strings.bai(), UpAxis,
            -associado3 + associado2,
            associado3 - associado2,
            ScaledOffset(z, 1.15, 8.0), null);
        Quantity B1 = ScaledOffset(z, 0.3, 5.0);
        // Radial item reaching B1 below the lower inset and 0.5 past it. Its diameter uses the raw
        // bAQ variable times 1.15, rounded, not the resolved measure.
        AddRadialItem(modelo, Resources.Strings.bBR(), Resources.Strings.bGU(), Resources.Strings.bai(), UpAxis * -1.0,
            associado3 - associado2 - B1,
            associado3 - associado2 + (Quantity)0.5, RoundToTenth(1.15 * z.GetVariable(Resources.Strings.bAQ())), null);
        AddPlaneItem(modelo, Resources.Strings.bGu(), Resources.Strings.bGV(), Resources.Strings.Zp(), UpAxis * -1.0,
            associado3 - associado2,
            associado3, associado4, null);
        AddPlaneItem(modelo, Resources.Strings.bGv(), Resources.Strings.bGW(), Resources.Strings.Zp(), UpAxis * -1.0,
            associado3 - associado2,
            associado3 - associado2 + ScaledOffset(z, 0.12, 3.0), associado4 * (Quantity)1.08, null);
        // The lower simple item starts 0.8 of the inset back from the end. B3 below reuses this
        // start for the lower marker.
        Quantity B2 = associado2 * (Quantity)0.8;
        AddSimpleItem(modelo, Resources.Strings.bGw(), Resources.Strings.bGX(), UpAxis * -1.0, associado3 - B2,
            associado3 + (Quantity)0.01, associado6);
        // Upper band: a full inset plate plus two narrow ribs at 0.75–0.65 and 0.4–0.3 of the
        // inset, measured from the end.
        AddPlaneItem(modelo, Resources.Strings.bGx(), Resources.Strings.bGY(), Resources.Strings.bGO(), UpAxis,
            associado3 - associado2, associado3,
            associado4 * (Quantity)1.04, null);
        AddPlaneItem(modelo, Resources.Strings.bGy(), Resources.Strings.bGZ(), Resources.Strings.bGO(), UpAxis,
            associado3 - associado2 * (Quantity)0.75,
            associado3 - associado2 * (Quantity)0.65, associado4 * (Quantity)1.1, null);
        AddPlaneItem(modelo, Resources.Strings.bGz(), Resources.Strings.bgA(), Resources.Strings.bGO(), UpAxis,
            associado3 - associado2 * (Quantity)0.4,
            associado3 - associado2 * (Quantity)0.3, associado4 * (Quantity)1.1, null);
        AddSimpleItem(modelo, Resources.Strings.bga(), Resources.Strings.bgB(), UpAxis, associado3 - associado2,
            associado3 + (Quantity)0.01, associado5 * (Quantity)1.1);
        AddSimpleItem(modelo, Resources.Strings.aTL(), Resources.Strings.bat(), UpAxis,
            associado3 * (Quantity)(-1.0) - (Quantity)0.01,
            associado3 + (Quantity)0.01, associado5);
        // Forward stack along associado8: 0–0.45, 0.35–0.85, 0.85–1, then a short cap past the
        // end. The first two overlap by 0.1.
        AddPlaneItem(modelo, Resources.Strings.bar(), Resources.Strings.bgb(), Resources.Strings.bai(), ForwardVector,
            (Quantity)0.0,
            associado8 * (Quantity)0.45, associado9 * (Quantity)0.82, null);
        AddPlaneItem(modelo, Resources.Strings.bGp(), Resources.Strings.bgC(), Resources.Strings.bGp(), ForwardVector,
            associado8 * (Quantity)0.35, associado8 * (Quantity)0.85, associado9 * (Quantity)1.9, null);
        AddPlaneItem(modelo, Resources.Strings.bgc(), Resources.Strings.bgD(), Resources.Strings.bGp(), ForwardVector,
            associado8 * (Quantity)0.85, associado8, associado9 * (Quantity)1.55, null);
        AddPlaneItem(modelo, Resources.Strings.bgd(), Resources.Strings.bgE(), Resources.Strings.bGp(), ForwardVector,
            associado8,
            associado8 + ScaledOffset(z, 0.08, 3.0),
            associado10 * (Quantity)2.2, null);
        AddSpline(modelo, Resources.Strings.bge(), Resources.Strings.bgF(), Resources.Strings.tO(),
            associado8 - ScaledOffset(z, 0.02, 1.0),
            associado8 + ScaledOffset(z, 0.5, 16.0), associado10, associado10, 0.0, 0.0);
        Quantity B3 = associado3 - B2;

        // The lower marker sits at -B3 and the upper one at +associado3, each pointing outward.
        modelo.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), UpAxis * -B3.Value, UpAxis * -1.0, B3));
        modelo.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), UpAxis * associado3.Value, UpAxis, associado3));
        AppendStatusTags(modelo, Resources.Strings.bgf());
        return modelo;
    }

    /// <summary>
    /// Builds an indicator: a central shape and plane, two mirrored ends each with a toothed circle
    /// and plates, a forward pegged part, and two annotated lines.
    /// </summary>
    private static ChartSettings BuildIndicator(EvaluationContext z) {
        var modelo = new ChartSettings();
        AddLocalizedEntry(modelo, Resources.Strings.baz(), Resources.Strings.bBA(), true, z);
        // Renames and recolours the colour entry that AddLocalizedEntry added, when one with that
        // name exists.
        var aw = modelo.Colors.FirstOrDefault(cor => cor.DisplayName == Resources.Strings.baz());
        if (aw != null) {
            aw.DisplayName = Resources.Strings.bav();
            aw.HexValue = Resources.Strings.baW();
        }

        Quantity associado1 = ResolveMeasure(z, Resources.Strings.asr()) / (Quantity)2.0;
        Quantity associado2 = ResolveMeasure(z, Resources.Strings.baR());
        Quantity associado3 = ResolveMeasure(z, Resources.Strings.bAQ());
        Quantity associado4 = ResolveMeasure(z, Resources.Strings.bAw());
        Quantity associado5 = ResolveMeasure(z, Resources.Strings.BUI());
        Quantity associado6 = ResolveMeasure(z, Resources.Strings.bAx());
        Quantity associado7 = ResolveMeasure(z, Resources.Strings.bAy());
        Quantity B1 = ScaledOffset(z, 0.3, 5.0);
        // Inner limit: the half-length minus the inset and a scaled offset. The circles start
        // here.
        Quantity associado8 = associado1 - associado2 - B1;
        // Raw value of the same key that associado4 resolves. It sets the shape size (1.12×) and
        // circle diameter (1.1×), so lDG = 40 gives 44.8 and 44.
        var lDG = z.GetVariable(Resources.Strings.bAw());
        // Zero position and no rotation.
        modelo.Sectors.Add(CreateShape(Resources.Strings.bgG(), Resources.Strings.bgg(), Resources.Strings.Tx(),
            Resources.Strings.bai(), new double[3], null,
            new (string, double)[] {(Resources.Strings.BNo(), RoundToTenth(1.12 * lDG))}));
        AddPlaneItem(modelo, Resources.Strings.bai(), Resources.Strings.bgH(), Resources.Strings.bai(), UpAxis,
            associado8 * (Quantity)(-1.0) - (Quantity)0.5,
            associado8 + (Quantity)0.5,
            associado4 * (Quantity)0.86, null);

        (double r, string s)[] collection =
        [
            (-1.0, Resources.Strings.Ff()), (1.0, Resources.Strings.Di())
        ];
        // Each end is built along -Up (Ff), then +Up (Di).
        foreach ((double r, string sufixo) in collection)
        {
            var r1 = r;
            string sufixo1 = sufixo;
            var vetor = UpAxis * r1;
            // Toothed circle spanning from the inner limit to 0.5 past the inset.
            AddCircle(modelo, Resources.Strings.bBB() + sufixo1, Resources.Strings.bBb() + sufixo1, vetor, associado8,
                associado1 - associado2 + (Quantity)0.5, 1.1 * lDG);
            AddPlaneItem(modelo, Resources.Strings.bBB() + sufixo1 + Resources.Strings.bdL(),
                Resources.Strings.bBb() + sufixo1 + Resources.Strings.bgh(),
                Resources.Strings.bai(), vetor,
                associado1 - associado2 - ScaledOffset(z, 0.06, 1.5), associado1 - associado2 + (Quantity)0.5,
                associado4 * (Quantity)1.14, null);
            AddPlaneItem(modelo, Resources.Strings.bBB() + sufixo1 + Resources.Strings.bgI(),
                Resources.Strings.bBb() + sufixo1 + Resources.Strings.bgi(),
                Resources.Strings.bai(), vetor, associado8 - (Quantity)0.5,
                associado8 + ScaledOffset(z, 0.05, 1.2), associado4 * (Quantity)1.12, null);
            AddPlaneItem(modelo, Resources.Strings.bBC() + sufixo1,
                Resources.Strings.bBc() + sufixo1 + Resources.Strings.bBD(), Resources.Strings.bai(), vetor,
                associado1 - associado2,
                associado1, associado3, null);
            AddPlaneItem(modelo, Resources.Strings.bBC() + sufixo1 + Resources.Strings.bgJ(),
                Resources.Strings.bBc() + sufixo1 + Resources.Strings.bgj(),
                Resources.Strings.bai(), vetor,
                associado1 - ScaledOffset(z, 0.08, 2.0), associado1, associado3 * (Quantity)1.05, null);
            AddSimpleItem(modelo, Resources.Strings.bBC() + sufixo1 + Resources.Strings.bBd(),
                Resources.Strings.bBc() + sufixo1 + Resources.Strings.bBE(), vetor,
                associado1 - associado2, associado1 + (Quantity)0.01,
                ResolveMeasure(z, Resources.Strings.bAr()));
        }

        // Spans the whole distance between the two insets, plus 0.01 each way.
        AddSimpleItem(modelo, Resources.Strings.aTL(), Resources.Strings.bat(), UpAxis,
            (associado1 - associado2) * (Quantity)(-1.0) - (Quantity)0.01,
            associado1 - associado2 + (Quantity)0.01,
            associado5);
        // Forward layer from 0.3 of associado4 up to 80% of associado6.
        Quantity B3 = associado6 * (Quantity)0.8;
        AddPlaneItem(modelo, Resources.Strings.bar(), Resources.Strings.bBJ(), Resources.Strings.bai(), ForwardVector,
            associado4 * (Quantity)0.3, B3,
            associado7 * (Quantity)0.85, null);
        Quantity associado9 = ResolveMeasure(z, Resources.Strings.bab());
        ResolveMeasure(z, Resources.Strings.bAz());
        ResolveMeasure(z, Resources.Strings.baa());
        // Seat for the pegged part, just past B3. The plane above it reaches associado9 further.
        Quantity println3 = B3 + ScaledOffset(z, 0.03, 1.0);
        AddPlaneItem(modelo, Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.bai(), ForwardVector,
            B3 - ScaledOffset(z, 0.02, 1.0), println3 + associado9, ScaledOffset(z, 0.18, 3.0), null);
        AddPartWithPegs(modelo, z, println3, false);
        // Lines at the half-length in both directions. Their captions are set after creation.
        var l1 = CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.aVe(), z, UpAxis * -1.0, associado1, false);
        l1.Caption = Resources.Strings.bBe();
        var l2 = CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.Ty(), z, UpAxis, associado1, false);
        l2.Caption = Resources.Strings.bBf();
        modelo.Series.Add(l1);
        modelo.Series.Add(l2);
        AppendStatusTags(modelo, Resources.Strings.bgK());
        return modelo;
    }

    /// <summary>
    /// Builds a 96-point toothed outline, oriented along vetor and spanning inicio to fim. The
    /// surface is added to m and also returned.
    /// </summary>
    private static SectorConfig AddCircle(ChartSettings m, string nome, string rotulo, Vector3 vetor, Quantity inicio,
        Quantity fim, double diametro) {
        // Outer radius is half the diameter, inner radius 97.5% of it. For diametro = 40 these are
        // 20 and 19.5.
        var lDG1 = RoundToTenth(diametro / 2.0);
        var lDG2 = RoundToTenth(0.975 * diametro / 2.0);
        var numberList = new List<double[]>();
        // Step pi/48 is 3.75 degrees, so 96 points close a full turn. Indexes divisible by 3 give
        // 32 points on the outer radius and the other 64 sit on the inner one. Coordinates are
        // rounded to two decimals.
        for (var index = 0; index < 96; ++index) {
            var num = index * Math.PI / 48.0;
            var println = index % 3 == 0 ? lDG1 : lDG2;
            var coordenada = new[] { Math.Round(println * Math.Cos(num), 2), Math.Round(println * Math.Sin(num), 2) };
            numberList.Add(coordenada);
        }

        var a2 = CreateSurface(nome, rotulo + Resources.Strings.bgk(), Resources.Strings.bai(), new DataNode() {
            Samples = numberList
        }, new double[3], ToEulerAngles(vetor), inicio.Value, fim.Value);
        // The range is stored again from the Quantities after the surface was made from their
        // plain values.
        ResultWriter.SetRangeValues(a2, inicio, fim);
        m.Sectors.Add(a2);
        return a2;
    }
}
