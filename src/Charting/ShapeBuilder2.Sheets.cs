/*
 * Builds chart sheets out of shapes, figures, bolt-like rings and labels. All dimensions come from
 * an EvaluationContext and a RingLayout produced by BuildMetrics. Each sheet builder creates a
 * ChartSettings, adds the frame entry through AddFrame2, and then places segments along direction
 * vectors. AddLabeledSegment picks a block or plain segment depending on IsPrimaryPart, and
 * ComputeSpan keeps every span on the same scaling basis as its layout. AttachBranches and
 * RegisterTemplates2 wire resolver delegates into component templates, keeping each replaced
 * delegate behind a selector or finder. AppendTitle, the regex helpers and the ring helpers then
 * refine names, tags and repeated placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Geometry;

namespace Charting;

internal static partial class ShapeBuilder2
{
	/// <summary>
	/// Rewrites every item of the component so that its condition goes through a per-item gate,
	/// then appends the branch formulas. It then splices a MultiSelector in front of four of the
	/// component's delegates. Each existing delegate is stored on the selector before the
	/// component's member is replaced by the selector's method. Reversing any of these pairs would
	/// make the selector hold itself instead of the previous delegate.
	/// </summary>
	private static void AttachBranches(ComponentType component, IEnumerable<ColumnFormula> branches, Func<EvaluationContext, string[]> names, Func<EvaluationContext, ChartSettings> row)
	{
		MultiSelector selector = new MultiSelector();
		selector.PrimaryNames = names;
		selector.PrimaryRow = row;
		// A null component returns here with nothing attached, so the selector built above is
		// simply dropped.
		if (component == null)
		{
			return;
		}
		for (int i = 0; i < component.Items.Count; i++)
		{
			// A separate Gate3 per item, so each copy's condition closes over its own original
			// condition rather than a shared one.
			Gate3 gate = new Gate3();
			ColumnFormula original = component.Items[i];
			gate.Condition = original.Condition;
			List<ColumnFormula> items = component.Items;
			int index = i;
			ColumnFormula source = original;
			// A new ColumnFormula is written into the list slot instead of editing the existing
			// object, so the object that was there keeps its own Condition unchanged.
			ColumnFormula copy = new ColumnFormula();
			copy.Id = source.Id;
			copy.Template = source.Template;
			copy.Label = source.Label;
			copy.Transform = source.Transform;
			copy.Evaluator = source.Evaluator;
			copy.IsVisible = source.IsVisible;
			copy.Unit = source.Unit;
			copy.IsRequired = source.IsRequired;
			// Items that had a condition get the gate's Allows method; items without one get the
			// cached IsNotPriority delegate instead of a null condition.
			copy.Condition = ((gate.Condition != null) ? new Func<EvaluationContext, bool>(gate.Allows) : new Func<EvaluationContext, bool>(CachedDelegates.Instance.IsNotPriority));
			items[index] = copy;
		}
		// Branches are appended after the rewrite loop, so their own conditions are not wrapped by
		// a gate.
		component.Items.AddRange(branches);
		selector.SecondaryNames = component.DefaultOptionsProvider;
		component.DefaultOptionsProvider = selector.Names;
		selector.SecondaryRow = component.Resolver;
		component.Resolver = selector.Row;
		selector.Fallback = component.OptionsProvider;
		component.OptionsProvider = selector.FallbackNames;
		selector.Resolver = component.OptionsByName;
		component.OptionsByName = selector.Lookup;
	}

	/// <summary>
	/// Computes the nine named dimensions by calling DrawCodedSymbol with a factor and an offset
	/// each, then derives radii from a single size. Example with alternate false and Value 200:
	/// InnerRadius is RoundToTenth of about 1.04*200+14 = 222, OuterRadius is RoundToTenth(200),
	/// and Thickness is 200.
	/// </summary>
	private static RingLayout BuildMetrics(EvaluationContext context, bool alternate)
	{
		// The scope struct is passed by ref to every DrawCodedSymbol call, so they all share one
		// context, suffix and looked-up component.
		CodedSymbolState scope = default(CodedSymbolState);
		scope.Context = context;
		scope.Alternate = alternate;
		scope.Suffix = (scope.Alternate ? Resources.Strings.bdI() : Resources.Strings.q());
		scope.Component = FindItemByName(scope.Context.Name);
		// Weight replaces Value only in alternate mode and only when it is positive; a zero or
		// negative Weight falls back to Value.
		double size = ((scope.Alternate && scope.Context.Weight > 0.0) ? scope.Context.Weight : scope.Context.Value);
		RingLayout layout = new RingLayout
		{
			Left = DrawCodedSymbol(Resources.Strings.zZ(), 1.04, 14.0, ref scope),
			Right = DrawCodedSymbol(Resources.Strings.aTL(), 1.0, 0.0, ref scope),
			Top = DrawCodedSymbol(Resources.Strings.BYh(), 1.3, 50.0, ref scope),
			Bottom = DrawCodedSymbol(Resources.Strings.bPv(), 0.15, 80.0, ref scope),
			Width = DrawCodedSymbol(Resources.Strings.Bnx(), 1.36, 58.0, ref scope),
			Height = DrawCodedSymbol(Resources.Strings.bqG(), 0.08, 18.0, ref scope),
			Spacing = DrawCodedSymbol(Resources.Strings.bqg(), 1.1, 110.0, ref scope),
			Margin = DrawCodedSymbol(Resources.Strings.bqH(), 0.04, 16.0, ref scope),
			Inset = DrawCodedSymbol(Resources.Strings.BtP(), 1.1, 30.0, ref scope)
		};
		// Alternate layouts measure the outset from height, matching how ComputeSpan treats hollow
		// layouts.
		layout.Outset = (scope.Alternate ? ScaledOffsetFromHeight(scope.Context, 0.35, 40.0) : ScaledOffset(scope.Context, 0.35, 40.0));
		layout.InnerRadius = RoundToTenth(1.04 * size + 14.0);
		layout.OuterRadius = RoundToTenth(size);
		layout.Thickness = size;
		// IsHollow records the alternate flag; ComputeSpan and CreateLabel read it later to choose
		// their behaviour.
		layout.IsHollow = scope.Alternate;
		return layout;
	}

	/// <summary>
	/// Chooses ScaledOffset for solid layouts and ScaledOffsetFromHeight for hollow ones, so every
	/// span inside a segment follows the same basis as its layout.
	/// </summary>
	private static Quantity ComputeSpan(EvaluationContext context, RingLayout layout, double factor, double offset)
	{
		if (!layout.IsHollow)
		{
			return ScaledOffset(context, factor, offset);
		}
		return ScaledOffsetFromHeight(context, factor, offset);
	}

	/// <summary>
	/// Primary parts get the block form, which includes a bolt ring and a label at the far end; all
	/// other parts get the plain form, labelled at its start.
	/// </summary>
	private static void AddLabeledSegment(ChartSettings chart, EvaluationContext context, RingLayout layout, string name, string label, string seriesName, Vector3 direction, Quantity start)
	{
		if (IsPrimaryPart(context))
		{
			AddBlockSegment(chart, context, layout, name, label, seriesName, direction, start);
		}
		else
		{
			AddPlainSegment(chart, context, layout, name, label, seriesName, direction, start);
		}
	}

	/// <summary>
	/// Stacks pieces along the direction, beginning at start. First a short piece behind start,
	/// sized at the average of Left and Top. Then the main body at Top, up to Height before the
	/// end, and a final piece at Width. One figure spans the whole run. The +0.5 ends make
	/// neighbouring pieces overlap. Example: start 40, Bottom 30, Height 10 gives end 70, a body
	/// ending at 60.5 and a last piece from 60 to 70.
	/// </summary>
	private static void AddPlainSegment(ChartSettings chart, EvaluationContext context, RingLayout layout, string name, string label, string seriesName, Vector3 direction, Quantity start)
	{
		Quantity end = start + layout.Bottom;
		Quantity inset = ComputeSpan(context, layout, 0.04, 2.0);
		Quantity extra = ComputeSpan(context, layout, 0.03, 1.5);
		CreateShape(chart, name + Resources.Strings.bdN(), label + Resources.Strings.bdn(), Resources.Strings.bai(), direction, Origin, start - inset - extra, start + 0.5, (layout.Left + layout.Top) * (Quantity)0.5);
		CreateShape(chart, name, label + Resources.Strings.bdm(), Resources.Strings.bai(), direction, Origin, start - inset, end - layout.Height + 0.5, layout.Top);
		CreateShape(chart, name + Resources.Strings.bHX(), label + Resources.Strings.bqh(), Resources.Strings.bai(), direction, Origin, end - layout.Height, end, layout.Width);
		CreateFigure(chart, name + Resources.Strings.bBd(), label + Resources.Strings.bBE(), direction, Origin, start, end + 0.01, layout.Left);
		chart.Series.Add(CreateLabel(seriesName, direction, Origin, start, layout.IsHollow));
	}

	/// <summary>
	/// Stacks, from start outward: a body at Left, a collar just below the margin band, a Spacing
	/// piece, and an Inset cap of thickness cap. The figure runs from 0.6 before start to just past
	/// end, and the ring is placed across the Margin band. The label sits at end, not at start.
	/// </summary>
	private static void AddBlockSegment(ChartSettings chart, EvaluationContext context, RingLayout layout, string name, string label, string seriesName, Vector3 direction, Quantity start)
	{
		Quantity end = start + layout.Outset;
		Quantity cap = ComputeSpan(context, layout, 0.005, 2.0);
		Quantity collar = layout.Left + ComputeSpan(context, layout, 0.04, 12.0);
		CreateShape(chart, name, label + Resources.Strings.boA(), Resources.Strings.bai(), direction, Origin, start - 0.5, end - layout.Margin + 0.5, layout.Left);
		CreateShape(chart, name + Resources.Strings.boa(), label + Resources.Strings.boB(), Resources.Strings.bai(), direction, Origin, end - layout.Margin - ComputeSpan(context, layout, 0.06, 8.0), end - layout.Margin + 0.5, collar);
		CreateShape(chart, name + Resources.Strings.bJW(), label + Resources.Strings.bob(), Resources.Strings.bai(), direction, Origin, end - layout.Margin, end - cap, layout.Spacing);
		CreateShape(chart, name + Resources.Strings.boC(), label + Resources.Strings.boc(), Resources.Strings.bai(), direction, Origin, end - cap - 0.5, end, layout.Inset);
		CreateFigure(chart, name + Resources.Strings.bdR(), label + Resources.Strings.bDm(), direction, Origin, start - 0.6, end + 0.01, layout.Right);
		AddRing(chart, context, layout, name, label, direction, end - layout.Margin - 0.5, end + 0.5);
		chart.Series.Add(CreateLabel(seriesName, direction, Origin, end, layout.IsHollow));
	}

	/// <summary>
	/// Places 16 figures around the axis at boltRadius. The first activeCount of them are spaced
	/// evenly with a half-step offset; the rest sit on a 16-step grid and are marked closed.
	/// Example: thickness 200 gives radius 145 and size 21. With activeCount 8, the angles are
	/// 22.5°, 67.5° and so on, and i = 8 lands at 191.25°. An activeCount of 0 or less puts all 16
	/// on the grid, every one closed.
	/// </summary>
	private static void AddRing(ChartSettings chart, EvaluationContext context, RingLayout layout, string name, string label, Vector3 axis, Quantity start, Quantity end)
	{
		double thickness = layout.Thickness;
		int activeCount = GetSizeLevel(thickness);
		double boltRadius = RoundToTenth(0.55 * thickness + 35.0);
		double boltSize = RoundToTenth(0.03 * thickness + 15.0);
		// The reference vector switches to UpAxis when the axis is close to Z, so the cross
		// product below never uses two nearly parallel vectors.
		Vector3 reference = ((Math.Abs(axis.Z) < 0.9) ? ForwardVector : UpAxis);
		Vector3 side = axis.Cross(reference).Normalized;
		for (int i = 0; i < 16; i++)
		{
			double angle = ((i < activeCount) ? (Math.PI / (double)activeCount + 6.283185307179586 * (double)i / (double)activeCount) : (Math.PI / 16.0 + 6.283185307179586 * (double)i / 16.0));
			Vector3 offset = side * (boltRadius * Math.Cos(angle)) + reference * (boltRadius * Math.Sin(angle));
			// Rounding to three decimals removes floating noise from sin and cos, such as 1e-14
			// where a coordinate should be zero.
			offset = new Vector3(Math.Round(offset.X, 3), Math.Round(offset.Y, 3), Math.Round(offset.Z, 3));
			CreateFigure(chart, name + Resources.Strings.boD() + (i + 1), label + Resources.Strings.bod() + (i + 1) + Resources.Strings.boE(), axis, offset, start, end, Quantity.FromNumber(boltSize));
			if (i >= activeCount)
			{
				// Relies on CreateFigure having just appended its sector, so that the last entry
				// is the figure added in this iteration.
				chart.Sectors[chart.Sectors.Count - 1].IsOpen = false;
			}
		}
	}

	/// <summary>
	/// Every sheet builder calls this first, so the localized entry comes before any shape in the
	/// chart.
	/// </summary>
	private static void AddFrame2(ChartSettings chart, EvaluationContext context)
	{
		AddLocalizedEntry(chart, Resources.Strings.bqI(), Resources.Strings.bqi(), false, context);
	}

	/// <summary>
	/// Builds a bend whose angle is in degrees. halfTangent is tan(angle/2) and sets how far each
	/// leg reaches from the corner. Example: angle 90 gives halfTangent 1, so reach is measure plus
	/// gap and the second direction is (-1, 0, 0).
	/// </summary>
	private static ChartSettings BuildCurveSheet(EvaluationContext context, double angle)
	{
		ChartSettings chart = new ChartSettings();
		AddFrame2(chart, context);
		RingLayout layout = BuildMetrics(context, alternate: false);
		double radians = angle * Math.PI / 180.0;
		double halfTangent = Math.Tan(angle * Math.PI / 360.0);
		double radius = context.GetVariable(Resources.Strings.bqe());
		Quantity measure = ResolveMeasure(context, Resources.Strings.bqe());
		Quantity gap = ScaledOffset(context, 0.05, 3.0);
		// Height is the smaller of the value derived from the variable and the value derived from
		// the resolved measure, so the leg stays within both.
		Quantity height = Quantity.Min(Quantity.FromNumber(RoundToTenth(radius * halfTangent - 0.5)), measure * (Quantity)halfTangent - (Quantity)1.0);
		Quantity reach = measure * (Quantity)halfTangent + gap;
		Vector3 corner = new Vector3(-radius, (0.0 - radius) * halfTangent, 0.0);
		Vector3 firstDirection = new Vector3(0.0, -1.0, 0.0);
		// Rounding to nine places makes results like cos(90°) ≈ 6e-17 exactly zero.
		Vector3 secondDirection = new Vector3(Math.Round(0.0 - Math.Sin(radians), 9), Math.Round(Math.Cos(radians), 9), 0.0);
		chart.Sectors.Add(CreateShape(Resources.Strings.rz(), Resources.Strings.bpN(), Resources.Strings.BTT(), Resources.Strings.bai(), new double[3] { corner.X, corner.Y, corner.Z }, null, new(string, double)[3]
		{
			(Resources.Strings.BUl(), 2.0 * radius),
			(Resources.Strings.BUM(), layout.InnerRadius),
			(Resources.Strings.Tw(), angle)
		}));
		// The void shape's radius is capped at InnerRadius − 2, so it always stays smaller than
		// the solid shape added above.
		chart.Sectors.Add(MarkAsVoid(CreateShape(Resources.Strings.bEh(), Resources.Strings.bpn(), Resources.Strings.BTT(), Resources.Strings.q(), new double[3] { corner.X, corner.Y, corner.Z }, null, new(string, double)[3]
		{
			(Resources.Strings.BUl(), 2.0 * radius),
			(Resources.Strings.BUM(), Math.Min(layout.OuterRadius, layout.InnerRadius - 2.0)),
			(Resources.Strings.Tw(), angle)
		})));
		// Each of the two legs gets the same three items, differing only by suffix and direction.
		foreach (var entry in new List<(string, Vector3)>
		{
			(Resources.Strings.Ff(), firstDirection),
			(Resources.Strings.Di(), secondDirection)
		})
		{
			string suffix = entry.Item1;
			Vector3 direction = entry.Item2;
			AddPlaneItem(chart, Resources.Strings.bEi() + suffix, Resources.Strings.bEJ() + suffix + Resources.Strings.bEj(), Resources.Strings.bai(), direction, height, reach + 0.5, layout.Left);
			AddLabeledSegment(chart, context, layout, Resources.Strings.bEK() + suffix, Resources.Strings.bEk() + suffix, Resources.Strings.hS() + suffix, direction, reach);
			AddSimpleItem(chart, Resources.Strings.bEi() + suffix + Resources.Strings.bdR(), Resources.Strings.bEL() + suffix + Resources.Strings.bEl(), direction, height - 0.01, reach + 0.6, layout.Right);
		}
		chart.Tags.Add(Resources.Strings.bEM());
		// The extra tag is added only for angles below 89 degrees.
		if (angle < 89.0)
		{
			chart.Tags.Add(Resources.Strings.bpO() + angle.ToString(Resources.Strings.Kq(), InvariantCulture) + Resources.Strings.bpo());
		}
		return chart;
	}

	/// <summary>
	/// One variant switches the branch items to alternate metrics; another adds a second, opposite
	/// branch direction. The main run covers −measure to +measure along UpAxis, with a segment at
	/// each end. Each branch direction then gets a plane, a figure and a segment from the origin
	/// outward.
	/// </summary>
	private static ChartSettings BuildTextSheet(EvaluationContext context, string variant)
	{
		ChartSettings chart = new ChartSettings();
		AddFrame2(chart, context);
		bool alternate = variant == Resources.Strings.bet();
		RingLayout layout = BuildMetrics(context, alternate: false);
		RingLayout branchLayout = (alternate ? BuildMetrics(context, alternate: true) : layout);
		Quantity measure = ResolveMeasure(context, Resources.Strings.bqF());
		List<Vector3> directions = new List<Vector3> { DownVector };
		if (variant == Resources.Strings.rW())
		{
			directions.Add(DownVector * -1.0);
		}
		AddPlaneItem(chart, Resources.Strings.bew(), Resources.Strings.bpp(), Resources.Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - measure, measure + 0.5, layout.Left);
		AddSimpleItem(chart, Resources.Strings.bex(), Resources.Strings.beY(), UpAxis, Quantity.FromNumber(-0.6) - measure, measure + 0.6, layout.Right);
		AddLabeledSegment(chart, context, layout, Resources.Strings.bDb(), Resources.Strings.bey(), Resources.Strings.baU(), UpAxis * -1.0, measure);
		AddLabeledSegment(chart, context, layout, Resources.Strings.bEC(), Resources.Strings.beZ(), Resources.Strings.bBF(), UpAxis, measure);
		for (int j = 0; j < directions.Count; j++)
		{
			Vector3 direction = directions[j];
			// Suffixes are numbered only when there are two directions; with a single one they are
			// left off.
			string labelSuffix = ((directions.Count > 1) ? (Resources.Strings.es() + (j + 1)) : Resources.Strings.q());
			string nameSuffix = ((directions.Count > 1) ? (Resources.Strings.S() + (j + 1)) : Resources.Strings.q());
			AddPlaneItem(chart, Resources.Strings.bDB() + nameSuffix, Resources.Strings.bFA() + labelSuffix + Resources.Strings.bpQ(), Resources.Strings.bai(), direction, Quantity.FromNumber(0.0), measure + 0.5, branchLayout.Left);
			AddSimpleItem(chart, Resources.Strings.bDB() + nameSuffix + Resources.Strings.bdR(), Resources.Strings.bFb() + labelSuffix + Resources.Strings.dt(), direction, Quantity.FromNumber(0.0), measure + 0.6, branchLayout.Right);
			// Series numbers start at 3, after the two series used by the main run's segments.
			AddLabeledSegment(chart, context, branchLayout, Resources.Strings.bDB() + nameSuffix + Resources.Strings.bFc(), Resources.Strings.bFD() + labelSuffix, Resources.Strings.hS() + (3 + j), direction, measure);
		}
		return chart;
	}

	/// <summary>
	/// Primary parts get a deep body with block segments at both ends. All other parts get a thin
	/// plate, sized from ScaledOffset(0.03, 4), with plain segments at both ends.
	/// </summary>
	private static ChartSettings BuildOpenSheet(EvaluationContext context)
	{
		ChartSettings chart = new ChartSettings();
		AddFrame2(chart, context);
		RingLayout layout = BuildMetrics(context, alternate: false);
		if (IsPrimaryPart(context))
		{
			Quantity depth = ScaledOffset(context, 0.2, 20.0);
			AddPlaneItem(chart, Resources.Strings.bai(), Resources.Strings.bqJ(), Resources.Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - depth, depth + 0.5, layout.Left);
			AddSimpleItem(chart, Resources.Strings.bqj(), Resources.Strings.bqK(), UpAxis, Quantity.FromNumber(-0.6) - depth, depth + 0.6, layout.Right);
			// AddBlockSegment is called directly here because this branch is already known to be
			// primary.
			AddBlockSegment(chart, context, layout, Resources.Strings.bDb(), Resources.Strings.bEP(), Resources.Strings.baU(), UpAxis * -1.0, depth);
			AddBlockSegment(chart, context, layout, Resources.Strings.bEC(), Resources.Strings.bEp(), Resources.Strings.bBF(), UpAxis, depth);
			return chart;
		}
		Quantity plate = ScaledOffset(context, 0.03, 4.0);
		AddPlaneItem(chart, Resources.Strings.bqk(), Resources.Strings.bqL(), Resources.Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - plate, plate + 0.5, layout.Top);
		AddSimpleItem(chart, Resources.Strings.bEQ(), Resources.Strings.bql(), UpAxis, Quantity.FromNumber(-0.01) - plate, plate + 0.01, layout.Left);
		AddPlainSegment(chart, context, layout, Resources.Strings.bDb(), Resources.Strings.bEP(), Resources.Strings.baU(), UpAxis * -1.0, plate);
		AddPlainSegment(chart, context, layout, Resources.Strings.bEC(), Resources.Strings.bEp(), Resources.Strings.bBF(), UpAxis, plate);
		return chart;
	}

	/// <summary>
	/// Steps the body from the full layout down to the reduced layout in three plane items, then
	/// ends in a reduced segment. Example: amount 200 and range 100 give length 0.35*100+10 = 45.
	/// The first half runs from −0.5 to 23 at full size, the second half from 22.5 to 45.5 at the
	/// average size, and the last piece from 45 to end+0.5 at reduced size.
	/// </summary>
	private static ChartSettings BuildDualSheet(EvaluationContext context)
	{
		ChartSettings chart = new ChartSettings();
		AddFrame2(chart, context);
		RingLayout layout = BuildMetrics(context, alternate: false);
		RingLayout reducedLayout = BuildMetrics(context, alternate: true);
		Quantity length = BuildAmount(context) * (Quantity)0.35 - BuildRange(context) * (Quantity)0.35 + (Quantity)10.0;
		Quantity end = length + ScaledOffsetFromHeight(context, 0.05, 3.0);
		AddLabeledSegment(chart, context, layout, Resources.Strings.bDb(), Resources.Strings.bea(), Resources.Strings.baU(), UpAxis * -1.0, Quantity.FromNumber(0.0));
		AddPlaneItem(chart, Resources.Strings.beg(), Resources.Strings.bOb(), Resources.Strings.bai(), UpAxis, (Quantity)(-0.5), length * (Quantity)0.5 + 0.5, layout.Left);
		AddPlaneItem(chart, Resources.Strings.bBZ(), Resources.Strings.bOC(), Resources.Strings.bai(), UpAxis, length * (Quantity)0.5, length + 0.5, (layout.Left + reducedLayout.Left) * (Quantity)0.5);
		AddPlaneItem(chart, Resources.Strings.bar(), Resources.Strings.bOc(), Resources.Strings.bai(), UpAxis, length, end + 0.5, reducedLayout.Left);
		AddLabeledSegment(chart, context, reducedLayout, Resources.Strings.bEC(), Resources.Strings.beD(), Resources.Strings.bBF(), UpAxis, end);
		AddSimpleItem(chart, Resources.Strings.aTL(), Resources.Strings.bOD(), UpAxis, (Quantity)(-0.6), end + 0.6, reducedLayout.Right);
		return chart;
	}

	/// <summary>
	/// Primary parts get a flat stack of an inset disk, a Spacing disk and a ring through the
	/// margin band. All other parts get a labelled segment followed by two plates, the upper one at
	/// 0.6 of Top.
	/// </summary>
	private static ChartSettings BuildCapSheet(EvaluationContext context)
	{
		ChartSettings chart = new ChartSettings();
		AddFrame2(chart, context);
		RingLayout layout = BuildMetrics(context, alternate: false);
		if (IsPrimaryPart(context))
		{
			Quantity cap = ScaledOffset(context, 0.005, 2.0);
			AddPlaneItem(chart, Resources.Strings.BtP(), Resources.Strings.bqM(), Resources.Strings.bai(), UpAxis, (Quantity)0.0, cap + 0.5, layout.Inset);
			AddPlaneItem(chart, Resources.Strings.Zq(), Resources.Strings.bqm(), Resources.Strings.bai(), UpAxis, cap, layout.Margin, layout.Spacing);
			AddRing(chart, context, layout, Resources.Strings.Zq(), Resources.Strings.bqN(), UpAxis, Quantity.FromNumber(-0.5), layout.Margin + 0.5);
			// No segment is created in this branch, so the label is added directly.
			chart.Series.Add(CreateLabel(Resources.Strings.baU(), UpAxis * -1.0, Origin, Quantity.FromNumber(0.0), false));
			return chart;
		}
		Quantity thickness = ResolveMeasure(context, Resources.Strings.bqf());
		AddLabeledSegment(chart, context, layout, Resources.Strings.bas(), Resources.Strings.baT(), Resources.Strings.baU(), UpAxis * -1.0, Quantity.FromNumber(0.0));
		AddPlaneItem(chart, Resources.Strings.BnC(), Resources.Strings.bpX(), Resources.Strings.bai(), UpAxis, (Quantity)(-0.5), thickness, layout.Top);
		AddPlaneItem(chart, Resources.Strings.bpx(), Resources.Strings.bOe(), Resources.Strings.bai(), UpAxis, thickness - 0.5, thickness + ScaledOffset(context, 0.03, 2.0), layout.Top * (Quantity)0.6);
		return chart;
	}

	/// <summary>
	/// Only listed parts are changed. The code is cut at the last occurrence of a marker and then
	/// gets one of five suffixes, chosen by identifier and the primary flag. The type is added to
	/// the name, and tags are added for range checks.
	/// </summary>
	private static void AppendTitle(ComponentType component, EvaluationContext context, ChartSettings chart)
	{
		if (!IsListedPart(context))
		{
			return;
		}
		// When the marker is absent, LastIndexOf returns −1 and the code is left whole before the
		// suffix is appended.
		int cut = chart.DefaultCode.LastIndexOf(Resources.Strings.bdB(), StringComparison.Ordinal);
		if (cut >= 0)
		{
			chart.DefaultCode = chart.DefaultCode.Substring(0, cut);
		}
		bool primary = IsPrimaryPart(context);
		chart.DefaultName = chart.DefaultName + Resources.Strings.es() + context.Type;
		// Checked in order: the first identifier while primary, the second identifier while
		// primary, the second identifier alone, and then primary or not for every other
		// identifier.
		chart.DefaultCode += ((component.Identifier == (string)Resources.Strings.ZO() & primary) ? Resources.Strings.bqp() : ((component.Identifier == (string)Resources.Strings.Sd() & primary) ? Resources.Strings.bqP() : ((component.Identifier == (string)Resources.Strings.Sd()) ? Resources.Strings.bqo() : (primary ? Resources.Strings.bqO() : Resources.Strings.bqn()))));
		chart.Tags.Add(primary ? Resources.Strings.bqq() : Resources.Strings.bqQ());
		// The tag is added only once, even if this runs on a chart that already carries it.
		if (chart.Sectors.Any(CachedDelegates.Instance.ContainsFlagAlt) && !chart.Tags.Contains(Resources.Strings.bon()))
		{
			chart.Tags.Add(Resources.Strings.bon());
		}
		chart.Tags.Add(Resources.Strings.bqR());
		// The tiny tolerances keep values of exactly 80 or 1200 from being flagged because of
		// floating error; 79.9 is flagged, 80.0 is not.
		if (context.Value < 79.999999999 || context.Value > 1200.000000001)
		{
			chart.Tags.Add(Resources.Strings.bqr() + context.Value.ToString(Resources.Strings.KP(), InvariantCulture) + Resources.Strings.bQk() + 80.0.ToString(Resources.Strings.i()) + Resources.Strings.ca() + 1200.0.ToString(Resources.Strings.i()) + Resources.Strings.bKh());
		}
		// Primary parts get one more tag once Value goes past 400.
		if (primary && context.Value > 400.000000001)
		{
			chart.Tags.Add(Resources.Strings.bqS());
		}
	}

	private static bool MatchesPattern(string text)
	{
		return Regex.IsMatch(text, Resources.Strings.bqs());
	}

	/// <summary>
	/// Returns null when the outer pattern fails or when neither inner pattern matches; if both
	/// match, the first inner pattern decides.
	/// </summary>
	private static string ResolvePattern(string text)
	{
		if (!MatchesPattern(text))
		{
			return null;
		}
		if (Regex.IsMatch(text, Resources.Strings.bqT()))
		{
			return Resources.Strings.bqC();
		}
		if (Regex.IsMatch(text, Resources.Strings.bqt()))
		{
			return Resources.Strings.bqd();
		}
		return null;
	}

	/// <summary>
	/// Changes info only when info is non-null, the text matches, the named component exists and
	/// its DefaultKeys holds the key. The title then depends on one more pattern test.
	/// </summary>
	private static void ApplyPattern(string text, LabelInfo info)
	{
		if (info != null && MatchesPattern(text))
		{
			ComponentType component = FindItemByName(info.Name);
			if (component != null && component.DefaultKeys.Contains(Resources.Strings.bQq()))
			{
				info.Category = Resources.Strings.bQq();
				info.Title = (Regex.IsMatch(text, Resources.Strings.Zq()) ? Resources.Strings.bQR() : Resources.Strings.bPN());
			}
		}
	}

	/// <summary>
	/// Sets resolvers on two templates outright. For two others, the existing resolver is saved
	/// into the finder before the template's resolver is replaced by a finder method, so that the
	/// old one can still be reached. Last, it appends a new component with eight series and
	/// BuildSummary as its resolver to finder.Items.
	/// </summary>
	private static void RegisterTemplates2(List<ComponentType> templates)
	{
		Finder finder = new Finder();
		finder.Items = templates;
		finder.FindItem(Resources.Strings.bqU()).Resolver = BuildPrimary;
		finder.FindItem(Resources.Strings.bqu()).Resolver = BuildSecondary;
		finder.PrimaryProvider = finder.FindItem(Resources.Strings.zX()).Resolver;
		finder.FindItem(Resources.Strings.zX()).Resolver = finder.Primary;
		finder.SecondaryProvider = finder.FindItem(Resources.Strings.bqV()).Resolver;
		finder.FindItem(Resources.Strings.bqV()).Resolver = finder.Secondary;
		List<ComponentType> items = finder.Items;
		ComponentType component = new ComponentType
		{
			Identifier = Resources.Strings.bqv(),
			Title = Resources.Strings.bqW(),
			Reference = Resources.Strings.BjN(),
			Group = Resources.Strings.BUy(),
			Summary = Resources.Strings.q(),
			Unit = Resources.Strings.BOt(),
			Formula = Resources.Strings.asi(),
			DefaultOptions = new string[0],
			DefaultValue = Resources.Strings.bqw(),
			Hint = Resources.Strings.bqX(),
			DefaultOptionsProvider = CachedDelegates.Instance.SelectLabelsFour
		};
		component.Items.Add(CreateSeries(Resources.Strings.bqx(), Resources.Strings.bqY(), CachedDelegates.Instance.ScaleX1, Resources.Strings.bCI()));
		component.Items.Add(CreateSeries(Resources.Strings.bqy(), Resources.Strings.bqZ(), CachedDelegates.Instance.ScaleX4, Resources.Strings.bqz()));
		component.Items.Add(CreateSeries(Resources.Strings.bRA(), Resources.Strings.bRa(), CachedDelegates.Instance.ScaleY22, Resources.Strings.q()));
		component.Items.Add(CreateSeries(Resources.Strings.bRB(), Resources.Strings.bRb(), CachedDelegates.Instance.ScaleY6, Resources.Strings.bRC()));
		component.Items.Add(CreateSeries(Resources.Strings.bRc(), Resources.Strings.bRD(), CachedDelegates.Instance.ScaleZ26, Resources.Strings.q()));
		component.Items.Add(CreateSeries(Resources.Strings.bRd(), Resources.Strings.bRE(), CachedDelegates.Instance.ScaleZ4, Resources.Strings.q()));
		component.Items.Add(CreateSeries(Resources.Strings.bRe(), Resources.Strings.bRF(), CachedDelegates.Instance.ScaleAA3, Resources.Strings.q()));
		component.Items.Add(CreateSeries(Resources.Strings.bRf(), Resources.Strings.bRG(), CachedDelegates.Instance.ScaleAA02, Resources.Strings.q()));
		// The resolver is set only after all eight series are in Items.
		component.Resolver = BuildSummary;
		items.Add(component);
	}

	/// <summary>
	/// Places count parts evenly around center in the plane perpendicular to axis. Angles are in
	/// degrees, starting at startAngle. Example: count 12 and startAngle 15 give 15°, 45°, … 345°.
	/// A count of 0 adds nothing.
	/// </summary>
	private static void AddCircleRing(ChartSettings chart, string name, string label, string kind, Vector3 axis, Vector3 center, double radius, Quantity start, Quantity end, Quantity size, int count, double startAngle = 15.0)
	{
		Vector3 up = ((Math.Abs(axis.Z) < 0.9) ? ForwardVector : UpAxis);
		Vector3 side = axis.Cross(up).Normalized;
		// Up is recomputed from side and axis, so the three vectors are mutually perpendicular
		// even though the starting reference was not.
		up = side.Cross(axis).Normalized;
		for (int i = 0; i < count; i++)
		{
			double angle = (startAngle + (double)i * 360.0 / (double)count) * Math.PI / 180.0;
			Vector3 point = center + side * (radius * Math.Cos(angle)) + up * (radius * Math.Sin(angle));
			point = new Vector3(Math.Round(point.X, 3), Math.Round(point.Y, 3), Math.Round(point.Z, 3));
			AddSegmentedPart(chart, name + Resources.Strings.S() + (i + 1), label + Resources.Strings.es() + (i + 1), kind, axis, point, start, end, size);
		}
	}

	/// <summary>
	/// Places count parts with a half-step offset, so the default 4 lands at 45°, 135°, 225° and
	/// 315°. Each part is then marked void and its Kind is cleared after it is added.
	/// </summary>
	private static void AddPolygonRing(ChartSettings chart, string name, string label, Vector3 axis, Vector3 center, double radius, double size, Quantity start, Quantity end, int count = 4)
	{
		Vector3 up = ((Math.Abs(axis.Z) < 0.9) ? ForwardVector : UpAxis);
		Vector3 side = axis.Cross(up).Normalized;
		up = side.Cross(axis).Normalized;
		for (int i = 0; i < count; i++)
		{
			double angle = Math.PI / (double)count + 6.283185307179586 * (double)i / (double)count;
			Vector3 point = center + side * (radius * Math.Cos(angle)) + up * (radius * Math.Sin(angle));
			point = new Vector3(Math.Round(point.X, 3), Math.Round(point.Y, 3), Math.Round(point.Z, 3));
			SectorConfig sector = AddSegmentedPart(chart, name + Resources.Strings.S() + (i + 1), label + Resources.Strings.es() + (i + 1) + Resources.Strings.bez(), Resources.Strings.q(), axis, point, start, end, Quantity.FromNumber(size));
			sector.IsVoid = true;
			sector.Kind = Resources.Strings.q();
		}
	}

	/// <summary>
	/// Wraps the predicate in a PredicateFilter so its Accepts method can be passed as the match
	/// delegate to List.RemoveAll.
	/// </summary>
	private static void RemoveMatching(ChartSettings chart, Func<SectorConfig, bool> predicate)
	{
		PredicateFilter filter = new PredicateFilter();
		filter.Predicate = predicate;
		chart.Sectors.RemoveAll(filter.Accepts);
	}

	/// <summary>
	/// Returns −1 when no sector matches, as List.FindIndex does.
	/// </summary>
	private static int FindIndexByName(ChartSettings chart, string name)
	{
		ChainMatcher matcher = new ChainMatcher();
		matcher.Chain = name;
		return chart.Sectors.FindIndex(matcher.Matches);
	}

	/// <summary>
	/// Clears the sectors matched by StartsWithCategory first, then builds the final pieces. These
	/// are a 12-part circle of radius width/2 at elevation, a sized part around elevation, an
	/// optional tip part, and two thin rings at 0.3 and 0.6 of scale just beyond baseLevel +
	/// length.
	/// </summary>
	private static void AddFinalGlyph(ChartSettings chart, EvaluationContext context, double elevation, double top, double depth, double width, Quantity baseLevel, Quantity length, Quantity scale, Quantity tipLevel, bool withTip)
	{
		Vector3 axis = UpAxis * -1.0;
		Vector3 center = new Vector3(0.0, 0.0, elevation);
		RemoveMatching(chart, CachedDelegates.Instance.StartsWithCategory);
		AddCircleRing(chart, Resources.Strings.bRg(), Resources.Strings.bRH(), Resources.Strings.bRh(), axis, center, RoundToTenth(0.5 * width), baseLevel + ScaledOffset(context, 0.06, 6.0), baseLevel + length - ScaledOffset(context, 0.02, 2.0), scale * (Quantity)0.05, 12);
		AddSizedPart(chart, Resources.Strings.bRI(), Resources.Strings.bRi(), Resources.Strings.tO(), Quantity.FromNumber(RoundToTenth(elevation)) - scale * (Quantity)0.1, Quantity.FromNumber(RoundToTenth(elevation)) + scale * (Quantity)0.1, scale * (Quantity)0.32, ScaledOffset(context, 0.02, 1.5), 0.0 - (top + 0.6 * depth), 0.0 - RoundToTenth(0.5 * width + 0.5 * (0.02 * context.Value + 1.5)));
		if (withTip)
		{
			AddSizedPart(chart, Resources.Strings.bRJ(), Resources.Strings.bRj(), Resources.Strings.tO(), tipLevel, Quantity.FromNumber(RoundToTenth(elevation)) - scale * (Quantity)0.3, scale * (Quantity)0.4, scale * (Quantity)0.7, 0.0 - (top + 0.88 * depth), 0.0);
		}
		// number labels the two thin parts 1 and 2 in ratio order.
		int number = 0;
		double[] ratios = new double[2] { 0.3, 0.6 };
		foreach (double ratio in ratios)
		{
			number++;
			// Both parts share the same thin band, from 0.18 to 0.185 times scale past baseLevel +
			// length, and differ only in size.
			AddSegmentedPart(chart, Resources.Strings.bRK() + number, Resources.Strings.bRk() + number + Resources.Strings.dt(), Resources.Strings.tO(), axis, center, baseLevel + length + scale * (Quantity)0.18, baseLevel + length + scale * (Quantity)0.185, scale * (Quantity)ratio);
		}
	}
}
