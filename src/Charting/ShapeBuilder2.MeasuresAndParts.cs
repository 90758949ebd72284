using Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Charting {
    internal static partial class ShapeBuilder2 {
        static string FormatCountLabel(EvaluationContext bv) {
            int bw = ClampedLevel(bv);
            // Singular or plural wording depends on the level being exactly 1. The trailing suffix
            // appears only when the BqE flag is set.
            return Resources.Strings.es() + bw.ToString() + (bw == 1 ? Resources.Strings.bzp() : Resources.Strings.EK()) + (HasFlag(bv, Resources.Strings.BqE()) ? Resources.Strings.bzQ() : Resources.Strings.q());
        }

        static void ApplyTextHints(string bv, LabelInfo bw) {
            KeyMarks bx = default(KeyMarks);
            bx.Text = bv;
            // Only labels with this one name take text hints; DetectKeyword returns the same name.
            if (bw.Name != Resources.Strings.BqR()) return;
            int by = 0; bool bz = false;
            // The two-group pattern is tried first. It yields both the level and the flag, where
            // any second number above zero sets the flag.
            Match ca = Regex.Match(bx.Text, Resources.Strings.bzq());
            if (ca.Success) { by = int.Parse(ca.Groups[1].Value); bz = int.Parse(ca.Groups[2].Value) > 0; }
            else {
                ca = Regex.Match(bx.Text, Resources.Strings.bzR());
                if (ca.Success) by = int.Parse(ca.Groups[1].Value);
                else for (int cb = 1; cb < matchTokens.Length && by == 0; cb++) if (Regex.IsMatch(bx.Text, Resources.Strings.bzr() + matchTokens[cb] + Resources.Strings.bzS())) by = cb;
            }
            // Levels outside 1..6, including "no match" (0), leave the existing Opacity unchanged.
            if (by >= 1 && by <= 6) bw.Opacity = by;
            bx.Flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (bz || Regex.IsMatch(bx.Text, Resources.Strings.bzs())) bx.Flags[Resources.Strings.BqE()] = true;
            MarkMatchingKeys(Resources.Strings.bzT(), new string[] { Resources.Strings.BqE() }, ref bx);
            MarkMatchingKeys(Resources.Strings.bMA(), new string[] { Resources.Strings.bXm() }, ref bx);
            MarkMatchingKeys(Resources.Strings.bzt(), new string[] { Resources.Strings.BqF() }, ref bx);
            MarkMatchingKeys(Resources.Strings.bzU(), new string[] { Resources.Strings.BqH() }, ref bx);
            if (Regex.IsMatch(bx.Text, Resources.Strings.bzu())) {
                bool cc = Regex.IsMatch(bx.Text, Resources.Strings.bzV());
                bool cd = Regex.IsMatch(bx.Text, Resources.Strings.bzv());
                // Both flags are written as the negation of the bzV match. A false entry still
                // counts toward Flags.Count, so Visibility is replaced even when every flag is
                // false.
                if (!Regex.IsMatch(bx.Text, Resources.Strings.bzW())) bx.Flags[Resources.Strings.bZM()] = !cc;
                if (!cd) bx.Flags[Resources.Strings.bZk()] = !cc;
            }
            // Visibility is only overwritten when at least one key was recorded, so unmatched text
            // keeps the previous map.
            if (bx.Flags.Count > 0) bw.Visibility = bx.Flags;
        }
        static string DetectKeyword(string bv) {
            if (Regex.IsMatch(bv, Resources.Strings.bzw())) return Resources.Strings.BqR();
            return null;
        }

        static void PrepareItems(List<ComponentType> bv) {
            ComponentType bw = bv.FirstOrDefault(CachedDelegates.Instance.IsOtherSubtypeMatch);
            // Only the first item matching the subtype check gets the unit.
            if (bw != null) bw.Unit = Resources.Strings.BOW();
            CategoryList.Clear();
            foreach (ComponentType by in bv) {
                Rounder bz = new Rounder();
                bz.Source = by.Resolver;
                // Rounder captures the current resolver and replaces it, so running this twice
                // nests a second rounding layer. Items without a resolver are left untouched.
                if (bz.Source != null) by.Resolver = bz.Round;
            }
        }

        static ChartSettings EnsureDefaultEntry(ChartSettings bv) {
            if (bv == null) return bv;
            // Null input and charts without prefixed-label sectors are returned as they are.
            List<SectorConfig> bw = bv.Sectors.Where(CachedDelegates.Instance.IsPrefixedLabel).ToList();
            if (bw.Count == 0) return bv;
            foreach (SectorConfig ce in bw) TagShape(ce, Resources.Strings.brE());
            // The default entry is added only once. Matching sectors are still re-tagged on every
            // call.
            if (!bv.Entries.Any(CachedDelegates.Instance.IsReportMatch)) bv.Entries.Add(new DisplayOptions { Title = Resources.Strings.brE(), Description = Resources.Strings.q(), Footer = Resources.Strings.BpN(), Threshold = 0 });
            return bv;
        }

        static void RegisterBuilders(List<ComponentType> bv) {
            TagEntries bw = default(TagEntries);
            bw.Items = bv;
            // Each tag is bound to the first item carrying it. Later assignments to the same item
            // overwrite earlier resolvers.
            foreach (string cy in new string[] { Resources.Strings.bzX(), Resources.Strings.bzx(), Resources.Strings.bAS() }) FindFirstByTag(cy, ref bw).Resolver = BuildPrimaryModel;
            FindFirstByTag(Resources.Strings.bDR(), ref bw).Resolver = CachedDelegates.Instance.CalcBE90;
            FindFirstByTag(Resources.Strings.bDs(), ref bw).Resolver = CachedDelegates.Instance.CalcBe45;
            // bDs gets both a resolver and an options provider. ResolveMeasure reads values
            // directly for the names that provider lists.
            FindFirstByTag(Resources.Strings.bDs(), ref bw).DefaultOptionsProvider = CachedDelegates.Instance.SelectBaseLabel;
            foreach (string cx in new string[] { Resources.Strings.ZL(), Resources.Strings.rW(), Resources.Strings.bet() }) FindFirstByTag(cx, ref bw).Resolver = BuildSecondaryModel;
            FindFirstByTag(Resources.Strings.Sd(), ref bw).Resolver = BuildMainFrame;
            FindFirstByTag(Resources.Strings.ZO(), ref bw).Resolver = BuildSideFrame;
            FindFirstByTag(Resources.Strings.bAs(), ref bw).Resolver = BuildHeaderFrame;
            FindFirstByTag(Resources.Strings.zF(), ref bw).Resolver = BuildCapFrame;
            FindFirstByTag(Resources.Strings.bAR(), ref bw).Resolver = BuildScaleFrame;
            FindFirstByTag(Resources.Strings.bqU(), ref bw).Resolver = BuildAnnotatedFrame;
            FindFirstByTag(Resources.Strings.bqu(), ref bw).Resolver = BuildFooterFrame;
        }

        /// <summary>
        /// The order of checks matters. With no matching type or formula, the raw variable is used.
        /// Names listed by the default options provider are read directly. Only supported types
        /// whose message equals the Bqo marker are fitted. A fit with no value falls back to the
        /// raw variable.
        /// </summary>
        static Quantity ResolveMeasure(EvaluationContext bv, string bw) {
            ComponentType bx = FindItemByName(bv.Name);
            // The null-conditional lets a missing type fall through to the raw-variable path with
            // the missing formula.
            ColumnFormula by = bx?.FindById(bw);
            if (by == null) return Quantity.FromNumber(bv.GetVariable(bw));
            if (bx.DefaultOptionsProvider(bv).Contains(bw)) return ReadValue(bv, bw);
            string bz;
            if (IsSupported(bx) && bv.Messages.TryGetValue(bw, out bz) && bz == Resources.Strings.Bqo()) {
                Quantity? ca = FitResponse(bx, by, bv, bv.GetVariable(bw));
                if (ca.HasValue) return ca.Value;
            }
            return Quantity.FromNumber(bv.GetVariable(bw));
        }

        static SectorConfig AddSegmentedPart(ChartSettings bv, string bw, string bx, string by, Vector3 bz, Vector3 ca, Quantity cb, Quantity cc, Quantity cd) {
            // A near-zero offset (under 1e-9) falls back to a plain plane item with no position.
            if (ca.Magnitude < 1E-09) return AddPlaneItem(bv, bw, bx, by, bz, cb, cc, cd, null);
            bool ce = IsNearAxisAligned(bz);
            // The part is placed at offset plus direction times start, and its length is end minus
            // start. For example, start 2 and end 5 give length 3 from offset + 2·direction. The
            // name suffix and label depend on whether the direction is axis-aligned.
            SectorConfig cf = CreateShape(bw, bx + (ce ? Resources.Strings.q() : Resources.Strings.bez()) + Resources.Strings.bam(), Resources.Strings.BnL(), by, ToDoubleArray(ca + bz * cb.Value), ToEulerAngles(bz), new (string, double)[] { (Resources.Strings.BNo(), cd.Value), (Resources.Strings.BNP(), (cc - cb).Value) });
            ResultWriter.SetRangeValues(cf, cb, cc);
            if (ce) ResultWriter.SetLabel(cf, cd);
            bv.Sectors.Add(cf);
            return cf;
        }

        static SectorConfig AddSizedPart(ChartSettings bv, string bw, string bx, string by, Quantity bz, Quantity ca, Quantity cb, Quantity cc, double cd, double ce) {
            // Absolute values are summed so that opposite offsets such as -0.3 and 0.3 do not
            // cancel and still add the suffix. Offsets are passed rounded to a tenth.
            return AddSpline(bv, bw, bx + ((Math.Abs(cd) + Math.Abs(ce) > 1E-09) ? Resources.Strings.bam() : Resources.Strings.q()), by, bz, ca, cb, cc, RoundToTenth(cd), RoundToTenth(ce));
        }

        static void AddBodyParts(ChartSettings bv, EvaluationContext bw, string bx, string by, Vector3 bz, Quantity ca, string cb, bool cc) {
            ValueDefault cd = default(ValueDefault);
            cd.Context = bw;
            // IsLeft is true only when the side suffix equals bdI. An empty suffix reads the
            // shared, unsuffixed variables.
            cd.IsLeft = cb == Resources.Strings.bdI();
            Quantity ce = ResolveMeasure(cd.Context, Resources.Strings.baR());
            Quantity cf = ResolveMeasure(cd.Context, Resources.Strings.bAQ() + cb);
            Quantity cg = ResolveMeasure(cd.Context, Resources.Strings.BUI() + cb);
            if (IsKindMatch(cd.Context)) {
                // Each part ends at the given position and extends back along the direction by the
                // baR measure.
                AddPlaneItem(bv, bx, by + Resources.Strings.bdm(), Resources.Strings.bai(), bz, ca - ce, ca, cf, null);
                AddPlaneItem(bv, bx + Resources.Strings.blX(), by + Resources.Strings.blx(), Resources.Strings.bai(), bz, ca - ResolveValueOrDefault(0.08, 1.0, ref cd), ca, cf * 1.07, null);
                AddPlaneItem(bv, bx + Resources.Strings.bpD(), by + Resources.Strings.bpE(), Resources.Strings.bai(), bz, ca - ce, ca - ce + ResolveValueOrDefault(0.06, 1.0, ref cd), cf * 1.03, null);
                // The +0.01 carries the simple item just past the end of the plane parts.
                AddSimpleItem(bv, bx + Resources.Strings.bBd(), by + Resources.Strings.bBE(), bz, ca - ce, ca + 0.01, ResolveMeasure(cd.Context, Resources.Strings.bAr() + cb));
            }
            else if (cd.Context.Type == Resources.Strings.Bmf() & cc) {
                Quantity dst = ResolveValueOrDefault(0.06, 1.0, ref cd);
                // The width is 90% of the raw side variable, rounded to a tenth, rather than the
                // resolved measure.
                AddPlaneItem(bv, bx, by + Resources.Strings.bnj(), Resources.Strings.bai(), bz, ca - ce, ca - dst, RoundToTenth(0.9 * cd.Context.GetVariable(Resources.Strings.bAQ() + cb)), null);
                AddPlaneItem(bv, bx + Resources.Strings.bzY(), by + Resources.Strings.bzy(), Resources.Strings.bai(), bz, ca - dst, ca, ResolveValueOrDefault(1.18, 8, ref cd), null);
                AddPlaneItem(bv, bx + Resources.Strings.bzZ(), by + Resources.Strings.bzz(), Resources.Strings.bai(), bz, ca - ce - ResolveValueOrDefault(0.12, 3, ref cd), ca - ce, ResolveValueOrDefault(1.28, 9, ref cd), null);
                AddSimpleItem(bv, bx + Resources.Strings.bjc(), by + Resources.Strings.bbO(), bz, ca - ce, ca + 0.01, cg * 1.1);
            }
            else {
                AddPlaneItem(bv, bx, by + ((cd.Context.Type == Resources.Strings.Bmf()) ? Resources.Strings.bnj() : Resources.Strings.CAA()), Resources.Strings.bai(), bz, ca - ce, ca, cf, null);
                AddPlaneItem(bv, bx + Resources.Strings.blX(), by + Resources.Strings.blx(), Resources.Strings.bai(), bz, ca - ResolveValueOrDefault(0.08, 1.5, ref cd), ca, cf * 1.06, null);
                AddPlaneItem(bv, bx + Resources.Strings.bFl(), by + Resources.Strings.bny(), Resources.Strings.bai(), bz, ca - (ce * 0.55) - ResolveValueOrDefault(0.03, 0.8, ref cd), ca - (ce * 0.55) + ResolveValueOrDefault(0.03, 0.8, ref cd), cf * 1.04, null);
                AddSimpleItem(bv, bx + Resources.Strings.bjc(), by + ((cd.Context.Type == Resources.Strings.Bmf()) ? Resources.Strings.bbO() : Resources.Strings.bbn()), bz, ca - ce, ca + 0.01, (cd.Context.Type == Resources.Strings.Bmf()) ? cg * 1.1 : cg);
            }
        }

        static SeriesConfig CreateAnnotatedLine(string bv, string bw, EvaluationContext bx, Vector3 by, Quantity bz, bool ca = false) {
            // For matching kinds, the marker is pulled back by the baR measure. For example, end
            // 10 with baR 2 puts it at 8 along the direction.
            Quantity cb = (IsKindMatch(bx) ? (bz - ResolveMeasure(bx, Resources.Strings.baR())) : bz);
            SeriesConfig cd = CreateMarker(bv, bw, by * cb.Value, by, cb);
            cd.IsFilled = ca;
            return cd;
        }
        static void AddAxleAssembly(ChartSettings bv, EvaluationContext bw, Vector3 bx, bool by) {
            Quantity cb = ResolveMeasure(bw, Resources.Strings.asr());
            Quantity bz = ResolveMeasure(bw, Resources.Strings.baR());
            // Both halves are built from the centre. For example, an overall length of 20 with baR
            // 3 puts ends at ±10 and the centre plane from -7 to 7.
            Quantity ca = cb / 2.0;
            AddBodyParts(bv, bw, Resources.Strings.bGu(), Resources.Strings.bBe(), bx * -1.0, ca, Resources.Strings.q(), by);
            AddBodyParts(bv, bw, Resources.Strings.bGx(), Resources.Strings.bBf(), bx, ca, Resources.Strings.q(), by);
            AddPlaneItem(bv, Resources.Strings.zZ(), Resources.Strings.bGt(), Resources.Strings.bai(), bx, -ca + bz, ca - bz, ScaledOffset(bw, 1.15, 8), null);
            // The simple item overshoots each end by 0.01.
            AddSimpleItem(bv, Resources.Strings.aTL(), Resources.Strings.bat(), bx, -ca - 0.01, ca + 0.01, ResolveMeasure(bw, Resources.Strings.BUI()));
            bv.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.aVe(), bw, bx * -1.0, ca, false));
            bv.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.Ty(), bw, bx, ca, false));
        }

        static void AppendStatusTags(ChartSettings bv, string bw = null) {
            // The caller's tag, when given, always comes before the conditional status tags.
            if (bw != null) bv.Tags.Add(bw);
            if (bv.Sectors.Any(CachedDelegates.Instance.IsNotBlockedOrContains)) bv.Tags.Add(Resources.Strings.bHd());
            if (bv.Sectors.Any(CachedDelegates.Instance.ContainsFlagM)) bv.Tags.Add(Resources.Strings.bon());
        }

        static ChartSettings BuildPrimaryModel(EvaluationContext bv) {
            ChartSettings bw = new ChartSettings();
            // bAS selects the variant with the box and riser parts, bzX a spline body, and any
            // other name a plane-and-body build.
            bool bx = bv.Name == Resources.Strings.bAS();
            bool by = bv.Name == Resources.Strings.bzX();
            AddLocalizedEntry(bw, bx ? Resources.Strings.CAa() : Resources.Strings.bmi(), bx ? Resources.Strings.bSp() : Resources.Strings.bgL(), true, bv);
            AddAnnotation(bw, Resources.Strings.tO(), Resources.Strings.CAB(), Resources.Strings.bGN(), 60);
            AddAxleAssembly(bw, bv, UpAxis, true);
            Quantity bz = ResolveMeasure(bv, Resources.Strings.bAw());
            Quantity ca = ResolveMeasure(bv, Resources.Strings.bAx());
            Quantity cb = ResolveMeasure(bv, Resources.Strings.bAy());
            // Raw numbers are read here for sizes that are rounded to a tenth rather than
            // resolved.
            double cc = bv.GetVariable(Resources.Strings.bAw());
            double cd = bv.GetVariable(Resources.Strings.bAy());
            AddPlaneItem(bw, Resources.Strings.bMi(), Resources.Strings.bMJ(), Resources.Strings.bai(), UpAxis, -ScaledOffset(bv, 0.75, 13), ScaledOffset(bv, 0.75, 13), bz * 0.84, null);
            AddPlaneItem(bw, Resources.Strings.bai(), bx ? Resources.Strings.CAC() : Resources.Strings.CAb(), Resources.Strings.bai(), UpAxis, -ScaledOffset(bv, 0.5, 8), ScaledOffset(bv, 0.5, 8), bz, null);
            AddPlaneItem(bw, Resources.Strings.bGS(), Resources.Strings.bGs(), Resources.Strings.bai(), UpAxis, -ScaledOffset(bv, 0.04, 1.2), ScaledOffset(bv, 0.04, 1.2), bz * 1.04, null);
            if (bx) {
                AddPlaneItem(bw, Resources.Strings.CAc(), Resources.Strings.CAD(), Resources.Strings.bai(), UpAxis, ScaledOffset(bv, 0.5, 8), ScaledOffset(bv, 0.7, 12), RoundToTenth(0.92 * cc), null);
                AddPlaneItem(bw, Resources.Strings.bar(), Resources.Strings.baS(), Resources.Strings.bai(), ForwardVector, 0, ca, cb, null);
                AddPlaneItem(bw, Resources.Strings.CAd(), Resources.Strings.CAE(), Resources.Strings.tO(), ForwardVector, ca - ScaledOffset(bv, 0.14, 4), ca, RoundToTenth(1.3 * cd), null);
                Quantity plug = ResolveMeasure(bv, Resources.Strings.bab());
                Quantity bushing = ResolveMeasure(bv, Resources.Strings.bAz());
                Quantity extension = ResolveMeasure(bv, Resources.Strings.baa());
                // The box starts slightly past ca and is one plug length deep.
                Quantity boxTop = ca + ScaledOffset(bv, 0.04, 1.5);
                Quantity boxBottom = boxTop + plug;
                AddPlaneItem(bw, Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.tO(), ForwardVector, ca - ScaledOffset(bv, 0.02, 1), boxBottom + ScaledOffset(bv, 0.1, 3), ScaledOffset(bv, 0.18, 3), null);
                double riserDN = bv.GetVariable(Resources.Strings.bAz());
                if (bv.Code == Resources.Strings.BnV()) {
                    AddSpline(bw, Resources.Strings.BnV(), Resources.Strings.CAe(), Resources.Strings.BNG(), boxTop, boxTop + plug * 2.0, bushing * 0.45, extension * 1.4, 0, 0);
                    AddSpline(bw, Resources.Strings.CAF(), Resources.Strings.CAf(), Resources.Strings.BNG(), boxTop, boxTop + plug * 3.0, bushing * 0.12, extension * 0.6, 0, 0);
                }
                else {
                    AddSizedPart(bw, Resources.Strings.Bnu(), Resources.Strings.CAG(), Resources.Strings.tO(), boxTop, boxBottom, bushing, extension, 0.35 * riserDN, 0);
                    // The outer spline's offset is 0.66 of the riser value, the inner offset plus
                    // 0.31 more. For example, a value of 100 gives 35 and 66.
                    AddSizedPart(bw, Resources.Strings.CAg(), Resources.Strings.CAH(), Resources.Strings.BNG(), boxTop - plug * 0.6, boxBottom + plug * 0.6, bushing * 0.38, extension * 1.15, 0.35 * riserDN + 0.31 * riserDN, 0);
                }
                AddPlaneItem(bw, Resources.Strings.CAh(), Resources.Strings.CAI(), Resources.Strings.tO(), ForwardVector, boxBottom + ScaledOffset(bv, 0.1, 3), boxBottom + ScaledOffset(bv, 0.16, 5), ScaledOffset(bv, 0.3, 5), null);
            } else {
                if (by) {
                    AddSpline(bw, Resources.Strings.CAi(), Resources.Strings.CAJ(), Resources.Strings.bai(), 0, ca * 0.5, bz * 0.96, bz * 0.62, 0, 0);
                } else {
                    AddPlaneItem(bw, Resources.Strings.BnC(), Resources.Strings.bGT(), Resources.Strings.bai(), ForwardVector, -ScaledOffset(bv, 0.55, 9), 0, bz * 0.62, null);
                    // The size grows linearly with the value. For example, 50 gives 0.4·50 + 7 =
                    // 27.
                    AddPlaneItem(bw, Resources.Strings.bkc(), Resources.Strings.CAj(), Resources.Strings.tO(), ForwardVector, -ScaledOffset(bv, 0.55, 9) - ScaledOffset(bv, 0.1, 3), -ScaledOffset(bv, 0.55, 9), RoundToTenth(0.4 * bv.Value + 7.0), null);
                }
                AddPlaneItem(bw, Resources.Strings.bar(), Resources.Strings.bML(), Resources.Strings.bai(), ForwardVector, 0, ca * 0.5, cb * 0.82, null);
                AddPlaneItem(bw, Resources.Strings.bMl(), Resources.Strings.bMM(), Resources.Strings.bai(), ForwardVector, ca * 0.46, ca * 0.54, cb * 1.18, null);
                AddPlaneItem(bw, Resources.Strings.bHF(), Resources.Strings.bme(), Resources.Strings.bai(), ForwardVector, ca * 0.54, ca, cb, null);
                AddPlaneItem(bw, Resources.Strings.BnW(), Resources.Strings.CAK(), Resources.Strings.bai(), ForwardVector, ca * 0.6, ca * 0.8, RoundToTenth(1.12 * cd), null);
                AddPlaneItem(bw, Resources.Strings.CAk(), Resources.Strings.CAL(), Resources.Strings.tO(), ForwardVector, ca, ca + ScaledOffset(bv, 0.06, 3), cb * 0.7, null);
                AddPlaneItem(bw, Resources.Strings.CAl(), Resources.Strings.CAM(), Resources.Strings.tO(), ForwardVector, ca + ScaledOffset(bv, 0.06, 3), ca + ScaledOffset(bv, 0.14, 6), RoundToTenth(0.62 * cd), null);
                Quantity boxMax = ResolveMeasure(bv, Resources.Strings.CAm());
                Quantity boxMin = ResolveMeasure(bv, Resources.Strings.bab());
                Quantity cm = ResolveMeasure(bv, Resources.Strings.CAN());
                Quantity cze = ResolveMeasure(bv, Resources.Strings.bGR());
                // headT is the gap between the two box measures, and the head parts start there.
                Quantity headT = boxMax - boxMin;
                AddPlaneItem(bw, Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.tO(), ForwardVector, ca - ScaledOffset(bv, 0.02, 1), headT - 0.02, cze, null);
                if (bv.Code == Resources.Strings.rW()) {
                    AddSpline(bw, Resources.Strings.CAn(), Resources.Strings.CAO(), Resources.Strings.BNG(), headT, boxMax, cm, boxMin * 0.8, 0, 0);
                    AddSpline(bw, Resources.Strings.CAo(), Resources.Strings.CAP(), Resources.Strings.BNG(), headT, boxMax, boxMin * 0.8, cm, 0, 0);
                    AddPlaneItem(bw, Resources.Strings.CAp(), Resources.Strings.CAQ(), Resources.Strings.BNG(), ForwardVector, headT - boxMin * 0.3, boxMax + boxMin * 0.15, cze * 2.6, null);
                    AddPlaneItem(bw, Resources.Strings.boe(), Resources.Strings.CAq(), Resources.Strings.tO(), ForwardVector, boxMax + boxMin * 0.15, boxMax + boxMin * 0.3, cze * 1.2, null);
                }
                else {
                    double boxMaxValue = bv.GetVariable(Resources.Strings.CAN());
                    double boxMinValue = bv.GetVariable(Resources.Strings.bab());
                    // u is half the raw bab value with a floor of 3. For example, 4 gives 3 and 10
                    // gives 5. The shape's centre then sits u/2 below boxMax, and its first size
                    // is the raw CAN value minus u.
                    double u = RoundToTenth(Math.Max(3, 0.5 * boxMinValue));
                    double deltaT = RoundToTenth(boxMax.Value - u / 2);
                    bw.Sectors.Add(CreateShape(Resources.Strings.CAR(), Resources.Strings.CAr(), Resources.Strings.BTT(), Resources.Strings.BNG(), new double[] { 0, 0, deltaT }, null, new (string, double)[] { (Resources.Strings.BUl(), RoundToTenth(boxMaxValue - u)), (Resources.Strings.BUM(), u), (Resources.Strings.Tw(), 360) }));
                    AddSpline(bw, Resources.Strings.CAS(), Resources.Strings.CAs(), Resources.Strings.BNG(), boxMax - boxMin * 0.4, boxMax - boxMin * 0.12, cm * 0.9, boxMin * 0.32, 0, 0);
                    AddSpline(bw, Resources.Strings.CAT(), Resources.Strings.CAt(), Resources.Strings.BNG(), boxMax - boxMin * 0.4, boxMax - boxMin * 0.12, boxMin * 0.32, cm * 0.9, 0, 0);
                    AddPlaneItem(bw, Resources.Strings.CAp(), Resources.Strings.CAU(), Resources.Strings.BNG(), ForwardVector, headT - boxMin * 0.5, boxMax - boxMin * 0.05, cze * 2.2, null);
                    AddPlaneItem(bw, Resources.Strings.CAu(), Resources.Strings.CAV(), Resources.Strings.tO(), ForwardVector, boxMax - boxMin * 0.05, boxMax + boxMin * 0.2, RoundToTenth(1.1 * bv.GetVariable(Resources.Strings.bGR())), null);
                }
            }
            AppendStatusTags(bw);
            return bw;
        }

        static ChartSettings BuildRotatedModel(EvaluationContext bv, double bw) {
            ChartSettings bx = new ChartSettings();
            AddLocalizedEntry(bx, bv.Type == Resources.Strings.Bmf() ? Resources.Strings.CAW() : Resources.Strings.CAv(), bv.Type == Resources.Strings.Bmf() ? Resources.Strings.CAw() : Resources.Strings.bbj(), false, bv);
            // The angle arrives in degrees. The first value is the branch direction in radians;
            // the second is tan of half the angle, which sets how far the branches stand from the
            // centre. For example, 90 gives a factor of 1 and 45 gives about 0.414.
            double by = bw * 3.141592653589793 / 180;
            double bz = Math.Tan(bw * 3.141592653589793 / 360);
            Quantity ca = ResolveMeasure(bv, Resources.Strings.CAX());
            Quantity cb = ResolveMeasure(bv, Resources.Strings.baR());
            Quantity cc = ResolveMeasure(bv, Resources.Strings.BUI());
            // Branch length is the CAx measure times the half-angle tangent plus baR.
            Quantity cd = ResolveMeasure(bv, Resources.Strings.CAx()) * bz + cb;
            Vector3 ce = new Vector3(0, -1.0, 0);
            // The second branch is the first branch's reversed axis turned by the angle. Rounding
            // to 9 places snaps tiny residues to zero, so 90 degrees yields exactly (-1, 0, 0)
            // rather than carrying a cosine of about 6e-17.
            Vector3 ci = new Vector3(Math.Round(-Math.Sin(by), 9), Math.Round(Math.Cos(by), 9), 0);
            bx.Sectors.Add(CreateShape(Resources.Strings.BNk(), Resources.Strings.bdZ(), Resources.Strings.Tx(), Resources.Strings.bai(), new double[3], null, new (string, double)[] { (Resources.Strings.BNo(), ca.Value) }));
            // Lengths run 0.5 past the branch end.
            AddPlaneItem(bx, Resources.Strings.bdz(), Resources.Strings.bEA(), Resources.Strings.bai(), ce, 0, cd - cb + 0.5, ca, null);
            AddPlaneItem(bx, Resources.Strings.bEa(), Resources.Strings.bEB(), Resources.Strings.bai(), ci, 0, cd - cb + 0.5, ca, null);
            AddBodyParts(bx, bv, Resources.Strings.bDb(), Resources.Strings.bNK(), ce, cd, Resources.Strings.q(), false);
            AddBodyParts(bx, bv, Resources.Strings.bEC(), Resources.Strings.bNL(), ci, cd, Resources.Strings.q(), false);
            bx.Sectors.Add(MarkAsHidden(CreateShape(Resources.Strings.bED(), Resources.Strings.bEd(), Resources.Strings.Tx(), Resources.Strings.q(), new double[3], null, new (string, double)[] { (Resources.Strings.BNo(), RoundToTenth(0.9 * cc.Value)) })));
            AddSimpleItem(bx, Resources.Strings.bEE(), Resources.Strings.bEe(), ce, 0, cd - cb + 0.6, cc * 0.9);
            AddSimpleItem(bx, Resources.Strings.bEF(), Resources.Strings.bEf(), ci, 0, cd - cb + 0.6, cc * 0.9);
            bx.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), bv, ce, cd, false));
            bx.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.q(), bv, ci, cd, false));
            // The bEG prefix is added only below 89 degrees, so 89 and above, including 90, get
            // just the bEg tag.
            AppendStatusTags(bx, (bw < 89.0 ? Resources.Strings.bEG() : Resources.Strings.q()) + Resources.Strings.bEg());
            return bx;
        }

        static ChartSettings BuildSecondaryModel(EvaluationContext bv) {
            ChartSettings bw = new ChartSettings();
            AddLocalizedEntry(bw, Resources.Strings.Kn(), Resources.Strings.bbj(), false, bv);
            // A side suffix is used only for the bet variant. Without it, the side branch reuses
            // the main branch's measures.
            string bx = bv.Name == Resources.Strings.bet() ? Resources.Strings.bdI() : Resources.Strings.q();
            Quantity by = ResolveMeasure(bv, Resources.Strings.CAY());
            Quantity bz = ResolveMeasure(bv, Resources.Strings.CAX());
            Quantity ca = ResolveMeasure(bv, Resources.Strings.baR());
            Quantity cb = ResolveMeasure(bv, Resources.Strings.BUI());
            Quantity cc = bx.Length > 0 ? ResolveMeasure(bv, Resources.Strings.CAy()) : by;
            Quantity cd = bx.Length > 0 ? ResolveMeasure(bv, Resources.Strings.CAZ()) : bz;
            Quantity ce = bx.Length > 0 ? ResolveMeasure(bv, Resources.Strings.bKM()) : cb;
            // rW adds a fourth branch opposite the side branch, with its own plane, body, simple
            // item and marker.
            bool cj = bv.Name == Resources.Strings.rW();
            AddPlaneItem(bw, Resources.Strings.bai(), Resources.Strings.beX(), Resources.Strings.bai(), UpAxis, -by + ca - 0.5, by - ca + 0.5, bz, null);
            AddPlaneItem(bw, Resources.Strings.bDB(), Resources.Strings.CAz(), Resources.Strings.bai(), DownVector, 0, cc - ca + 0.5, cd, null);
            if (cj) AddPlaneItem(bw, Resources.Strings.CaA(), Resources.Strings.Caa(), Resources.Strings.bai(), DownVector * -1.0, 0, by - ca + 0.5, bz, null);
            AddBodyParts(bw, bv, Resources.Strings.bDb(), Resources.Strings.bNK(), UpAxis * -1.0, by, Resources.Strings.q(), false);
            AddBodyParts(bw, bv, Resources.Strings.bEC(), Resources.Strings.bNL(), UpAxis, by, Resources.Strings.q(), false);
            AddBodyParts(bw, bv, Resources.Strings.CaB(), Resources.Strings.Cab(), DownVector, cc, bx, false);
            if (cj) AddBodyParts(bw, bv, Resources.Strings.CaC(), Resources.Strings.Cac(), DownVector * -1.0, by, Resources.Strings.q(), false);
            AddSimpleItem(bw, Resources.Strings.bqj(), Resources.Strings.beY(), UpAxis, -by + ca - 0.6, by - ca + 0.6, cb * 0.9);
            AddSimpleItem(bw, Resources.Strings.CaD(), Resources.Strings.Cad(), DownVector, 0, cc - ca + 0.6, ce * 0.9);
            if (cj) AddSimpleItem(bw, Resources.Strings.CaE(), Resources.Strings.Cae(), DownVector * -1.0, 0, by - ca + 0.6, cb * 0.9);
            bw.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), bv, UpAxis * -1.0, by, false));
            bw.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.q(), bv, UpAxis, by, false));
            // Only the side marker is filled, and only when a side suffix is in use.
            bw.Series.Add(CreateAnnotatedLine(Resources.Strings.blB(), Resources.Strings.q(), bv, DownVector, cc, (bx.Length > 0)));
            if (cj) bw.Series.Add(CreateAnnotatedLine(Resources.Strings.CaF(), Resources.Strings.q(), bv, DownVector * -1.0, by, false));
            AppendStatusTags(bw);
            return bw;
        }
    }
}
