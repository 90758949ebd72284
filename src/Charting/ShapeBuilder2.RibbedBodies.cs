/*
 * Builds ChartSettings scenes for several assemblies by placing plane, round, spline and simple
 * items along an axis, at positions computed from measures resolved from an EvaluationContext.
 * BuildBodyParts, BuildCabin, BuildHood, BuildChassis, BuildGrille and BuildWheel each start a
 * fresh ChartSettings, add a localized entry, lay out sectors, add line or marker series and
 * finish with AppendStatusTags. AddRoundPart and AddOutline are shared placement helpers.
 * BuildWithOverlay wraps another builder: ApplyVariant strips a marker substring from the code,
 * then two found sectors are swapped for new ones. BuildWindows reworks the BuildTertiaryScene
 * result by inserting a block of wall and rib sectors at a recorded position.
 */
using Geometry;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Charting
{
	internal static partial class ShapeBuilder2
	{
		/// <summary>
		/// Lays parts out along ForwardVector: the body runs from 0 to length, the flange from
		/// length to length + flangeSpan, and the cover ends at length + flangeSpan + coverLength.
		/// The IsKindMatch result decides whether the extra plane at the flange end is added, and
		/// its negation is passed to AddBodyParts.
		/// </summary>
		private static ChartSettings BuildBodyParts(EvaluationContext context)
		{
			ChartSettings settings = new ChartSettings();
			AddLocalizedEntry(settings, Strings.bac(), Strings.baD(), false, context);
			AddAnnotation(settings, Strings.TT(), Strings.bad(), Strings.baE(), 30);
			AddAnnotation(settings, Strings.bae(), Strings.baF(), Strings.baf(), 20);
			bool flag = IsKindMatch(context);
			Quantity length = ResolveMeasure(context, Strings.baG());
			Quantity diameter = ResolveMeasure(context, Strings.bag());
			Quantity flangeSpan = ResolveMeasure(context, Strings.baH());
			Quantity flangeSize = ResolveMeasure(context, Strings.bAw());
			Quantity outerSize = ResolveMeasure(context, Strings.BUI());
			// nominal comes from a new evaluation of the item found by context.Name, not from
			// context itself, so the radius below follows that item's own variable while diameter
			// comes from ResolveMeasure.
			double nominal = CreateEvaluation(FindItemByName(context.Name), context.Value, context.Code, null, null, 0.0).GetVariable(Strings.bag());
			// For nominal 200 this is 0.47 * 200 = 94, passed through RoundToTenth.
			double boltRadius = RoundToTenth(0.47 * nominal);
			// Three bands 1.03 times the diameter are placed: one at the start, one ending at
			// length, and one centred on length / 2 (500 for length 1000).
			AddPlaneItem(settings, Strings.bah(), Strings.baI(), Strings.bai(), ForwardVector, (Quantity)0.0, ScaledOffset(context, 0.04, 2.0), diameter * (Quantity)1.03, default(double[]));
			AddPlaneItem(settings, Strings.baJ(), Strings.baj(), Strings.bai(), ForwardVector, length - ScaledOffset(context, 0.05, 2.0), length, diameter * (Quantity)1.03, default(double[]));
			AddPlaneItem(settings, Strings.baK(), Strings.bak(), Strings.bai(), ForwardVector, length * (Quantity)0.5 - ScaledOffset(context, 0.015, 0.8), length * (Quantity)0.5 + ScaledOffset(context, 0.015, 0.8), diameter * (Quantity)1.03, default(double[]));
			AddPlaneItem(settings, Strings.TT(), Strings.baL(), Strings.TT(), ForwardVector, (Quantity)0.0, length, diameter * (Quantity)0.8, default(double[]));
			// Twelve ranges are spaced π/6 apart around the axis. For i = 3 the angle is π/2, so x
			// is about 0 and y is boltRadius. Keys and labels use i + 1, so they are numbered 1 to
			// 12.
			for (int i = 0; i < 12; i++)
			{
				double angle = (double)i * 3.141592653589793 / 6.0;
				// Each range reaches 0.2 past the outer edge of the start band and of the end
				// band, so it passes through both.
				AddRange(settings, Strings.bal() + (i + 1).ToString(), Strings.baM() + (i + 1).ToString() + Strings.bam(), Strings.bai(), ScaledOffset(context, 0.04, 2.0) - (Quantity)0.2, length - ScaledOffset(context, 0.05, 2.0) + (Quantity)0.2, ScaledOffset(context, 0.12, 1.8), RoundToTenth(boltRadius * Math.Cos(angle)), RoundToTenth(boltRadius * Math.Sin(angle)));
			}
			AddPlaneItem(settings, Strings.baN(), Strings.ban(), Strings.bai(), ForwardVector, length, length + ScaledOffset(context, 0.1, 4.0), flangeSize * (Quantity)1.15, default(double[]));
			AddPlaneItem(settings, Strings.bae(), Strings.baO(), Strings.bae(), ForwardVector, length - ScaledOffset(context, 0.06, 2.0), length, outerSize * (Quantity)1.15, default(double[]));
			// Ends exactly where the plane above starts, so the two sit back to back just before
			// length.
			AddPlaneItem(settings, Strings.bao(), Strings.baP(), Strings.bai(), ForwardVector, length - ScaledOffset(context, 0.06, 2.0) - ScaledOffset(context, 0.12, 4.0), length - ScaledOffset(context, 0.06, 2.0), ScaledOffset(context, 0.2, 4.0), default(double[]));
			AddPlaneItem(settings, Strings.bai(), Strings.bap(), Strings.bai(), ForwardVector, length + ScaledOffset(context, 0.1, 4.0), length + flangeSpan, flangeSize, default(double[]));
			// Centred on the middle of the flange span, 1.05 times flangeSize.
			AddPlaneItem(settings, Strings.baQ(), Strings.baq(), Strings.bai(), ForwardVector, length + flangeSpan * (Quantity)0.5 - ScaledOffset(context, 0.03, 1.0), length + flangeSpan * (Quantity)0.5 + ScaledOffset(context, 0.03, 1.0), flangeSize * (Quantity)1.05, default(double[]));
			Quantity coverLength = ResolveMeasure(context, Strings.baR());
			// end is the far end of the whole layout. Both AddBodyParts and the annotated line use
			// it.
			Quantity end = length + flangeSpan + coverLength;
			// The extra plane at the flange end is added only when IsKindMatch returned false.
			if (!flag)
			{
				AddPlaneItem(settings, Strings.bar(), Strings.baS(), Strings.bai(), ForwardVector, length + flangeSpan, length + flangeSpan + ScaledOffset(context, 0.1, 3.0), ScaledOffset(context, 1.28, 9.0), default(double[]));
			}
			AddBodyParts(settings, context, Strings.bas(), Strings.baT(), ForwardVector, end, Strings.q(), !flag);
			// Ends at end - coverLength + 0.01, which is length + flangeSpan + 0.01. It therefore
			// covers the flange but not the cover.
			AddSimpleItem(settings, Strings.aTL(), Strings.bat(), ForwardVector, length + (Quantity)1.0, end - coverLength + (Quantity)0.01, outerSize);
			settings.Series.Add(CreateAnnotatedLine(Strings.baU(), Strings.Ty(), context, ForwardVector, end, false));
			AppendStatusTags(settings, Strings.bau());
			return settings;
		}
		/// <summary>
		/// Builds a 32-point closed profile. Points are spaced π/16 apart, so they complete one
		/// turn, and even indices use the outer radius while odd ones use the inner radius. For
		/// diameter 100 the radii are 50 and 47, and coordinates are rounded to two decimals. The
		/// sector is added to settings and also returned; the callers here ignore the return value.
		/// </summary>
		private static SectorConfig AddRoundPart(ChartSettings settings, string key, string label, string group, Vector3 direction, Quantity start, Quantity end, double diameter)
		{
			double outerRadius = RoundToTenth(diameter / 2.0);
			double innerRadius = RoundToTenth(0.94 * diameter / 2.0);
			List<double[]> points = new List<double[]>();
			for (int i = 0; i < 32; i++)
			{
				double angle = (double)i * 3.141592653589793 / 16.0;
				double radius = (i % 2 == 0) ? outerRadius : innerRadius;
				points.Add(new double[]
				{
					Math.Round(radius * Math.Cos(angle), 2),
					Math.Round(radius * Math.Sin(angle), 2)
				});
			}
			// The sector sits at the origin, and direction is turned into its rotation through
			// ToEulerAngles. The label gets a fixed suffix.
			SectorConfig sector = CreateSurface(key, label + Strings.baV(), group, new DataNode { Samples = points }, new double[3], ToEulerAngles(direction), start.Value, end.Value);
			// The range is also written through ResultWriter with the Quantity values, in addition
			// to the raw start.Value and end.Value passed above.
			ResultWriter.SetRangeValues(sector, start, end);
			settings.Sectors.Add(sector);
			return sector;
		}
		/// <summary>
		/// Recolours the first colour matching ColorIsKindA, if there is one, and then places three
		/// items relative to start. With offset 100 and step 10, the second plane spans 100 to 140
		/// and the spline spans 124 to 140.
		/// </summary>
		private static void AddOutline(ChartSettings settings, EvaluationContext context, Quantity start)
		{
			HexColor color = Enumerable.FirstOrDefault<HexColor>(settings.Colors, CachedDelegates.Instance.ColorIsKindA);
			if (color != null)
			{
				color.DisplayName = Strings.bav();
				color.HexValue = Strings.baW();
			}
			Quantity step = ResolveMeasure(context, Strings.bab());
			Quantity width = ResolveMeasure(context, Strings.bAz());
			Quantity height = ResolveMeasure(context, Strings.baa());
			Quantity offset = start + ScaledOffset(context, 0.03, 1.0);
			// Begins slightly before start and reaches one step past offset, so it overlaps the
			// start of the next plane.
			AddPlaneItem(settings, Strings.baw(), Strings.baX(), Strings.bai(), ForwardVector, start - ScaledOffset(context, 0.02, 1.0), offset + step, ScaledOffset(context, 0.18, 3.0), default(double[]));
			AddPlaneItem(settings, Strings.bax(), Strings.baY(), Strings.BNG(), ForwardVector, offset, offset + step * (Quantity)4.0, height * (Quantity)0.9, default(double[]));
			AddSpline(settings, Strings.bay(), Strings.baZ(), Strings.BNG(), offset + step * (Quantity)2.4, offset + step * (Quantity)4.0, height * (Quantity)0.8, width * (Quantity)0.6, 0.0, 0.0);
		}
		/// <summary>
		/// Lays parts out symmetrically about zero along UpAxis. half is half the asr measure, and
		/// inner = half - wall - margin. For a measure of 1000, wall 50 and margin 30: half is 500
		/// and inner is 420. The central plane spans -420.5 to 420.5, each side's round part spans
		/// 420 to 450.5, and the side plane spans 450 to 500.
		/// </summary>
		private static ChartSettings BuildCabin(EvaluationContext context)
		{
			ChartSettings settings = new ChartSettings();
			AddLocalizedEntry(settings, Strings.baz(), Strings.bBA(), true, context);
			Quantity half = ResolveMeasure(context, Strings.asr()) / (Quantity)2.0;
			Quantity wall = ResolveMeasure(context, Strings.baR());
			Quantity height = ResolveMeasure(context, Strings.bAQ());
			Quantity size = ResolveMeasure(context, Strings.bAw());
			Quantity outerSize = ResolveMeasure(context, Strings.BUI());
			Quantity baseLength = ResolveMeasure(context, Strings.bAx());
			Quantity baseHeight = ResolveMeasure(context, Strings.bAy());
			Quantity margin = ScaledOffset(context, 0.22, 3.0);
			Quantity inner = half - wall - margin;
			// Here nominal is read straight from context, unlike in BuildBodyParts and
			// BuildChassis.
			double nominal = context.GetVariable(Strings.bAw());
			AddPlaneItem(settings, Strings.bai(), Strings.bBa(), Strings.bai(), UpAxis, inner * (Quantity)(-1.0) - (Quantity)0.5, inner + (Quantity)0.5, size, default(double[]));
			// The sign -1 or +1 mirrors the direction, so each side's items use the same positive
			// range but point opposite ways. The suffix keeps keys unique per side.
			foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[]
			{
				new ValueTuple<double, string>(-1.0, Strings.Ff()),
				new ValueTuple<double, string>(1.0, Strings.Di())
			})
			{
				double sign = side.Item1;
				string suffix = side.Item2;
				Vector3 direction = UpAxis * sign;
				// Ends 0.5 past half - wall, so it overlaps the side plane that starts there.
				AddRoundPart(settings, Strings.bBB() + suffix, Strings.bBb() + suffix, Strings.bai(), direction, inner, half - wall + (Quantity)0.5, 1.15 * nominal);
				AddPlaneItem(settings, Strings.bBC() + suffix, Strings.bBc() + suffix + Strings.bBD(), Strings.bai(), direction, half - wall, half, height, default(double[]));
				AddSimpleItem(settings, Strings.bBC() + suffix + Strings.bBd(), Strings.bBc() + suffix + Strings.bBE(), direction, half - wall, half + (Quantity)0.01, ResolveMeasure(context, Strings.bAr()));
			}
			// Spans both walls' inner faces plus 0.01 on each side.
			AddSimpleItem(settings, Strings.aTL(), Strings.bat(), UpAxis, (half - wall) * (Quantity)(-1.0) - (Quantity)0.01, half - wall + (Quantity)0.01, outerSize);
			AddPlaneItem(settings, Strings.bar(), Strings.baS(), Strings.bai(), ForwardVector, (Quantity)0.0, baseLength, baseHeight, default(double[]));
			// The base runs along ForwardVector from 0 to baseLength, and AddOutline continues
			// from baseLength.
			AddOutline(settings, context, baseLength);
			// Both lines get their caption before being added to Series.
			SeriesConfig leftLine = CreateAnnotatedLine(Strings.baU(), Strings.aVe(), context, UpAxis * -1.0, half, false);
			leftLine.Caption = Strings.bBe();
			SeriesConfig rightLine = CreateAnnotatedLine(Strings.bBF(), Strings.Ty(), context, UpAxis, half, false);
			rightLine.Caption = Strings.bBf();
			settings.Series.Add(leftLine);
			settings.Series.Add(rightLine);
			AppendStatusTags(settings, Strings.bBG());
			return settings;
		}
		/// <summary>
		/// Uses the same measures and mirrored side loop as BuildCabin but has no round parts. The
		/// first sector is a CreateShape item at the origin with the single parameter size.Value.
		/// The central plane is 0.96 times height and spans ±(half - wall + 0.5).
		/// </summary>
		private static ChartSettings BuildHood(EvaluationContext context)
		{
			ChartSettings settings = new ChartSettings();
			AddLocalizedEntry(settings, Strings.baz(), Strings.bBA(), true, context);
			Quantity half = ResolveMeasure(context, Strings.asr()) / (Quantity)2.0;
			Quantity wall = ResolveMeasure(context, Strings.baR());
			Quantity height = ResolveMeasure(context, Strings.bAQ());
			Quantity size = ResolveMeasure(context, Strings.bAw());
			Quantity outerSize = ResolveMeasure(context, Strings.BUI());
			Quantity baseLength = ResolveMeasure(context, Strings.bAx());
			Quantity baseHeight = ResolveMeasure(context, Strings.bAy());
			settings.Sectors.Add(CreateShape(Strings.bBg(), Strings.bBH(), Strings.Tx(), Strings.bai(), new double[3], default(double[]), new ValueTuple<string, double>[]
			{
				new ValueTuple<string, double>(Strings.BNo(), size.Value)
			}));
			AddPlaneItem(settings, Strings.bBh(), Strings.bBI(), Strings.bai(), UpAxis, (half - wall) * (Quantity)(-1.0) - (Quantity)0.5, half - wall + (Quantity)0.5, height * (Quantity)0.96, default(double[]));
			foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[]
			{
				new ValueTuple<double, string>(-1.0, Strings.Ff()),
				new ValueTuple<double, string>(1.0, Strings.Di())
			})
			{
				double sign = side.Item1;
				string suffix = side.Item2;
				Vector3 direction = UpAxis * sign;
				AddPlaneItem(settings, Strings.bBC() + suffix, Strings.bBc() + suffix + Strings.bBi(), Strings.bai(), direction, half - wall, half, height, default(double[]));
				AddSimpleItem(settings, Strings.bBC() + suffix + Strings.bBd(), Strings.bBc() + suffix + Strings.bBE(), direction, half - wall, half + (Quantity)0.01, ResolveMeasure(context, Strings.bAr()));
			}
			AddSimpleItem(settings, Strings.aTL(), Strings.bat(), UpAxis, (half - wall) * (Quantity)(-1.0) - (Quantity)0.01, half - wall + (Quantity)0.01, outerSize);
			AddPlaneItem(settings, Strings.bar(), Strings.bBJ(), Strings.bai(), ForwardVector, (Quantity)0.0, baseLength, baseHeight, default(double[]));
			AddOutline(settings, context, baseLength);
			settings.Series.Add(CreateAnnotatedLine(Strings.baU(), Strings.q(), context, UpAxis * -1.0, half, false));
			settings.Series.Add(CreateAnnotatedLine(Strings.bBF(), Strings.q(), context, UpAxis, half, false));
			AppendStatusTags(settings, Strings.bBj());
			return settings;
		}
		/// <summary>
		/// Lays parts out along ForwardVector from 0. The body runs 0 to length, with three rings
		/// at 25%, 50% and 75% of it. Next come a three-step taper, a pipe to length + gap, a round
		/// part and a tail as long as the body.
		/// </summary>
		private static ChartSettings BuildChassis(EvaluationContext context)
		{
			ChartSettings settings = new ChartSettings();
			AddLocalizedEntry(settings, Strings.baz(), Strings.bBA(), false, context);
			Quantity length = ResolveMeasure(context, Strings.baR());
			Quantity gap = ResolveMeasure(context, Strings.bBK());
			Quantity size = ResolveMeasure(context, Strings.bAw());
			Quantity outerSize = ResolveMeasure(context, Strings.BUI());
			Quantity height = ResolveMeasure(context, Strings.bAQ());
			Quantity capSize = ResolveMeasure(context, Strings.bAr());
			double nominal = CreateEvaluation(FindItemByName(context.Name), context.Value, context.Code, null, null, 0.0).GetVariable(Strings.bAw());
			AddPlaneItem(settings, Strings.bBk(), Strings.bBL(), Strings.bai(), ForwardVector, (Quantity)0.0, length, height, default(double[]));
			// index is incremented before use, so the ring keys are numbered 1 to 3.
			int index = 0;
			foreach (double fraction in new double[]
			{
				0.25,
				0.5,
				0.75
			})
			{
				index++;
				AddPlaneItem(settings, Strings.bBl() + index.ToString(), Strings.bBM() + index.ToString(), Strings.bai(), ForwardVector, length * (Quantity)fraction - ScaledOffset(context, 0.02, 0.8), length * (Quantity)fraction + ScaledOffset(context, 0.02, 0.8), height * (Quantity)1.05, default(double[]));
			}
			AddSimpleItem(settings, Strings.bBm(), Strings.bBN(), ForwardVector, (Quantity)(-0.01), length, capSize);
			Quantity taperStart = length;
			Quantity taperStep = ScaledOffset(context, 0.12, 4.0);
			// The three taper steps blend height toward size with weights 0.75/0.25, 0.45/0.55 and
			// 0.2/0.8. For height 100 and size 60 the steps are 90, 78 and 68.
			AddPlaneItem(settings, Strings.bBn(), Strings.bBO(), Strings.bai(), ForwardVector, taperStart, taperStart + taperStep, height * (Quantity)0.75 + size * (Quantity)0.25, default(double[]));
			AddPlaneItem(settings, Strings.bBo(), Strings.bBP(), Strings.bai(), ForwardVector, taperStart + taperStep, taperStart + taperStep * (Quantity)2.0, height * (Quantity)0.45 + size * (Quantity)0.55, default(double[]));
			AddPlaneItem(settings, Strings.bBp(), Strings.bBQ(), Strings.bai(), ForwardVector, taperStart + taperStep * (Quantity)2.0, taperStart + taperStep * (Quantity)3.0, height * (Quantity)0.2 + size * (Quantity)0.8, default(double[]));
			Quantity taperEnd = taperStart + taperStep * (Quantity)3.0;
			// The pipe starts at taperEnd. If gap is smaller than three taper steps, pipeEnd falls
			// before taperEnd and the pipe's range is inverted.
			Quantity pipeEnd = length + gap;
			AddPlaneItem(settings, Strings.bai(), Strings.bBq(), Strings.bai(), ForwardVector, taperEnd, pipeEnd, size, default(double[]));
			AddRoundPart(settings, Strings.bBR(), Strings.bBr(), Strings.bai(), ForwardVector, pipeEnd, pipeEnd + ScaledOffset(context, 0.45, 10.0), 1.12 * nominal);
			// tailStart repeats the round part's length so the tail starts where that part ends.
			Quantity tailStart = pipeEnd + ScaledOffset(context, 0.45, 10.0);
			AddPlaneItem(settings, Strings.bBS(), Strings.bBs(), Strings.bai(), ForwardVector, tailStart, tailStart + length, height, default(double[]));
			AddSimpleItem(settings, Strings.bBT(), Strings.bBt(), ForwardVector, tailStart + length * (Quantity)0.3, tailStart + length + (Quantity)0.01, capSize);
			// Covers only the body and taper, from just before length to just past taperEnd.
			AddSimpleItem(settings, Strings.aTL(), Strings.bat(), ForwardVector, length - (Quantity)0.01, taperEnd + (Quantity)0.01, outerSize);
			// A marker at the origin pointing along -Z stands in for an annotated line here.
			settings.Series.Add(CreateMarker(Strings.baU(), Strings.aVe(), new Vector3(0.0, 0.0, 0.0), new Vector3(0.0, 0.0, -1.0)));
			AppendStatusTags(settings, Strings.bBG());
			return settings;
		}
		/// <summary>
		/// flag is true when context.Code equals Strings.Tv(). It chooses ForwardVector or UpAxis
		/// as the layout axis, the middle plane's label, whether the spline is added and the status
		/// tag suffix.
		/// </summary>
		private static ChartSettings BuildGrille(EvaluationContext context)
		{
			ChartSettings settings = new ChartSettings();
			AddLocalizedEntry(settings, Strings.baz(), Strings.bBA(), false, context);
			AddAnnotation(settings, Strings.bBU(), Strings.bBu(), Strings.bBV(), 40);
			bool flag = context.Code == Strings.Tv();
			Vector3 axis = (flag ? ForwardVector : UpAxis);
			Quantity half = ResolveMeasure(context, Strings.asr()) / (Quantity)2.0;
			Quantity wall = ResolveMeasure(context, Strings.baR());
			Quantity height = ResolveMeasure(context, Strings.bAQ());
			Quantity size = ResolveMeasure(context, Strings.bAw());
			Quantity outerSize = ResolveMeasure(context, Strings.BUI());
			Quantity capSize = ResolveMeasure(context, Strings.bAr());
			Quantity inletLength = ScaledOffset(context, 0.35, 7.0);
			Quantity taperLength = ScaledOffset(context, 0.3, 6.0);
			// Parts run from leftEdge to rightEdge. For half 500, wall 40, inletLength 70 and
			// taperLength 60: leftEdge is -460, inletEnd -390, rightEdge 460 and taperStart 400.
			// The middle plane then spans -390.5 to 400.5.
			Quantity leftEdge = half * (Quantity)(-1.0) + wall;
			Quantity inletEnd = leftEdge + inletLength;
			Quantity rightEdge = half - wall;
			Quantity taperStart = rightEdge - taperLength;
			double nominal = context.GetVariable(Strings.bAw());
			foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[]
			{
				new ValueTuple<double, string>(-1.0, Strings.Ff()),
				new ValueTuple<double, string>(1.0, Strings.Di())
			})
			{
				double sign = side.Item1;
				string suffix = side.Item2;
				Vector3 direction = axis * sign;
				AddPlaneItem(settings, Strings.bBC() + suffix, Strings.bBc() + suffix + Strings.bBD(), Strings.bai(), direction, half - wall, half, height, default(double[]));
				// Two rings sit inside each wall at half - wall * fraction: 488 and 472 for half
				// 500 and wall 40. Their keys end in Strings.Ff() for 0.3 and Strings.Di() for
				// 0.7, but both rings share the label Strings.bBM() + suffix.
				foreach (double fraction in new double[]
				{
					0.3,
					0.7
				})
				{
					AddPlaneItem(settings, Strings.bBC() + suffix + Strings.bBv() + ((fraction < 0.5) ? Strings.Ff() : Strings.Di()), Strings.bBM() + suffix, Strings.bai(), direction, half - wall * (Quantity)fraction - ScaledOffset(context, 0.02, 0.8), half - wall * (Quantity)fraction + ScaledOffset(context, 0.02, 0.8), height * (Quantity)1.05, default(double[]));
				}
				AddSimpleItem(settings, Strings.bBC() + suffix + Strings.bBd(), Strings.bBc() + suffix + Strings.bBE(), direction, half - wall, half + (Quantity)0.01, capSize);
			}
			AddRoundPart(settings, Strings.bBR(), Strings.bBr(), Strings.bai(), axis, leftEdge - (Quantity)0.5, inletEnd, 1.15 * nominal);
			AddPlaneItem(settings, Strings.bBW(), Strings.bBw(), Strings.bai(), axis, leftEdge - (Quantity)0.5, leftEdge + ScaledOffset(context, 0.06, 1.5), size * (Quantity)1.22, default(double[]));
			AddPlaneItem(settings, Strings.bai(), flag ? Strings.bBx() : Strings.bBX(), Strings.bai(), axis, inletEnd - (Quantity)0.5, taperStart + (Quantity)0.5, size, default(double[]));
			// The taper is split into two halves whose sizes shift toward height: 0.7/0.3 and then
			// 0.35/0.65 of size/height.
			AddPlaneItem(settings, Strings.bBY(), Strings.bBy(), Strings.bai(), axis, taperStart, taperStart + taperLength * (Quantity)0.5, size * (Quantity)0.7 + height * (Quantity)0.3, default(double[]));
			AddPlaneItem(settings, Strings.bBZ(), Strings.bBz(), Strings.bai(), axis, taperStart + taperLength * (Quantity)0.5, rightEdge + (Quantity)0.5, size * (Quantity)0.35 + height * (Quantity)0.65, default(double[]));
			AddSimpleItem(settings, Strings.aTL(), Strings.bat(), axis, leftEdge - (Quantity)0.01, rightEdge + (Quantity)0.01, outerSize);
			if (!flag)
			{
				// Added only when flag is false. It is placed around size / 2 rather than along
				// the axis layout.
				AddSpline(settings, Strings.bBU(), Strings.bBu(), Strings.bBU(), size * (Quantity)0.5 - (Quantity)0.5, size * (Quantity)0.5 + ScaledOffset(context, 0.03, 1.2), ScaledOffset(context, 0.9, 12.0), ScaledOffset(context, 0.08, 2.0), 0.0, 0.0);
			}
			settings.Series.Add(CreateAnnotatedLine(Strings.baU(), Strings.aVe(), context, axis * -1.0, half, false));
			settings.Series.Add(CreateAnnotatedLine(Strings.bBF(), Strings.Ty(), context, axis, half, false));
			AppendStatusTags(settings, Strings.bBG() + (flag ? Strings.bba() : Strings.bbA()));
			return settings;
		}
		/// <summary>
		/// Returns context itself when Code, with a null Code checked as Strings.q(), does not
		/// contain Strings.bbB(). Otherwise it returns a clone whose Code has every occurrence of
		/// that substring replaced by Strings.q().
		/// </summary>
		private static EvaluationContext ApplyVariant(EvaluationContext context)
		{
			if (!(context.Code ?? Strings.q()).Contains(Strings.bbB()))
			{
				return context;
			}
			EvaluationContext variant = context.Clone();
			// The new Code is assigned to the clone, not to context, so BuildWithOverlay can still
			// check the original Code.
			variant.Code = context.Code.Replace(Strings.bbB(), Strings.q());
			return variant;
		}
		/// <summary>
		/// flag is taken from the original code before ApplyVariant removes the marker. Without the
		/// marker, the builder's result is returned untouched.
		/// </summary>
		private static ChartSettings BuildWithOverlay(EvaluationContext context, Func<EvaluationContext, ChartSettings> builder)
		{
			bool flag = (context.Code ?? Strings.q()).Contains(Strings.bbB());
			ChartSettings settings = builder(ApplyVariant(context));
			if (!flag)
			{
				return settings;
			}
			Quantity size = ReadValue(context, Strings.bAw());
			Quantity baseHeight = ReadValue(context, Strings.BNP());
			Quantity thickness = ReadValue(context, Strings.BNp());
			Quantity offset = ReadValue(context, Strings.bAt());
			Quantity top = baseHeight + offset;
			// Never below 5: Value 10 gives 0.6 + 4 = 4.6, raised to 5, while Value 100 gives 10.
			double capHeight = RoundToTenth(Math.Max(5.0, 0.06 * context.Value + 4.0));
			// Both indices are found before anything is appended. The appended items go to the end
			// and are removed again, so the earlier indices stay valid. FindIndex gives -1 when
			// nothing matches, and assigning at -1 throws ArgumentOutOfRangeException, so the
			// builder's result must contain both kinds.
			int bodyIndex = settings.Sectors.FindIndex(CachedDelegates.Instance.SectorIsKindA);
			int capIndex = settings.Sectors.FindIndex(CachedDelegates.Instance.SectorIsKindB);
			// The new body spans three thicknesses below top. It is appended by AddPlaneItem, then
			// moved into the found body's slot so the sector order is kept.
			SectorConfig body = AddPlaneItem(settings, Strings.bbb(), Strings.bbC(), Strings.bai(), ForwardVector, top - thickness * (Quantity)3.0, top, size * (Quantity)1.06, default(double[]));
			settings.Sectors.Remove(body);
			settings.Sectors[bodyIndex] = body;
			// The cap sits on top of the body and is capHeight tall. It is tagged through Extras
			// and then moved into the found cap's slot in the same way.
			SectorConfig cap = AddPlaneItem(settings, Strings.aIM(), Strings.bbc(), Strings.aIM(), ForwardVector, top, top + (Quantity)capHeight, size * (Quantity)0.98, default(double[]));
			cap.Extras[Strings.BVI()] = Strings.bbD();
			settings.Sectors.Remove(cap);
			settings.Sectors[capIndex] = cap;
			settings.Tags.Add(Strings.bbd());
			return settings;
		}
		/// <summary>
		/// Starts from the BuildTertiaryScene result. It records where the SectorIsKindC sector
		/// sits, drops the sectors matched by SectorIsKindOrPrefixB, and recolours the first colour
		/// matching ColorIsKindB. Wall and rib splines are then built and moved as one block to the
		/// recorded position.
		/// </summary>
		private static ChartSettings BuildWindows(EvaluationContext context)
		{
			ChartSettings settings = BuildTertiaryScene(context);
			int index = settings.Sectors.FindIndex(CachedDelegates.Instance.SectorIsKindC);
			settings.Sectors.RemoveAll(CachedDelegates.Instance.SectorIsKindOrPrefixB);
			HexColor color = Enumerable.FirstOrDefault<HexColor>(settings.Colors, CachedDelegates.Instance.ColorIsKindB);
			if (color != null)
			{
				color.DisplayName = Strings.bbE();
				color.HexValue = Strings.bbe();
			}
			Quantity width = ReadValue(context, Strings.BNQ());
			Quantity depth = ReadValue(context, Strings.bbF());
			Quantity baseHeight = ReadValue(context, Strings.BNP());
			Quantity thickness = ReadValue(context, Strings.BNp());
			// The plain double values come from a fresh evaluation with a null code, separate from
			// the Quantity values read through ReadValue.
			EvaluationContext evaluation = CreateEvaluation(FindItemByName(context.Name), context.Value, null, null, null, 0.0);
			double nominal = context.Value;
			double widthValue = evaluation.GetVariable(Strings.BNQ());
			double depthValue = evaluation.GetVariable(Strings.bbF());
			double thicknessValue = evaluation.GetVariable(Strings.BNp());
			// For nominal 100: ribBase is 20, ribHeight max(25, 50) = 50, sideWidth max(30, 18) =
			// 30 and ribWidth max(15, 10) = 15. For nominal 1000 they are 65, 320, 58.5 and 32.5.
			double ribBase = RoundToTenth(0.05 * nominal + 15.0);
			double ribHeight = RoundToTenth(Math.Max(25.0, 0.3 * nominal + 20.0));
			double sideWidth = RoundToTenth(Math.Max(30.0, 0.9 * ribBase));
			double ribWidth = RoundToTenth(Math.Max(15.0, 0.5 * ribBase));
			Quantity bottom = baseHeight;
			Quantity ribTop = baseHeight + (Quantity)ribHeight;
			double innerWidth = widthValue - 2.0 * thicknessValue;
			double innerDepth = depthValue - 2.0 * thicknessValue;
			List<SectorConfig> list = new List<SectorConfig>();
			// For each sign, one wall spans the inner width and is offset along the depth by
			// ±(innerDepth / 2 - sideWidth / 2). A second wall spans the depth and is offset along
			// the width. For innerWidth 480 and sideWidth 30 the width offset is ±225.
			foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[]
			{
				new ValueTuple<double, string>(-1.0, Strings.Ff()),
				new ValueTuple<double, string>(1.0, Strings.Di())
			})
			{
				double sign = side.Item1;
				string suffix = side.Item2;
				list.Add(TagShape(AddSpline(settings, Strings.bbf() + suffix, Strings.bbG() + suffix + Strings.bbg(), Strings.aIM(), bottom, ribTop, width - thickness * (Quantity)2.0, Quantity.FromNumber(sideWidth), 0.0, sign * (innerDepth / 2.0 - sideWidth / 2.0)), Strings.bbH()));
				list.Add(TagShape(AddSpline(settings, Strings.bbh() + suffix, Strings.bbI() + suffix + Strings.bbg(), Strings.aIM(), bottom, ribTop, Quantity.FromNumber(sideWidth), depth - thickness * (Quantity)2.0, sign * (innerWidth / 2.0 - sideWidth / 2.0), 0.0), Strings.bbH()));
			}
			// With innerWidth 480, sideWidth 30 and nominal 100: span is 420, spacing max(33, 60)
			// = 60 and count 7. count is at least 3 however small span is.
			double span = innerWidth - 2.0 * sideWidth;
			double spacing = RoundToTenth(Math.Max(ribWidth * 2.2, 0.35 * nominal + 25.0));
			int count = Math.Max(3, (int)Math.Floor(span / spacing));
			for (int j = 0; j < count; j++)
			{
				// Positions are centred on zero and use the pitch span / count rather than
				// spacing. With count 7 and pitch 60, j = 0 to 6 gives -180 to 180.
				double position = RoundToTenth(((double)j - ((double)count - 1.0) / 2.0) * (span / (double)count));
				string text = Strings.bbi() + (j + 1).ToString();
				// Ribs are 0.15 * ribHeight shorter than the walls. Their length is the inner
				// depth minus both side widths, plus 1.0.
				list.Add(TagShape(AddSpline(settings, text, Strings.bbJ() + (j + 1).ToString() + Strings.bbg(), Strings.aIM(), bottom, ribTop - (Quantity)RoundToTenth(0.15 * ribHeight), Quantity.FromNumber(ribWidth), depth - thickness * (Quantity)2.0 - (Quantity)RoundToTenth(2.0 * sideWidth) + (Quantity)1.0, position, 0.0), Strings.bbH()));
			}
			// AddSpline appended these sectors to the end of the list, so they are pulled out here
			// and reinserted together.
			foreach (SectorConfig item in list)
			{
				settings.Sectors.Remove(item);
			}
			// The position was recorded before RemoveAll, and it is clamped to the range 0 to
			// Count. A missing match (-1) therefore inserts at the front, and an index past the
			// shortened list inserts at the end.
			settings.Sectors.InsertRange(Math.Max(0, Math.Min(index, settings.Sectors.Count)), list);
			return settings;
		}
		/// <summary>
		/// Lays parts out along UpAxis from -half. The body ends 0.5 past the dome's start, and a
		/// base ring sits at -half. For height 200, domeHeight is 24, and the dome sector is placed
		/// at half - 24.
		/// </summary>
		private static ChartSettings BuildWheel(EvaluationContext context)
		{
			ChartSettings settings = new ChartSettings();
			AddLocalizedEntry(settings, Strings.Kn(), Strings.bbj(), false, context);
			Quantity half = ResolveMeasure(context, Strings.asr()) / (Quantity)2.0;
			Quantity height = ResolveMeasure(context, Strings.bAQ());
			Quantity wall = ResolveMeasure(context, Strings.baR());
			double halfHeight = RoundToTenth(height.Value / 2.0);
			Quantity domeQuantity = height * (Quantity)0.12;
			double domeHeight = domeQuantity.Value;
			double domeStart = (half - (Quantity)domeHeight).Value;
			AddPlaneItem(settings, Strings.bai(), Strings.bbK(), Strings.bai(), UpAxis, half * (Quantity)(-1.0), half - domeQuantity + (Quantity)0.5, height, default(double[]));
			AddPlaneItem(settings, Strings.bbk(), Strings.bbL(), Strings.bai(), UpAxis, half * (Quantity)(-1.0), half * (Quantity)(-1.0) + ScaledOffset(context, 0.08, 1.5), height * (Quantity)1.05, default(double[]));
			SectorConfig dome = CreateShape(Strings.BnC(), Strings.bbl(), Strings.BnM(), Strings.bai(), new double[]
			{
				RoundToTenth(domeStart),
				0.0,
				0.0
			}, ToEulerAngles(UpAxis), new ValueTuple<string, double>[0]);
			// The profile goes from the axis out to halfHeight and back to the axis at domeHeight.
			// For height 200 the points are (0,0), (100,0), (100,8.4), (89.2,19.2), (50,22.8) and
			// (0,24). It is stored as Outer with Ratio 0 and FullCircle 360.
			DataNode profile = new DataNode();
			List<double[]> list = new List<double[]>();
			list.Add(new double[2]);
			list.Add(new double[]
			{
				halfHeight,
				0.0
			});
			list.Add(new double[]
			{
				halfHeight,
				RoundToTenth(0.35 * domeHeight)
			});
			list.Add(new double[]
			{
				RoundToTenth(halfHeight - 0.45 * domeHeight),
				RoundToTenth(0.8 * domeHeight)
			});
			list.Add(new double[]
			{
				RoundToTenth(0.5 * halfHeight),
				RoundToTenth(0.95 * domeHeight)
			});
			list.Add(new double[]
			{
				0.0,
				RoundToTenth(domeHeight)
			});
			profile.Samples = list;
			dome.Outer = profile;
			dome.Ratio = 0.0;
			dome.FullCircle = 360.0;
			settings.Sectors.Add(dome);
			// Both branches place an item across the top wall at half - wall. Otherwise, when Type
			// equals Strings.Bmf(), the label suffix changes and the size is 1.1 times the BUI
			// measure.
			if (IsKindMatch(context))
			{
				AddSimpleItem(settings, Strings.bbM(), Strings.bbm(), UpAxis * -1.0, half - wall, half + (Quantity)0.01, ResolveMeasure(context, Strings.bAr()));
			}
			else
			{
				AddSimpleItem(settings, Strings.bbN(), Strings.baT() + ((context.Type == Strings.Bmf()) ? Strings.bbO() : Strings.bbn()), UpAxis * -1.0, half - wall, half + (Quantity)0.01, (context.Type == Strings.Bmf()) ? (ResolveMeasure(context, Strings.BUI()) * (Quantity)1.1) : ResolveMeasure(context, Strings.BUI()));
			}
			settings.Series.Add(CreateAnnotatedLine(Strings.baU(), Strings.q(), context, UpAxis * -1.0, half, false));
			AppendStatusTags(settings, Strings.bbo().Replace(Strings.bbP(), Strings.bbp()));
			return settings;
		}
		/// <summary>
		/// Returns null for a null component or an identifier missing from ProfilesByName.
		/// Otherwise it returns the stored Reading.
		/// </summary>
		internal static Reading FindByKey(ComponentType component)
		{
			Reading result;
			if (component == null || !ProfilesByName.TryGetValue(component.Identifier, out result))
			{
				return null;
			}
			return result;
		}
	}
}
