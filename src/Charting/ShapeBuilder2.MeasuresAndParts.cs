/*
 * Builds chart models made of sectors and marker series from the measures of an EvaluationContext,
 * and prepares the component types whose resolvers produce those models. RegisterBuilders attaches
 * BuildPrimaryModel, BuildSecondaryModel and several frame builders to types found by tag, and
 * PrepareItems wraps existing resolvers in a Rounder. The builders get every size through
 * ResolveMeasure, which reads, fits or falls back to a context variable. They lay parts along
 * direction vectors as start/end ranges through shared helpers such as AddAxleAssembly,
 * AddBodyParts and CreateAnnotatedLine, then finish with AppendStatusTags. Separately,
 * ApplyTextHints and DetectKeyword turn regex matches on free text into LabelInfo opacity and
 * visibility flags.
 */
using Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Charting {
    internal static partial class ShapeBuilder2 {
        /// <summary>
        /// Concatenates a prefix, the clamped level, and a suffix chosen by whether the level is
        /// exactly 1. A final part depends on whether the BqE flag is set on the context. For
        /// example, level 3 with the flag set gives es + "3" + EK + bzQ.
        /// </summary>
        static string FormatCountLabel(EvaluationContext context) {
            int level = ClampedLevel(context);
            return Resources.Strings.es() + level.ToString() + (level == 1 ? Resources.Strings.bzp() : Resources.Strings.EK()) + (HasFlag(context, Resources.Strings.BqE()) ? Resources.Strings.bzQ() : Resources.Strings.q());
        }

        /// <summary>
        /// Reads a level and a set of boolean flags out of free text and writes them onto info.
        /// This only happens when info.Name is the value DetectKeyword returns.
        /// </summary>
        static void ApplyTextHints(string text, LabelInfo info) {
            KeyMarks marks = default(KeyMarks);
            marks.Text = text;
            // Any other name leaves info untouched, so neither Opacity nor Visibility is changed.
            if (info.Name != Resources.Strings.BqR()) return;
            int level = 0; bool flag = false;
            // The first pattern has two groups: group 1 is the level, and group 2 sets the flag
            // when its integer is above zero. int.Parse throws if a captured group is not a valid
            // Int32.
            Match match = Regex.Match(marks.Text, Resources.Strings.bzq());
            if (match.Success) { level = int.Parse(match.Groups[1].Value); flag = int.Parse(match.Groups[2].Value) > 0; }
            else {
                // This fallback pattern supplies only the level. If it also fails, the loop scans
                // matchTokens from index 1 and stops at the first token found between the bzr and
                // bzS fragments. The level becomes that token's index, so index 0 is never tried
                // and a level of 0 means nothing matched.
                match = Regex.Match(marks.Text, Resources.Strings.bzR());
                if (match.Success) level = int.Parse(match.Groups[1].Value);
                else for (int i = 1; i < matchTokens.Length && level == 0; i++) if (Regex.IsMatch(marks.Text, Resources.Strings.bzr() + matchTokens[i] + Resources.Strings.bzS())) level = i;
            }
            // Levels outside 1 to 6, including 0 when no pattern matched, leave the existing
            // Opacity as it was.
            if (level >= 1 && level <= 6) info.Opacity = level;
            // Flag keys compare case-insensitively, so keys that differ only in case share one
            // entry.
            marks.Flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // BqE is set when either group 2 of the first pattern was positive or bzs matches
            // anywhere in the text.
            if (flag || Regex.IsMatch(marks.Text, Resources.Strings.bzs())) marks.Flags[Resources.Strings.BqE()] = true;
            // marks is passed by ref, so changes MarkMatchingKeys makes to the struct are visible
            // in the later steps here.
            MarkMatchingKeys(Resources.Strings.bzT(), new string[] { Resources.Strings.BqE() }, ref marks);
            MarkMatchingKeys(Resources.Strings.bMA(), new string[] { Resources.Strings.bXm() }, ref marks);
            MarkMatchingKeys(Resources.Strings.bzt(), new string[] { Resources.Strings.BqF() }, ref marks);
            MarkMatchingKeys(Resources.Strings.bzU(), new string[] { Resources.Strings.BqH() }, ref marks);
            // Inside this block the two flags can be written as false as well as true. A false
            // entry still counts toward Flags.Count below.
            if (Regex.IsMatch(marks.Text, Resources.Strings.bzu())) {
                bool bzVMatches = Regex.IsMatch(marks.Text, Resources.Strings.bzV());
                bool bzvMatches = Regex.IsMatch(marks.Text, Resources.Strings.bzv());
                // bZM is written only when bzW does not match, and bZk only when bzv does not
                // match. Both take the negation of bzV, so a bzV match stores false for whichever
                // keys are written.
                if (!Regex.IsMatch(marks.Text, Resources.Strings.bzW())) marks.Flags[Resources.Strings.bZM()] = !bzVMatches;
                if (!bzvMatches) marks.Flags[Resources.Strings.bZk()] = !bzVMatches;
            }
            // Visibility is replaced only when at least one flag was recorded. An empty dictionary
            // keeps the previous value rather than clearing it.
            if (marks.Flags.Count > 0) info.Visibility = marks.Flags;
        }
        /// <summary>
        /// Returns BqR, the same value ApplyTextHints requires of info.Name, when bzw matches.
        /// Otherwise it returns null.
        /// </summary>
        static string DetectKeyword(string text) {
            if (Regex.IsMatch(text, Resources.Strings.bzw())) return Resources.Strings.BqR();
            return null;
        }

        /// <summary>
        /// Must receive the full component list. It mutates the types in place and also clears the
        /// shared CategoryList.
        /// </summary>
        static void PrepareItems(List<ComponentType> types) {
            // Only the first type satisfying the subtype predicate gets the BOW unit. Later
            // matches keep their own Unit.
            ComponentType type = types.FirstOrDefault(CachedDelegates.Instance.IsOtherSubtypeMatch);
            if (type != null) type.Unit = Resources.Strings.BOW();
            CategoryList.Clear();
            // Each non-null Resolver is replaced by the Round method of a new Rounder that holds
            // the previous resolver as Source. Types with a null resolver are skipped. Calling
            // this twice on the same list wraps the resolvers a second time.
            foreach (ComponentType item in types) {
                Rounder rounder = new Rounder();
                rounder.Source = item.Resolver;
                if (rounder.Source != null) item.Resolver = rounder.Round;
            }
        }

        /// <summary>
        /// Tags the sectors matching IsPrefixedLabel with brE and makes sure a matching display
        /// entry exists. The settings object is changed in place and returned.
        /// </summary>
        static ChartSettings EnsureDefaultEntry(ChartSettings settings) {
            // A null settings is passed straight back, and so is one with no matching sectors.
            // Neither gets an entry added.
            if (settings == null) return settings;
            List<SectorConfig> labelled = settings.Sectors.Where(CachedDelegates.Instance.IsPrefixedLabel).ToList();
            if (labelled.Count == 0) return settings;
            foreach (SectorConfig sector in labelled) TagShape(sector, Resources.Strings.brE());
            // The entry is added only if no existing entry satisfies IsReportMatch, so repeated
            // calls do not add duplicate entries.
            if (!settings.Entries.Any(CachedDelegates.Instance.IsReportMatch)) settings.Entries.Add(new DisplayOptions { Title = Resources.Strings.brE(), Description = Resources.Strings.q(), Footer = Resources.Strings.BpN(), Threshold = 0 });
            return settings;
        }

        /// <summary>
        /// Binds model builders to component types by tag. Each assignment replaces the item's
        /// current Resolver, including any Rounder wrapper PrepareItems put there.
        /// </summary>
        static void RegisterBuilders(List<ComponentType> types) {
            TagEntries tagged = default(TagEntries);
            tagged.Items = types;
            // The three tags routed to BuildPrimaryModel include bzX and bAS, the names that
            // builder compares context.Name against to choose its body and box variants.
            foreach (string tag in new string[] { Resources.Strings.bzX(), Resources.Strings.bzx(), Resources.Strings.bAS() }) FindFirstByTag(tag, ref tagged).Resolver = BuildPrimaryModel;
            FindFirstByTag(Resources.Strings.bDR(), ref tagged).Resolver = CachedDelegates.Instance.CalcBE90;
            FindFirstByTag(Resources.Strings.bDs(), ref tagged).Resolver = CachedDelegates.Instance.CalcBe45;
            // bDs is looked up a second time to set its DefaultOptionsProvider. ResolveMeasure
            // consults this provider to decide which keys are read directly.
            FindFirstByTag(Resources.Strings.bDs(), ref tagged).DefaultOptionsProvider = CachedDelegates.Instance.SelectBaseLabel;
            // BuildSecondaryModel likewise branches on context.Name being rW or bet, two of the
            // tags registered here.
            foreach (string tag in new string[] { Resources.Strings.ZL(), Resources.Strings.rW(), Resources.Strings.bet() }) FindFirstByTag(tag, ref tagged).Resolver = BuildSecondaryModel;
            FindFirstByTag(Resources.Strings.Sd(), ref tagged).Resolver = BuildMainFrame;
            FindFirstByTag(Resources.Strings.ZO(), ref tagged).Resolver = BuildSideFrame;
            FindFirstByTag(Resources.Strings.bAs(), ref tagged).Resolver = BuildHeaderFrame;
            FindFirstByTag(Resources.Strings.zF(), ref tagged).Resolver = BuildCapFrame;
            FindFirstByTag(Resources.Strings.bAR(), ref tagged).Resolver = BuildScaleFrame;
            FindFirstByTag(Resources.Strings.bqU(), ref tagged).Resolver = BuildAnnotatedFrame;
            FindFirstByTag(Resources.Strings.bqu(), ref tagged).Resolver = BuildFooterFrame;
        }

        /// <summary>
        /// Resolves a measure in up to three ways. If the component type or its formula for the key
        /// is missing, the raw variable is wrapped as a plain number. Keys listed by the type's
        /// DefaultOptionsProvider go to ReadValue. Otherwise a fit is tried when the type is
        /// supported and the context's message for the key equals Bqo.
        /// </summary>
        static Quantity ResolveMeasure(EvaluationContext context, string key) {
            ComponentType type = FindItemByName(context.Name);
            ColumnFormula formula = type?.FindById(key);
            if (formula == null) return Quantity.FromNumber(context.GetVariable(key));
            // DefaultOptionsProvider is invoked whenever a formula is found, so it must be set on
            // any type that has formulas.
            if (type.DefaultOptionsProvider(context).Contains(key)) return ReadValue(context, key);
            string message;
            if (IsSupported(type) && context.Messages.TryGetValue(key, out message) && message == Resources.Strings.Bqo()) {
                Quantity? fitted = FitResponse(type, formula, context, context.GetVariable(key));
                // When FitResponse returns no value, control falls through to the same
                // plain-number fallback used when no formula exists.
                if (fitted.HasValue) return fitted.Value;
            }
            return Quantity.FromNumber(context.GetVariable(key));
        }

        /// <summary>
        /// Adds a part along direction from start to end, shifted by offset. When the offset is
        /// effectively zero (magnitude under 1E-09), it becomes a plain AddPlaneItem and nothing
        /// below applies.
        /// </summary>
        static SectorConfig AddSegmentedPart(ChartSettings settings, string key, string heading, string kind, Vector3 direction, Vector3 offset, Quantity start, Quantity end, Quantity size) {
            if (offset.Magnitude < 1E-09) return AddPlaneItem(settings, key, heading, kind, direction, start, end, size, null);
            bool aligned = IsNearAxisAligned(direction);
            // The shape is placed at offset + direction * start and carries size plus a length of
            // end - start. For example, offset (0,0,5), direction (1,0,0), start 10 and end 25
            // give position (10,0,5) and a length of 15. The bez heading suffix is added only when
            // the direction is not near an axis.
            SectorConfig sector = CreateShape(key, heading + (aligned ? Resources.Strings.q() : Resources.Strings.bez()) + Resources.Strings.bam(), Resources.Strings.BnL(), kind, ToDoubleArray(offset + direction * start.Value), ToEulerAngles(direction), new (string, double)[] { (Resources.Strings.BNo(), size.Value), (Resources.Strings.BNP(), (end - start).Value) });
            ResultWriter.SetRangeValues(sector, start, end);
            // Only axis-aligned parts get a size label. Range values are written in both cases.
            if (aligned) ResultWriter.SetLabel(sector, size);
            settings.Sectors.Add(sector);
            return sector;
        }

        /// <summary>
        /// Passes straight through to AddSpline, adding the bam label suffix when the combined
        /// absolute offset exceeds 1E-09. Both offsets are rounded to a tenth first.
        /// </summary>
        static SectorConfig AddSizedPart(ChartSettings settings, string name, string label, string colorKey, Quantity start, Quantity end, Quantity width, Quantity depth, double offsetX, double offsetY) {
            return AddSpline(settings, name, label + ((Math.Abs(offsetX) + Math.Abs(offsetY) > 1E-09) ? Resources.Strings.bam() : Resources.Strings.q()), colorKey, start, end, width, depth, RoundToTenth(offsetX), RoundToTenth(offsetY));
        }

        /// <summary>
        /// Adds three plane items and one simple item for a part ending at position along
        /// direction. Most of them run back by span from position. The branch depends on
        /// IsKindMatch first, and only then on the context type and detailed. suffix selects
        /// side-specific measure keys, and it marks the part as left when it equals bdI. The span
        /// key itself never takes the suffix.
        /// </summary>
        static void AddBodyParts(ChartSettings settings, EvaluationContext context, string key, string label, Vector3 direction, Quantity position, string suffix, bool detailed) {
            ValueDefault state = default(ValueDefault);
            state.Context = context;
            state.IsLeft = suffix == Resources.Strings.bdI();
            Quantity span = ResolveMeasure(state.Context, Resources.Strings.baR());
            Quantity size = ResolveMeasure(state.Context, Resources.Strings.bAQ() + suffix);
            Quantity outerSize = ResolveMeasure(state.Context, Resources.Strings.BUI() + suffix);
            // Here the main item covers position - span to position. For example, position 100 and
            // span 20 give 80 to 100. A slightly wider item (1.07) sits at the tip, and a 1.03
            // item sits at the far end of the span.
            if (IsKindMatch(state.Context)) {
                AddPlaneItem(settings, key, label + Resources.Strings.bdm(), Resources.Strings.bai(), direction, position - span, position, size, null);
                AddPlaneItem(settings, key + Resources.Strings.blX(), label + Resources.Strings.blx(), Resources.Strings.bai(), direction, position - ResolveValueOrDefault(0.08, 1.0, ref state), position, size * 1.07, null);
                AddPlaneItem(settings, key + Resources.Strings.bpD(), label + Resources.Strings.bpE(), Resources.Strings.bai(), direction, position - span, position - span + ResolveValueOrDefault(0.06, 1.0, ref state), size * 1.03, null);
                // This simple item and the matching ones in the other branches end 0.01 past
                // position, so they slightly overrun the plane items.
                AddSimpleItem(settings, key + Resources.Strings.bBd(), label + Resources.Strings.bBE(), direction, position - span, position + 0.01, ResolveMeasure(state.Context, Resources.Strings.bAr() + suffix));
            }
            else if (state.Context.Type == Resources.Strings.Bmf() & detailed) {
                Quantity dst = ResolveValueOrDefault(0.06, 1.0, ref state);
                // The main item stops dst short of position, leaving room for the tip item that
                // covers position - dst to position. Its size comes from the raw variable (0.9
                // times, rounded to a tenth), not from ResolveMeasure.
                AddPlaneItem(settings, key, label + Resources.Strings.bnj(), Resources.Strings.bai(), direction, position - span, position - dst, RoundToTenth(0.9 * state.Context.GetVariable(Resources.Strings.bAQ() + suffix)), null);
                AddPlaneItem(settings, key + Resources.Strings.bzY(), label + Resources.Strings.bzy(), Resources.Strings.bai(), direction, position - dst, position, ResolveValueOrDefault(1.18, 8, ref state), null);
                // This item lies beyond the span, running from position - span - extra back to
                // position - span.
                AddPlaneItem(settings, key + Resources.Strings.bzZ(), label + Resources.Strings.bzz(), Resources.Strings.bai(), direction, position - span - ResolveValueOrDefault(0.12, 3, ref state), position - span, ResolveValueOrDefault(1.28, 9, ref state), null);
                AddSimpleItem(settings, key + Resources.Strings.bjc(), label + Resources.Strings.bbO(), direction, position - span, position + 0.01, outerSize * 1.1);
            }
            else {
                AddPlaneItem(settings, key, label + ((state.Context.Type == Resources.Strings.Bmf()) ? Resources.Strings.bnj() : Resources.Strings.CAA()), Resources.Strings.bai(), direction, position - span, position, size, null);
                AddPlaneItem(settings, key + Resources.Strings.blX(), label + Resources.Strings.blx(), Resources.Strings.bai(), direction, position - ResolveValueOrDefault(0.08, 1.5, ref state), position, size * 1.06, null);
                // A band centred 55 percent of span back from position. With position 100 and span
                // 20, the centre is 89, and the band extends the same default amount on each side.
                AddPlaneItem(settings, key + Resources.Strings.bFl(), label + Resources.Strings.bny(), Resources.Strings.bai(), direction, position - (span * 0.55) - ResolveValueOrDefault(0.03, 0.8, ref state), position - (span * 0.55) + ResolveValueOrDefault(0.03, 0.8, ref state), size * 1.04, null);
                AddSimpleItem(settings, key + Resources.Strings.bjc(), label + ((state.Context.Type == Resources.Strings.Bmf()) ? Resources.Strings.bbO() : Resources.Strings.bbn()), direction, position - span, position + 0.01, (state.Context.Type == Resources.Strings.Bmf()) ? outerSize * 1.1 : outerSize);
            }
        }

        /// <summary>
        /// Places a marker at end along direction, pulled back by span when IsKindMatch holds. For
        /// example, end 100 and span 20 put the marker at 80, where the body parts' span begins.
        /// </summary>
        static SeriesConfig CreateAnnotatedLine(string name, string label, EvaluationContext context, Vector3 direction, Quantity end, bool filled = false) {
            Quantity position = (IsKindMatch(context) ? (end - ResolveMeasure(context, Resources.Strings.baR())) : end);
            SeriesConfig marker = CreateMarker(name, label, direction * position.Value, direction, position);
            marker.IsFilled = filled;
            return marker;
        }
        /// <summary>
        /// Builds a symmetric assembly of total length centred on the origin. Body parts at both
        /// ends reach half the length in opposite directions. The central item runs from -half +
        /// span to half - span, meeting the body parts exactly where their span begins. For
        /// example, length 200 and span 30 give a centre of -70 to 70 and body parts from 70 to 100
        /// on each side.
        /// </summary>
        static void AddAxleAssembly(ChartSettings settings, EvaluationContext context, Vector3 axis, bool detailed) {
            Quantity length = ResolveMeasure(context, Resources.Strings.asr());
            Quantity span = ResolveMeasure(context, Resources.Strings.baR());
            Quantity half = length / 2.0;
            AddBodyParts(settings, context, Resources.Strings.bGu(), Resources.Strings.bBe(), axis * -1.0, half, Resources.Strings.q(), detailed);
            AddBodyParts(settings, context, Resources.Strings.bGx(), Resources.Strings.bBf(), axis, half, Resources.Strings.q(), detailed);
            AddPlaneItem(settings, Resources.Strings.zZ(), Resources.Strings.bGt(), Resources.Strings.bai(), axis, -half + span, half - span, ScaledOffset(context, 1.15, 8), null);
            // The simple item covers the whole length plus 0.01 at each end.
            AddSimpleItem(settings, Resources.Strings.aTL(), Resources.Strings.bat(), axis, -half - 0.01, half + 0.01, ResolveMeasure(context, Resources.Strings.BUI()));
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.aVe(), context, axis * -1.0, half, false));
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.Ty(), context, axis, half, false));
        }

        /// <summary>
        /// Adds the optional tag first, then up to two more tags depending on whether any sector
        /// meets each predicate, so the tag order is fixed.
        /// </summary>
        static void AppendStatusTags(ChartSettings settings, string tag = null) {
            if (tag != null) settings.Tags.Add(tag);
            if (settings.Sectors.Any(CachedDelegates.Instance.IsNotBlockedOrContains)) settings.Tags.Add(Resources.Strings.bHd());
            if (settings.Sectors.Any(CachedDelegates.Instance.ContainsFlagM)) settings.Tags.Add(Resources.Strings.bon());
        }

        /// <summary>
        /// context.Name picks the variant. bAS builds the box layout along ForwardVector, bzX uses
        /// a spline body, and any other registered name uses a plane body. All variants share the
        /// detailed axle assembly along UpAxis.
        /// </summary>
        static ChartSettings BuildPrimaryModel(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            bool withBox = context.Name == Resources.Strings.bAS();
            bool splineBody = context.Name == Resources.Strings.bzX();
            AddLocalizedEntry(settings, withBox ? Resources.Strings.CAa() : Resources.Strings.bmi(), withBox ? Resources.Strings.bSp() : Resources.Strings.bgL(), true, context);
            AddAnnotation(settings, Resources.Strings.tO(), Resources.Strings.CAB(), Resources.Strings.bGN(), 60);
            AddAxleAssembly(settings, context, UpAxis, true);
            Quantity bodySize = ResolveMeasure(context, Resources.Strings.bAw());
            Quantity length = ResolveMeasure(context, Resources.Strings.bAx());
            Quantity branchSize = ResolveMeasure(context, Resources.Strings.bAy());
            // These raw variable values are used where a factor is applied and then rounded to a
            // tenth. They bypass the reading and fitting done by ResolveMeasure.
            double bodySizeValue = context.GetVariable(Resources.Strings.bAw());
            double branchSizeValue = context.GetVariable(Resources.Strings.bAy());
            // Three items are centred on the origin along UpAxis with symmetric extents, stacked
            // from narrower (0.84) to slightly wider (1.04) than bodySize.
            AddPlaneItem(settings, Resources.Strings.bMi(), Resources.Strings.bMJ(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.75, 13), ScaledOffset(context, 0.75, 13), bodySize * 0.84, null);
            AddPlaneItem(settings, Resources.Strings.bai(), withBox ? Resources.Strings.CAC() : Resources.Strings.CAb(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.5, 8), ScaledOffset(context, 0.5, 8), bodySize, null);
            AddPlaneItem(settings, Resources.Strings.bGS(), Resources.Strings.bGs(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.04, 1.2), ScaledOffset(context, 0.04, 1.2), bodySize * 1.04, null);
            if (withBox) {
                AddPlaneItem(settings, Resources.Strings.CAc(), Resources.Strings.CAD(), Resources.Strings.bai(), UpAxis, ScaledOffset(context, 0.5, 8), ScaledOffset(context, 0.7, 12), RoundToTenth(0.92 * bodySizeValue), null);
                AddPlaneItem(settings, Resources.Strings.bar(), Resources.Strings.baS(), Resources.Strings.bai(), ForwardVector, 0, length, branchSize, null);
                AddPlaneItem(settings, Resources.Strings.CAd(), Resources.Strings.CAE(), Resources.Strings.tO(), ForwardVector, length - ScaledOffset(context, 0.14, 4), length, RoundToTenth(1.3 * branchSizeValue), null);
                Quantity plug = ResolveMeasure(context, Resources.Strings.bab());
                Quantity bushing = ResolveMeasure(context, Resources.Strings.bAz());
                Quantity extension = ResolveMeasure(context, Resources.Strings.baa());
                // The box starts slightly past length and is one plug length deep.
                Quantity boxTop = length + ScaledOffset(context, 0.04, 1.5);
                Quantity boxBottom = boxTop + plug;
                AddPlaneItem(settings, Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.tO(), ForwardVector, length - ScaledOffset(context, 0.02, 1), boxBottom + ScaledOffset(context, 0.1, 3), ScaledOffset(context, 0.18, 3), null);
                double riserDN = context.GetVariable(Resources.Strings.bAz());
                // Code BnV gives two splines starting at boxTop and running 2 and 3 plug lengths.
                // Any other code gives two sized parts instead.
                if (context.Code == Resources.Strings.BnV()) {
                    AddSpline(settings, Resources.Strings.BnV(), Resources.Strings.CAe(), Resources.Strings.BNG(), boxTop, boxTop + plug * 2.0, bushing * 0.45, extension * 1.4, 0, 0);
                    AddSpline(settings, Resources.Strings.CAF(), Resources.Strings.CAf(), Resources.Strings.BNG(), boxTop, boxTop + plug * 3.0, bushing * 0.12, extension * 0.6, 0, 0);
                }
                else {
                    // The two parts are offset sideways by 0.35 and 0.66 (0.35 + 0.31) of riserDN.
                    // For example, riserDN 40 gives 14 and 26.4, which AddSizedPart rounds to a
                    // tenth. The second part also extends 0.6 plug lengths beyond each end of the
                    // box.
                    AddSizedPart(settings, Resources.Strings.Bnu(), Resources.Strings.CAG(), Resources.Strings.tO(), boxTop, boxBottom, bushing, extension, 0.35 * riserDN, 0);
                    AddSizedPart(settings, Resources.Strings.CAg(), Resources.Strings.CAH(), Resources.Strings.BNG(), boxTop - plug * 0.6, boxBottom + plug * 0.6, bushing * 0.38, extension * 1.15, 0.35 * riserDN + 0.31 * riserDN, 0);
                }
                AddPlaneItem(settings, Resources.Strings.CAh(), Resources.Strings.CAI(), Resources.Strings.tO(), ForwardVector, boxBottom + ScaledOffset(context, 0.1, 3), boxBottom + ScaledOffset(context, 0.16, 5), ScaledOffset(context, 0.3, 5), null);
            } else {
                if (splineBody) {
                    AddSpline(settings, Resources.Strings.CAi(), Resources.Strings.CAJ(), Resources.Strings.bai(), 0, length * 0.5, bodySize * 0.96, bodySize * 0.62, 0, 0);
                } else {
                    AddPlaneItem(settings, Resources.Strings.BnC(), Resources.Strings.bGT(), Resources.Strings.bai(), ForwardVector, -ScaledOffset(context, 0.55, 9), 0, bodySize * 0.62, null);
                    // Sits just behind the previous item, in a band of one scaled offset. Its size
                    // is 0.4 * context.Value + 7 rounded to a tenth, so a Value of 50 gives 27.
                    AddPlaneItem(settings, Resources.Strings.bkc(), Resources.Strings.CAj(), Resources.Strings.tO(), ForwardVector, -ScaledOffset(context, 0.55, 9) - ScaledOffset(context, 0.1, 3), -ScaledOffset(context, 0.55, 9), RoundToTenth(0.4 * context.Value + 7.0), null);
                }
                // The branch is split into segments. With length 100 these are 0–50, a 46–54
                // collar that overlaps both neighbours, 54–100, and a 60–80 sleeve. Two tip items
                // then extend past length.
                AddPlaneItem(settings, Resources.Strings.bar(), Resources.Strings.bML(), Resources.Strings.bai(), ForwardVector, 0, length * 0.5, branchSize * 0.82, null);
                AddPlaneItem(settings, Resources.Strings.bMl(), Resources.Strings.bMM(), Resources.Strings.bai(), ForwardVector, length * 0.46, length * 0.54, branchSize * 1.18, null);
                AddPlaneItem(settings, Resources.Strings.bHF(), Resources.Strings.bme(), Resources.Strings.bai(), ForwardVector, length * 0.54, length, branchSize, null);
                AddPlaneItem(settings, Resources.Strings.BnW(), Resources.Strings.CAK(), Resources.Strings.bai(), ForwardVector, length * 0.6, length * 0.8, RoundToTenth(1.12 * branchSizeValue), null);
                AddPlaneItem(settings, Resources.Strings.CAk(), Resources.Strings.CAL(), Resources.Strings.tO(), ForwardVector, length, length + ScaledOffset(context, 0.06, 3), branchSize * 0.7, null);
                AddPlaneItem(settings, Resources.Strings.CAl(), Resources.Strings.CAM(), Resources.Strings.tO(), ForwardVector, length + ScaledOffset(context, 0.06, 3), length + ScaledOffset(context, 0.14, 6), RoundToTenth(0.62 * branchSizeValue), null);
                Quantity boxMax = ResolveMeasure(context, Resources.Strings.CAm());
                Quantity boxMin = ResolveMeasure(context, Resources.Strings.bab());
                Quantity cm = ResolveMeasure(context, Resources.Strings.CAN());
                Quantity cze = ResolveMeasure(context, Resources.Strings.bGR());
                // headT is the end position of the next item, minus 0.02, and the start of the
                // head splines. For example, boxMax 20 and boxMin 6 give headT 14.
                Quantity headT = boxMax - boxMin;
                AddPlaneItem(settings, Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.tO(), ForwardVector, length - ScaledOffset(context, 0.02, 1), headT - 0.02, cze, null);
                // For code rW, the two splines swap width and depth, so one lies across the other.
                if (context.Code == Resources.Strings.rW()) {
                    AddSpline(settings, Resources.Strings.CAn(), Resources.Strings.CAO(), Resources.Strings.BNG(), headT, boxMax, cm, boxMin * 0.8, 0, 0);
                    AddSpline(settings, Resources.Strings.CAo(), Resources.Strings.CAP(), Resources.Strings.BNG(), headT, boxMax, boxMin * 0.8, cm, 0, 0);
                    AddPlaneItem(settings, Resources.Strings.CAp(), Resources.Strings.CAQ(), Resources.Strings.BNG(), ForwardVector, headT - boxMin * 0.3, boxMax + boxMin * 0.15, cze * 2.6, null);
                    AddPlaneItem(settings, Resources.Strings.boe(), Resources.Strings.CAq(), Resources.Strings.tO(), ForwardVector, boxMax + boxMin * 0.15, boxMax + boxMin * 0.3, cze * 1.2, null);
                }
                else {
                    double boxMaxValue = context.GetVariable(Resources.Strings.CAN());
                    double boxMinValue = context.GetVariable(Resources.Strings.bab());
                    // u is half of boxMinValue but at least 3, rounded to a tenth. boxMinValue 4
                    // gives u 3, and 10 gives 5. The shape is then placed at deltaT = boxMax -
                    // u/2, so boxMax 20 with u 3 puts it at 18.5, with a first parameter of
                    // boxMaxValue - u.
                    double u = RoundToTenth(Math.Max(3, 0.5 * boxMinValue));
                    double deltaT = RoundToTenth(boxMax.Value - u / 2);
                    settings.Sectors.Add(CreateShape(Resources.Strings.CAR(), Resources.Strings.CAr(), Resources.Strings.BTT(), Resources.Strings.BNG(), new double[] { 0, 0, deltaT }, null, new (string, double)[] { (Resources.Strings.BUl(), RoundToTenth(boxMaxValue - u)), (Resources.Strings.BUM(), u), (Resources.Strings.Tw(), 360) }));
                    AddSpline(settings, Resources.Strings.CAS(), Resources.Strings.CAs(), Resources.Strings.BNG(), boxMax - boxMin * 0.4, boxMax - boxMin * 0.12, cm * 0.9, boxMin * 0.32, 0, 0);
                    AddSpline(settings, Resources.Strings.CAT(), Resources.Strings.CAt(), Resources.Strings.BNG(), boxMax - boxMin * 0.4, boxMax - boxMin * 0.12, boxMin * 0.32, cm * 0.9, 0, 0);
                    AddPlaneItem(settings, Resources.Strings.CAp(), Resources.Strings.CAU(), Resources.Strings.BNG(), ForwardVector, headT - boxMin * 0.5, boxMax - boxMin * 0.05, cze * 2.2, null);
                    AddPlaneItem(settings, Resources.Strings.CAu(), Resources.Strings.CAV(), Resources.Strings.tO(), ForwardVector, boxMax - boxMin * 0.05, boxMax + boxMin * 0.2, RoundToTenth(1.1 * context.GetVariable(Resources.Strings.bGR())), null);
                }
            }
            AppendStatusTags(settings);
            return settings;
        }

        /// <summary>
        /// Builds two legs meeting at the origin, each ending in body parts and a marker. angle is
        /// in degrees. The legs point along (0,-1,0) and (-sin, cos, 0), so the angle between them
        /// is 180 - angle, giving perpendicular legs at 90.
        /// </summary>
        static ChartSettings BuildRotatedModel(EvaluationContext context, double angle) {
            ChartSettings settings = new ChartSettings();
            AddLocalizedEntry(settings, context.Type == Resources.Strings.Bmf() ? Resources.Strings.CAW() : Resources.Strings.CAv(), context.Type == Resources.Strings.Bmf() ? Resources.Strings.CAw() : Resources.Strings.bbj(), false, context);
            double radians = angle * 3.141592653589793 / 180;
            // The leg length is the CAx measure times tan(angle/2), plus span. At 90 degrees
            // tan(45°) is 1, so CAx 50 and span 20 give a branchLength of 70.
            double halfTan = Math.Tan(angle * 3.141592653589793 / 360);
            Quantity size = ResolveMeasure(context, Resources.Strings.CAX());
            Quantity span = ResolveMeasure(context, Resources.Strings.baR());
            Quantity outerSize = ResolveMeasure(context, Resources.Strings.BUI());
            Quantity branchLength = ResolveMeasure(context, Resources.Strings.CAx()) * halfTan + span;
            Vector3 firstAxis = new Vector3(0, -1.0, 0);
            // Rounding to 9 digits removes floating-point residue such as cos(90°) being slightly
            // above zero, so a 90-degree leg comes out as exactly (-1, 0, 0).
            Vector3 secondAxis = new Vector3(Math.Round(-Math.Sin(radians), 9), Math.Round(Math.Cos(radians), 9), 0);
            settings.Sectors.Add(CreateShape(Resources.Strings.BNk(), Resources.Strings.bdZ(), Resources.Strings.Tx(), Resources.Strings.bai(), new double[3], null, new (string, double)[] { (Resources.Strings.BNo(), size.Value) }));
            // The leg runs from the origin to 0.5 past where the body parts begin (branchLength -
            // span), so the two overlap slightly.
            AddPlaneItem(settings, Resources.Strings.bdz(), Resources.Strings.bEA(), Resources.Strings.bai(), firstAxis, 0, branchLength - span + 0.5, size, null);
            AddPlaneItem(settings, Resources.Strings.bEa(), Resources.Strings.bEB(), Resources.Strings.bai(), secondAxis, 0, branchLength - span + 0.5, size, null);
            AddBodyParts(settings, context, Resources.Strings.bDb(), Resources.Strings.bNK(), firstAxis, branchLength, Resources.Strings.q(), false);
            AddBodyParts(settings, context, Resources.Strings.bEC(), Resources.Strings.bNL(), secondAxis, branchLength, Resources.Strings.q(), false);
            // A void shape at the origin, sized 0.9 of the outer size rounded to a tenth.
            settings.Sectors.Add(MarkAsVoid(CreateShape(Resources.Strings.bED(), Resources.Strings.bEd(), Resources.Strings.Tx(), Resources.Strings.q(), new double[3], null, new (string, double)[] { (Resources.Strings.BNo(), RoundToTenth(0.9 * outerSize.Value)) })));
            AddSimpleItem(settings, Resources.Strings.bEE(), Resources.Strings.bEe(), firstAxis, 0, branchLength - span + 0.6, outerSize * 0.9);
            AddSimpleItem(settings, Resources.Strings.bEF(), Resources.Strings.bEf(), secondAxis, 0, branchLength - span + 0.6, outerSize * 0.9);
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), context, firstAxis, branchLength, false));
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.q(), context, secondAxis, branchLength, false));
            // The bEG prefix is added only below 89 degrees, while bEg is always added.
            AppendStatusTags(settings, (angle < 89.0 ? Resources.Strings.bEG() : Resources.Strings.q()) + Resources.Strings.bEg());
            return settings;
        }

        /// <summary>
        /// Builds a run along UpAxis with a side branch along DownVector. Name rW adds a fourth
        /// branch opposite the side branch. Name bet gives the side branch the bdI suffix, so it
        /// uses its own reach, size and outer-size measures, and AddBodyParts treats that side as
        /// left.
        /// </summary>
        static ChartSettings BuildSecondaryModel(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            AddLocalizedEntry(settings, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);
            string suffix = context.Name == Resources.Strings.bet() ? Resources.Strings.bdI() : Resources.Strings.q();
            Quantity reach = ResolveMeasure(context, Resources.Strings.CAY());
            Quantity size = ResolveMeasure(context, Resources.Strings.CAX());
            Quantity span = ResolveMeasure(context, Resources.Strings.baR());
            Quantity outerSize = ResolveMeasure(context, Resources.Strings.BUI());
            Quantity sideReach = suffix.Length > 0 ? ResolveMeasure(context, Resources.Strings.CAy()) : reach;
            Quantity sideSize = suffix.Length > 0 ? ResolveMeasure(context, Resources.Strings.CAZ()) : size;
            Quantity sideOuterSize = suffix.Length > 0 ? ResolveMeasure(context, Resources.Strings.bKM()) : outerSize;
            bool withFourth = context.Name == Resources.Strings.rW();
            // The run spans -reach + span - 0.5 to reach - span + 0.5, overlapping the body parts
            // at each end by 0.5. For example, reach 100 and span 20 give -80.5 to 80.5.
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.beX(), Resources.Strings.bai(), UpAxis, -reach + span - 0.5, reach - span + 0.5, size, null);
            AddPlaneItem(settings, Resources.Strings.bDB(), Resources.Strings.CAz(), Resources.Strings.bai(), DownVector, 0, sideReach - span + 0.5, sideSize, null);
            if (withFourth) AddPlaneItem(settings, Resources.Strings.CaA(), Resources.Strings.Caa(), Resources.Strings.bai(), DownVector * -1.0, 0, reach - span + 0.5, size, null);
            AddBodyParts(settings, context, Resources.Strings.bDb(), Resources.Strings.bNK(), UpAxis * -1.0, reach, Resources.Strings.q(), false);
            AddBodyParts(settings, context, Resources.Strings.bEC(), Resources.Strings.bNL(), UpAxis, reach, Resources.Strings.q(), false);
            // Only the side body parts receive the suffix, so only they resolve suffixed size
            // keys. All body parts share the unsuffixed span.
            AddBodyParts(settings, context, Resources.Strings.CaB(), Resources.Strings.Cab(), DownVector, sideReach, suffix, false);
            if (withFourth) AddBodyParts(settings, context, Resources.Strings.CaC(), Resources.Strings.Cac(), DownVector * -1.0, reach, Resources.Strings.q(), false);
            AddSimpleItem(settings, Resources.Strings.bqj(), Resources.Strings.beY(), UpAxis, -reach + span - 0.6, reach - span + 0.6, outerSize * 0.9);
            AddSimpleItem(settings, Resources.Strings.CaD(), Resources.Strings.Cad(), DownVector, 0, sideReach - span + 0.6, sideOuterSize * 0.9);
            if (withFourth) AddSimpleItem(settings, Resources.Strings.CaE(), Resources.Strings.Cae(), DownVector * -1.0, 0, reach - span + 0.6, outerSize * 0.9);
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), context, UpAxis * -1.0, reach, false));
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.q(), context, UpAxis, reach, false));
            // The side marker is filled exactly when the side uses suffixed measures.
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.blB(), Resources.Strings.q(), context, DownVector, sideReach, (suffix.Length > 0)));
            if (withFourth) settings.Series.Add(CreateAnnotatedLine(Resources.Strings.CaF(), Resources.Strings.q(), context, DownVector * -1.0, reach, false));
            AppendStatusTags(settings);
            return settings;
        }
    }
}
