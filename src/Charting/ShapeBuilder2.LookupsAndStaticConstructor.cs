/*
 * Holds helpers for the static partial class ShapeBuilder2 and fills its shared tables. The
 * helpers find components by name, label or code. Others read a variable from an
 * EvaluationContext, or fall back to a fixed or computed value when it isn't positive. Some build
 * point lists for outlines and rectangles, and some rewire the Evaluator and Transform delegates
 * on ColumnFormula objects. Several helpers take a by-ref argument that bundles the collection or
 * context they work on. The static constructor assigns every shared array, dictionary and vector
 * below before any static member of the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Geometry;
using Strings = Resources.Strings;

namespace Charting;

internal static partial class ShapeBuilder2
{
	/// <summary>
	/// The matcher object carries the name, so its IsNamed method can serve as the LINQ predicate.
	/// Enumerable.First throws InvalidOperationException when nothing matches, unlike the
	/// FirstOrDefault-based finders below, which return null.
	/// </summary>
	private static ComponentType FindFirstNamedItem(string name, ref ItemSet set)
	{
		NameFilter2 filter = new NameFilter2();
		filter.Name = name;
		return set.A.First(filter.IsNamed);
	}

	/// <summary>
	/// The negated test also sends NaN to the fallback. For example, a stored value of 0 or -3
	/// yields 2.0, and 5.5 is returned unchanged.
	/// </summary>
	internal static double ReadSizeOrTwo(EvaluationContext context)
	{
		if (!(context.GetVariable(Strings.aaC()) > 0.0))
		{
			return 2.0;
		}
		return context.GetVariable(Strings.aaC());
	}

	/// <summary>
	/// compute runs only when the stored value is not strictly positive. Only the computed result
	/// passes through RoundToTenth; a positive stored value is returned as read.
	/// </summary>
	internal static double ReadOrComputeValue(EvaluationContext context, string key, Func<EvaluationContext, double> compute)
	{
		if (!(context.GetVariable(key) > 0.0))
		{
			return RoundToTenth(compute(context));
		}
		return context.GetVariable(key);
	}

	internal static double ReadLength(EvaluationContext context)
	{
		// The delegate is created once and kept in a static field, so repeated calls reuse one
		// instance instead of allocating a new one each time.
		return ReadOrComputeValue(context, Strings.bAw(), CachedDelegates.ComputeMinSpreadFunc ?? (CachedDelegates.ComputeMinSpreadFunc = CachedDelegates.Instance.ComputeMinSpread));
	}

	internal static double ReadHeight(EvaluationContext context)
	{
		return ReadOrComputeValue(context, Strings.bCj(), CachedDelegates.ComputeSpreadFactorFunc ?? (CachedDelegates.ComputeSpreadFactorFunc = CachedDelegates.Instance.ComputeSpreadFactor));
	}

	/// <summary>
	/// Evaluator gets the same delegate held by the Sampler, while Transform is bound to the
	/// Sampler's SampleAt method, so both reach one shared Sampler object. When unit is omitted it
	/// is "mm"; when label is omitted it stays null.
	/// </summary>
	internal static ColumnFormula CreateCurve(string id, string template, Func<EvaluationContext, double> evaluator, string label = null, string unit = "mm")
	{
		Sampler sampler = new Sampler();
		sampler.Getter = evaluator;
		return new ColumnFormula
		{
			Id = id,
			Template = template,
			Evaluator = sampler.Getter,
			Transform = sampler.SampleAt,
			Label = label,
			Unit = unit
		};
	}

	/// <summary>
	/// The base value is the variable when it is strictly positive, otherwise 200.0. The factor is
	/// 2.6 only when context.Code equals Strings.Tv(), else 2.2. The last three arguments are fixed
	/// at 0.0, 1000000000.0 and 0.0.
	/// </summary>
	internal static (double, double, double) ComputeBounds(EvaluationContext context)
	{
		return SizeRoundPipe((context.GetVariable(Strings.BTF()) > 0.0) ? context.GetVariable(Strings.BTF()) : 200.0, (context.Code == Strings.Tv()) ? 2.6 : 2.2, 0.0, 1000000000.0, 0.0);
	}

	/// <summary>
	/// The angle is in radians, and each coordinate is rounded to two decimals. For example, radius
	/// 10 at angle π/2 gives (0, 10), because 10·cos(π/2) is about 6e-16 and rounds to 0.
	/// </summary>
	private static void AddPolarPoint(double radius, double angle, ref PointList list)
	{
		list.A.Add(new double[2]
		{
			System.Math.Round(radius * System.Math.Cos(angle), 2),
			System.Math.Round(radius * System.Math.Sin(angle), 2)
		});
	}

	/// <summary>
	/// The lookup id is key plus curve.Suffix. A null Component, a missing formula or one that is
	/// not applicable to the context all fall back to a scaled offset built from first and second.
	/// UseTotals picks the height-based variant over the plain one.
	/// </summary>
	private static Quantity ResolveCurve(string key, double first, double second, ref CurveContext curve)
	{
		ColumnFormula formula = curve.Component?.FindById(key + curve.Suffix);
		if (formula == null || !formula.IsApplicable(curve.Context))
		{
			if (!curve.UseTotals)
			{
				return ScaledOffset(curve.Context, first, second);
			}
			return ScaledOffsetFromHeight(curve.Context, first, second);
		}
		return ResolveMeasure(curve.Context, key + curve.Suffix);
	}

	/// <summary>
	/// Returns null when no item matches the label.
	/// </summary>
	private static ComponentType FindNamedItemOrDefault(string label, ref ItemCollection collection)
	{
		LabelMatcher matcher = new LabelMatcher();
		matcher.Label = label;
		return collection.Items.FirstOrDefault(matcher.MatchesLabel);
	}

	/// <summary>
	/// Appends a closed, left-right symmetric outline to profile.Points without clearing it first.
	/// It goes up the right side from the base, over a rounded cap and back down the mirrored left
	/// side, 15 points in all. Every point is multiplied by scale and rounded to two decimals.
	/// </summary>
	private static void BuildProfileOutline(double scale, ref ProfileData profile)
	{
		List<double[]> list = new List<double[]>();
		list.Add(new double[2] { profile.BaseHalfWidth, 0.0 });
		list.Add(new double[2]
		{
			0.9 * profile.BaseHalfWidth,
			0.35 * profile.Height
		});
		// The shoulder x blends the two half-widths 62/38. For example, top 10 and base 20 give
		// 6.2 + 7.6 = 13.8.
		list.Add(new double[2]
		{
			(0.62 * profile.TopHalfWidth + 0.38 * profile.BaseHalfWidth),
			0.7 * profile.Height
		});
		list.Add(new double[2]
		{
			profile.TopHalfWidth,
			0.9 * profile.Height
		});
		// i runs from 1 to 7 so the cap's end points, already added at ±TopHalfWidth, are not
		// repeated.
		for (int i = 1; i < 8; i++)
		{
			// The angle is i·π/8, stepping 22.5° from 22.5° to 157.5°. At i = 4 the point is at x
			// ≈ 0, y = 0.9h + 0.16h = 1.06h, the top of the cap.
			double num = (double)i * (System.Math.PI / 2.0) / 4.0;
			list.Add(new double[2]
			{
				profile.TopHalfWidth * System.Math.Cos(num),
				0.9 * profile.Height + 0.1 * profile.Height * System.Math.Sin(num) * 1.6
			});
		}
		// The left side repeats the right-side points in reverse order with x negated.
		list.Add(new double[2] { -profile.TopHalfWidth, 0.9 * profile.Height });
		list.Add(new double[2]
		{
			-(0.62 * profile.TopHalfWidth + 0.38 * profile.BaseHalfWidth),
			0.7 * profile.Height
		});
		list.Add(new double[2] { -0.9 * profile.BaseHalfWidth, 0.35 * profile.Height });
		list.Add(new double[2] { -profile.BaseHalfWidth, 0.0 });
		foreach (double[] item in list)
		{
			profile.Points.Add(new double[2]
			{
				System.Math.Round(scale * item[0], 2),
				System.Math.Round(scale * item[1], 2)
			});
		}
	}

	/// <summary>
	/// A missing id leaves the formula untouched. Evaluator is always overwritten, even with null,
	/// but a null transform keeps the existing Transform.
	/// </summary>
	private static void SetCurveFunctions(string id, Func<EvaluationContext, double> evaluator, Func<double, double> transform, ref CurveLookup lookup)
	{
		ColumnFormula formula = lookup.Component.FindById(id);
		if (formula != null)
		{
			formula.Evaluator = evaluator;
			if (transform != null)
			{
				formula.Transform = transform;
			}
		}
	}

	/// <summary>
	/// Only Name, Value and Code are set; every other property of the new context keeps its
	/// default.
	/// </summary>
	internal static EvaluationContext CreateSizedParameters(double value)
	{
		return new EvaluationContext
		{
			Name = Strings.bAT(),
			Value = value,
			Code = Strings.Cgv()
		};
	}

	/// <summary>
	/// Corners go bottom-left, bottom-right, top-right, top-left, which is counterclockwise when
	/// right &gt; left and top &gt; bottom. The first corner is not repeated at the end.
	/// </summary>
	internal static List<double[]> MakeRectangle(double left, double bottom, double right, double top)
	{
		List<double[]> list = new List<double[]>();
		list.Add(new double[2] { left, bottom });
		list.Add(new double[2] { right, bottom });
		list.Add(new double[2] { right, top });
		list.Add(new double[2] { left, top });
		return list;
	}

	/// <summary>
	/// Returns null when no entry matches the series name.
	/// </summary>
	private static ComponentType FindEntryOrDefault(string name, ref EntryCollection entries)
	{
		EntryMatcher matcher = new EntryMatcher();
		matcher.Name = name;
		return entries.Items.FirstOrDefault(matcher.MatchesSeriesName);
	}

	/// <summary>
	/// Prefixes are tested in a fixed order and the first match wins, so reordering the checks
	/// changes results whenever one prefix starts another. The fourth prefix maps to null, and a
	/// title matching none returns Strings.CjM(). StartsWith(string) compares using the current
	/// culture, and a null Title throws.
	/// </summary>
	internal static string SelectLabelKind(SeriesConfig series)
	{
		if (!series.Title.StartsWith(Strings.bJr()))
		{
			if (!series.Title.StartsWith(Strings.md()))
			{
				if (!series.Title.StartsWith(Strings.ada()))
				{
					if (!series.Title.StartsWith(Strings.bjs()))
					{
						if (!series.Title.StartsWith(Strings.hr()))
						{
							return Strings.CjM();
						}
						return Strings.aVe();
					}
					return null;
				}
				return Strings.bHu();
			}
			return Strings.aVC();
		}
		return Strings.bJS();
	}

	/// <summary>
	/// Clamps t to [0, 1] and eases with a half cosine whose slope is zero at both ends. For
	/// example, t = 0.5 gives 0.5 and t = 0.25 gives (1 − 0.7071)/2 ≈ 0.146. NaN fails both tests
	/// and comes out as NaN.
	/// </summary>
	internal static double SmoothStep(double t)
	{
		if (!(t <= 0.0))
		{
			if (!(t >= 1.0))
			{
				return (1.0 - System.Math.Cos(System.Math.PI * t)) / 2.0;
			}
			return 1.0;
		}
		return 0.0;
	}

	/// <summary>
	/// Returns null when no type in the table matches.
	/// </summary>
	private static ComponentType FindFunctionOrDefault(string name, ref FunctionTable table)
	{
		FunctionMatcher matcher = new FunctionMatcher();
		matcher.Name = name;
		return table.Types.FirstOrDefault(matcher.MatchesSeries);
	}

	/// <summary>
	/// Weight wins only when it is strictly positive; zero, negative or NaN falls back to Value.
	/// </summary>
	internal static double ReadEffectiveLength(EvaluationContext context)
	{
		if (!(context.Weight > 0.0))
		{
			return context.Value;
		}
		return context.Weight;
	}

	/// <summary>
	/// Looks the id up in SizedType. The old Evaluator, or ComputeCurve when there is none, is
	/// saved in Measure before Evaluator is replaced by ComputeValue. Reversing these two steps
	/// would make Measure refer to the new wrapper. Each further call on the same id wraps the
	/// previous wrapper again.
	/// </summary>
	private static void RedirectFunction(string id, Func<double, double> mapper, ref FunctionTable table)
	{
		CurveValue curveValue = new CurveValue();
		curveValue.Mapper = mapper;
		curveValue.Curve = table.SizedType.FindById(id);
		if (curveValue.Curve != null)
		{
			curveValue.Measure = curveValue.Curve.Evaluator ?? new Func<EvaluationContext, double>(curveValue.ComputeCurve);
			curveValue.Curve.Evaluator = new Func<EvaluationContext, double>(curveValue.ComputeValue);
		}
	}

	/// <summary>
	/// Looks up the id in ConvertedType, while RedirectFunction uses SizedType. Clearing Evaluator leaves
	/// the new Transform as the only function on the formula. The template changes only when one is
	/// given.
	/// </summary>
	private static void ReplaceFunction(string id, Func<double, double> function, [Optional][DefaultParameterValue(null)] string template, ref FunctionTable table)
	{
		// The formula gets the CurveRedirect's Evaluate method, not the supplied function itself.
		// A missing id changes nothing.
		CurveRedirect redirect = new CurveRedirect();
		redirect.Function = function;
		ColumnFormula formula = table.ConvertedType.FindById(id);
		if (formula != null)
		{
			formula.Transform = new Func<double, double>(redirect.Evaluate);
			formula.Evaluator = null;
			if (template != null)
			{
				formula.Template = template;
			}
		}
	}

	/// <summary>
	/// Both factor and minimum are scaled before the offset is built. For example, scale 2, Factor
	/// 0.5 and Minimum 10 pass 1.0 and 20.0.
	/// </summary>
	private static Quantity PlaceCurve(double scale, ref ScaledPlacement placement)
	{
		return ScaledOffset(placement.Context, scale * placement.Factor, scale * placement.Minimum);
	}

	/// <summary>
	/// The surface gets a zero three-element array and a null argument, is marked void, and takes
	/// its range values from strokes.Bottom and strokes.Top before it is appended to
	/// Settings.Sectors.
	/// </summary>
	private static void AddStroke(string id, string name, List<double[]> points, ref StrokeCollection strokes)
	{
		SectorConfig sector = CreateSurface(id, name + Strings.Cjm(), Strings.q(), new DataNode
		{
			Samples = points
		}, new double[3], null, strokes.Bottom.Value, strokes.Top.Value);
		sector.IsVoid = true;
		ResultWriter.SetRangeValues(sector, strokes.Bottom, strokes.Top);
		strokes.Settings.Sectors.Add(sector);
	}

	/// <summary>
	/// Invariant culture keeps the output independent of the thread culture. The format string
	/// comes from Strings.KP().
	/// </summary>
	internal static string FormatNumber(double value)
	{
		return value.ToString(Strings.KP(), InvariantCulture);
	}

	/// <summary>
	/// Throws InvalidOperationException when no element matches the code.
	/// </summary>
	private static ComponentType FindElementByName(string code, ref ElementCollection elements)
	{
		CodeMatcher matcher = new CodeMatcher();
		matcher.Code = code;
		return elements.Items.First(matcher.Matches);
	}

	/// <summary>
	/// Runs once, before the first access to any static member. The dictionaries are filled through
	/// collection initializers, which call Add. If two key strings in one initializer were equal,
	/// Add would throw and the class would fail with TypeInitializationException. HashSet
	/// initializers silently drop duplicates instead.
	/// </summary>
	static ShapeBuilder2()
	{
		string[] array = new string[14]
		{
			Strings.bDR(), Strings.bDs(), Strings.ZL(), Strings.bet(), Strings.rW(), Strings.ZO(), Strings.BqU(), Strings.bAR(), Strings.bAS(), Strings.bAV(),
			Strings.zF(), Strings.bAs(), Strings.bAT(), Strings.bAu()
		};
		DefaultLabels = array;
		FittingSizesMm = new string[1] { Strings.bbQ() };
		FittingDnList = new string[1] { Strings.bCb() };
		FittingAngleList = new string[9]
		{
			Strings.bbY(), Strings.aTI(), Strings.bbZ(), Strings.bbQ(), Strings.bbz(), Strings.bCa(), Strings.agq(), Strings.bfd(), Strings.zW()
		};
		// Starts empty; its keys compare ordinally, ignoring case.
		ProfilesByName = new Dictionary<string, Reading>(StringComparer.OrdinalIgnoreCase);
		SharedTags = new string[5]
		{
			Strings.bDy(), Strings.bFN(), Strings.bFn(), Strings.bFO(), Strings.boU()
		};
		AllowedNames = new string[3]
		{
			Strings.bOv(), Strings.bOU(), Strings.bOu()
		};
		FlangeDnList = new string[10]
		{
			Strings.bDR(), Strings.bDs(), Strings.bDT(), Strings.bDt(), Strings.ZL(), Strings.bet(), Strings.rW(), Strings.Sd(), Strings.beU(), Strings.ZO()
		};
		ConnectorKinds = new string[11]
		{
			Strings.bDR(), Strings.bDs(), Strings.bDN(), Strings.bDT(), Strings.bDt(), Strings.Sd(), Strings.bDO(), Strings.bDP(), Strings.ZO(), Strings.Zo(),
			Strings.BqU()
		};
		ConnectorOrientations = new string[4]
		{
			Strings.bDN(), Strings.bDO(), Strings.bDP(), Strings.Zo()
		};
		LabelOverrides = new Dictionary<string, string>
		{
			{
				Strings.bDT(),
				Strings.CJL()
			},
			{
				Strings.bDt(),
				Strings.CJl()
			},
			{
				Strings.Sd(),
				Strings.CJM()
			},
			{
				Strings.ZO(),
				Strings.CJm()
			}
		};
		ProtectedKinds = new string[8]
		{
			Strings.bDR(), Strings.bDs(), Strings.bDT(), Strings.bDt(), Strings.bDN(), Strings.bFr(), Strings.bFs(), Strings.bKe()
		};
		// Holds the same four strings as SharedTags minus its last entry, in a different order.
		CheckValveModes = new string[4]
		{
			Strings.bDy(), Strings.bFN(), Strings.bFO(), Strings.bFn()
		};
		sewerTypeKeys = new string[5]
		{
			Strings.bDg(), Strings.bDf(), Strings.bDd(), Strings.bDI(), Strings.bDj()
		};
		// Both entries also appear in sewerTypeKeys.
		sewerSizeLabels = new string[2]
		{
			Strings.bDg(),
			Strings.bDj()
		};
		Origin = new Vector3(0.0, 0.0, 0.0);
		EsgotoB14 = new string[9]
		{
			Strings.ZL(), Strings.bet(), Strings.rW(), Strings.beU(), Strings.beO(), Strings.beP(), Strings.beq(), Strings.ber(), Strings.bdE()
		};
		BendAngleLabels = new string[5]
		{
			Strings.beO(), Strings.beP(), Strings.beq(), Strings.ber(), Strings.bdE()
		};
		LabelAliases = new Dictionary<string, string>
		{
			{
				Strings.ZL(),
				Strings.CJN()
			}
		};
		// Evaluates to 0.707106781, the sine and cosine of 45 degrees.
		Radius = System.Math.Round(System.Math.Sqrt(0.5), 9);
		KnownNames = new string[4]
		{
			Strings.bDy(), Strings.bFN(), Strings.bFO(), Strings.bFn()
		};
		ExemptKinds = new string[4]
		{
			Strings.bFr(), Strings.bFs(), Strings.bFw(), Strings.bKe()
		};
		// Both entries also appear in ExemptKinds.
		ReinforcedSewerModes = new string[2]
		{
			Strings.bFr(),
			Strings.bFs()
		};
		// Every key in sewerTypeKeys appears here, plus two more keys, for seven pairs in all.
		MetricsTable = new Dictionary<string, (double, double)>
		{
			{
				Strings.bDd(),
				(1.0, 0.0)
			},
			{
				Strings.bDf(),
				(1.08, 10.0)
			},
			{
				Strings.bDg(),
				(0.45, 30.0)
			},
			{
				Strings.bDI(),
				(1.15, 16.0)
			},
			{
				Strings.bDj(),
				(0.14, 14.0)
			},
			{
				Strings.bDk(),
				(1.07, 5.0)
			},
			{
				Strings.bDl(),
				(0.92, -1.5)
			}
		};
		cleanoutSizes = new string[6]
		{
			Strings.bAw(), Strings.BNQ(), Strings.bbF(), Strings.BNP(), Strings.BNp(), Strings.bCn()
		};
		cleanoutTypes = new string[4]
		{
			Strings.bAw(), Strings.BNP(), Strings.BNp(), Strings.bCn()
		};
		cleanoutModes = new string[4]
		{
			Strings.aVe(), Strings.Ty(), Strings.bJS(), Strings.aVC()
		};
		// Eleven values rising from 0 to 1, symmetric about 0.5: each entry plus its mirror from
		// the end sums to 1.
		ArcOffsets = new double[11]
		{
			0.0, 0.07, 0.14, 0.22, 0.35, 0.5, 0.65, 0.78, 0.86, 0.93,
			1.0
		};
		// Three rows of nine ascending values each. Equal key strings would make Add throw here.
		BandTable = new Dictionary<string, double[]>
		{
			{
				Strings.Bmm(),
				new double[9] { 20.0, 25.0, 32.0, 40.0, 50.0, 60.0, 75.0, 85.0, 110.0 }
			},
			{
				Strings.tD(),
				new double[9] { 15.0, 22.0, 28.0, 35.0, 42.0, 54.0, 73.0, 89.0, 114.0 }
			},
			{
				Strings.tA(),
				new double[9] { 20.0, 25.0, 32.0, 40.0, 50.0, 63.0, 75.0, 90.0, 110.0 }
			}
		};
		// Holds the same numbers as the first BandTable row, but as a separate array, so changing
		// one does not change the other.
		DefaultDimensions = new double[9] { 20.0, 25.0, 32.0, 40.0, 50.0, 60.0, 75.0, 85.0, 110.0 };
		JeiOchreSizes = new string[12]
		{
			Strings.bDN(), Strings.bDO(), Strings.bDP(), Strings.Zo(), Strings.beO(), Strings.beP(), Strings.beq(), Strings.ber(), Strings.bdE(), Strings.bKe(),
			Strings.bFr(), Strings.bFs()
		};
		JeiOchreTypes = new string[3]
		{
			Strings.bkQ(), Strings.bkV(), Strings.bLB()
		};
		HexSizeList = new string[9]
		{
			Strings.Sc(), Strings.blY(), Strings.blz(), Strings.bfH(), Strings.zA(), Strings.bMA(), Strings.bAT(), Strings.zD(), Strings.bMa()
		};
		// The three unit vectors along X, Y and Z, in that order.
		UpAxis = new Vector3(1.0, 0.0, 0.0);
		DownVector = new Vector3(0.0, 1.0, 0.0);
		ForwardVector = new Vector3(0.0, 0.0, 1.0);
		CoupleFamilyTypes = new string[13]
		{
			Strings.bDR(), Strings.bDs(), Strings.bDT(), Strings.bDt(), Strings.ZL(), Strings.bet(), Strings.rW(), Strings.Sd(), Strings.beU(), Strings.ZO(),
			Strings.Sc(), Strings.Zr(), Strings.BqU()
		};
		CoupleFamilyNames = new string[2]
		{
			Strings.Zr(),
			Strings.BqU()
		};
		BaseLabels = new string[7]
		{
			Strings.bnJ(), Strings.bnk(), Strings.bnl(), Strings.bnN(), Strings.bnO(), Strings.bnp(), Strings.bnQ()
		};
		grooveTypes = new string[5]
		{
			Strings.bnJ(), Strings.bnk(), Strings.bnl(), Strings.bnN(), Strings.bnO()
		};
		grooveModes = new string[2]
		{
			Strings.bnN(),
			Strings.bnO()
		};
		GrooveSizes = new string[4]
		{
			Strings.Bmf(), Strings.bOL(), Strings.Bme(), Strings.Zq()
		};
		FlangeSizes = new string[8]
		{
			Strings.bDR(), Strings.bDs(), Strings.bDT(), Strings.bDt(), Strings.ZL(), Strings.bet(), Strings.rW(), Strings.beU()
		};
		FlangeTypes = new string[10]
		{
			Strings.bDR(), Strings.bDs(), Strings.bDT(), Strings.bDt(), Strings.ZL(), Strings.bet(), Strings.rW(), Strings.beU(), Strings.ZO(), Strings.Sd()
		};
		FirstGroupTypes = new string[11]
		{
			Strings.bDR(), Strings.bDs(), Strings.bDT(), Strings.bDt(), Strings.ZL(), Strings.bet(), Strings.rW(), Strings.beO(), Strings.Sd(), Strings.beU(),
			Strings.ZO()
		};
		SecondGroupTypes = new string[5]
		{
			Strings.bDR(), Strings.bPj(), Strings.bPk(), Strings.Sd(), Strings.bPl()
		};
		SmuModes = new string[3]
		{
			Strings.bPj(), Strings.bPk(), Strings.bPl()
		};
		ductileHoleSizes = new string[6]
		{
			Strings.bov(), Strings.boX(), Strings.box(), Strings.boy(), Strings.boz(), Strings.bPB()
		};
		ductileHoleTypes = new string[5]
		{
			Strings.bov(), Strings.box(), Strings.boy(), Strings.boz(), Strings.bPB()
		};
		ductileBoltSizes = new string[2]
		{
			Strings.boy(),
			Strings.bPB()
		};
		ductileBoltTypes = new string[5]
		{
			Strings.bPF(), Strings.bPg(), Strings.bPH(), Strings.bPh(), Strings.bPi()
		};
		ductileClampSizes = new string[4]
		{
			Strings.bPF(), Strings.bPH(), Strings.bPh(), Strings.bPi()
		};
		ductileClampTypes = new string[2]
		{
			Strings.bPh(),
			Strings.bPi()
		};
		DuctileSizeList = new string[12]
		{
			Strings.bDR(), Strings.bDs(), Strings.bDT(), Strings.bDt(), Strings.bqC(), Strings.bqd(), Strings.ZL(), Strings.bet(), Strings.rW(), Strings.Sd(),
			Strings.beU(), Strings.ZO()
		};
		DuctileTypeList = new string[2]
		{
			Strings.bqC(),
			Strings.bqd()
		};
		DefaultValues = new string[2]
		{
			Strings.bPN(),
			Strings.bQR()
		};
		StandardKinds = new string[6]
		{
			Strings.bQr(), Strings.bQT(), Strings.bQt(), Strings.bQU(), Strings.bQu(), Strings.bQW()
		};
		AlternateKinds = new string[5]
		{
			Strings.bQr(), Strings.bQT(), Strings.bQX(), Strings.bQy(), Strings.bQz()
		};
		PumpModeList = new string[4]
		{
			Strings.bqU(), Strings.bqu(), Strings.zX(), Strings.bqV()
		};
		BoilerSizes = new string[16]
		{
			Strings.bsg(), Strings.bsm(), Strings.bsq(), Strings.bss(), Strings.bsv(), Strings.bsx(), Strings.bTB(), Strings.bTe(), Strings.bTH(), Strings.bTQ(),
			Strings.bTT(), Strings.bTz(), Strings.btE(), Strings.btg(), Strings.btN(), Strings.bts()
		};
		// Holds the last six entries of BoilerSizes, in the same order.
		BoilerTypes = new string[6]
		{
			Strings.bTT(), Strings.bTz(), Strings.btE(), Strings.btg(), Strings.btN(), Strings.bts()
		};
		BoosterSizes = new string[7]
		{
			Strings.bWQ(), Strings.bWu(), Strings.bWY(), Strings.bwE(), Strings.bwg(), Strings.bwJ(), Strings.bwO()
		};
		SkidSizes = new string[6]
		{
			Strings.BqE(), Strings.BqH(), Strings.BqF(), Strings.bXm(), Strings.bZk(), Strings.bZM()
		};
		ModeNames = new string[3]
		{
			Strings.CJn(), Strings.CJO(), Strings.CJo()
		};
		matchTokens = new string[7]
		{
			Strings.q(), Strings.CJP(), Strings.CJp(), Strings.CJQ(), Strings.CJq(), Strings.CJR(), Strings.CJr()
		};
		// Starts empty.
		CategoryList = new List<string>();
		BendSizes = new string[15]
		{
			Strings.bzX(), Strings.bzx(), Strings.bAS(), Strings.bDR(), Strings.bDs(), Strings.ZL(), Strings.rW(), Strings.bet(), Strings.Sd(), Strings.ZO(),
			Strings.bAs(), Strings.zF(), Strings.bAR(), Strings.bqU(), Strings.bqu()
		};
		FunnelSizes = new string[7]
		{
			Strings.bDT(), Strings.bDt(), Strings.beU(), Strings.BqU(), Strings.Zr(), Strings.Cbf(), Strings.CbG()
		};
		FunnelTypes = new string[7]
		{
			Strings.CCn(), Strings.CCO(), Strings.CCo(), Strings.bAu(), Strings.bbY(), Strings.aTI(), Strings.bbZ()
		};
		FunnelModes = new string[4]
		{
			Strings.zX(), Strings.bqV(), Strings.CcH(), Strings.zW()
		};
		DetailSizes = new string[4]
		{
			Strings.abx(), Strings.BVh(), Strings.CEE(), Strings.CEe()
		};
		DetailTypes = new string[7]
		{
			Strings.CeP(), Strings.bbz(), Strings.bCa(), Strings.agq(), Strings.Cep(), Strings.bCB(), Strings.bCb()
		};
		InspectionSizes = new string[3]
		{
			Strings.bMA(), Strings.aTI(), Strings.bbZ()
		};
		InspectionTypes = new string[2]
		{
			Strings.bzX(),
			Strings.bzx()
		};
		// FormatNumber reads this field.
		InvariantCulture = CultureInfo.InvariantCulture;
		AlternateKeys = new string[2]
		{
			Strings.yx(),
			Strings.Bmm()
		};
		StandardKeys = new string[1] { Strings.yx() };
		DefaultLabels2 = new string[4]
		{
			Strings.yx(), Strings.Bmm(), Strings.tD(), Strings.tA()
		};
		AltLabels = new string[3]
		{
			Strings.Bmm(), Strings.tD(), Strings.tA()
		};
		FittingKindList = new string[8]
		{
			Strings.ys(), Strings.BOp(), Strings.BOq(), Strings.BOS(), Strings.BOt(), Strings.BOV(), Strings.BoF(), Strings.BOW()
		};
		ForcedKeys = new string[4]
		{
			Strings.CCn(), Strings.CCO(), Strings.CCo(), Strings.bAu()
		};
		FormulaTypes = new string[6]
		{
			Strings.CeP(), Strings.bbz(), Strings.bCa(), Strings.agq(), Strings.Cep(), Strings.bCB()
		};
		BaseRotation = new double[3] { 0.0, 90.0, 0.0 };
		// Eight default tuples. Only the sixth has its flag set, and only the last uses a
		// different fourth item.
		DefaultParameters = new(string, double, bool, string)[8]
		{
			(Strings.CGy(), 600.0, false, Strings.asr()),
			(Strings.CGZ(), 600.0, false, Strings.asr()),
			(Strings.CGz(), 500.0, false, Strings.asr()),
			(Strings.CgA(), 50.0, false, Strings.asr()),
			(Strings.Cga(), 300.0, false, Strings.asr()),
			(Strings.bAU(), 200.0, true, Strings.asr()),
			(Strings.CgB(), 120.0, false, Strings.asr()),
			(Strings.bcE(), 1.0, false, Strings.BpN())
		};
		// The first three definitions share Code and Category and leave IsVisible at its default.
		// The fourth sets IsVisible, uses the first definition's Title as its Code and that
		// definition's Note as its Category.
		FamilyDefinitions = new LabelSource[4]
		{
			new LabelSource
			{
				Name = Strings.CfV(),
				Code = Strings.baz(),
				Category = Strings.bBA(),
				Title = Strings.ZD(),
				Note = Strings.CJS()
			},
			new LabelSource
			{
				Name = Strings.CfW(),
				Code = Strings.baz(),
				Category = Strings.bBA(),
				Title = Strings.Zd(),
				Note = Strings.CJs()
			},
			new LabelSource
			{
				Name = Strings.Cfw(),
				Code = Strings.baz(),
				Category = Strings.bBA(),
				Title = Strings.ZF(),
				Note = Strings.CJT()
			},
			new LabelSource
			{
				Name = Strings.Cfv(),
				Code = Strings.ZD(),
				Category = Strings.CJS(),
				Title = Strings.CJt(),
				Note = Strings.bgL(),
				IsVisible = true
			}
		};
		primaryTags = new string[2]
		{
			Strings.yx(),
			Strings.Cgu()
		};
		secondaryTags = new string[2]
		{
			Strings.Cgu(),
			Strings.bhz()
		};
		// Case-insensitive set of eleven codes.
		excludedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			Strings.BOY(), Strings.BOz(), Strings.BOt(), Strings.BOV(), Strings.BOW(), Strings.Boa(), Strings.BoC(), Strings.BoD(), Strings.BOS(), Strings.BoE(),
			Strings.BoF()
		};
		// An ordered list of 35 pairs rather than a dictionary, so duplicate first items are
		// allowed and insertion order is kept.
		AliasPatterns = new List<(string, string)>
		{
			(Strings.BVh(), Strings.CJU()),
			(Strings.CEE(), Strings.CJu()),
			(Strings.CEe(), Strings.CJV()),
			(Strings.abx(), Strings.CJv()),
			(Strings.zA(), Strings.CJW()),
			(Strings.bMa(), Strings.CJw()),
			(Strings.blz(), Strings.CJX()),
			(Strings.zF(), Strings.CJx()),
			(Strings.bfH(), Strings.CJY()),
			(Strings.bAR(), Strings.CJy()),
			(Strings.bAs(), Strings.CJZ()),
			(Strings.CcH(), Strings.CJz()),
			(Strings.zW(), Strings.CjA()),
			(Strings.bAT(), Strings.Cja()),
			(Strings.CCn(), Strings.CjB()),
			(Strings.CCO(), Strings.Cjb()),
			(Strings.CCo(), Strings.CjC()),
			(Strings.bAu(), Strings.Cjc()),
			(Strings.zD(), Strings.CjD()),
			(Strings.bqV(), Strings.Cjd()),
			(Strings.bMA(), Strings.CjE()),
			(Strings.zX(), Strings.Cje()),
			(Strings.bqu(), Strings.CjF()),
			(Strings.bqU(), Strings.Cjf()),
			(Strings.CeP(), Strings.CjG()),
			(Strings.bbz(), Strings.Cjg()),
			(Strings.bCa(), Strings.CjH()),
			(Strings.agq(), Strings.Cjh()),
			(Strings.Cep(), Strings.CjI()),
			(Strings.bCB(), Strings.Cji()),
			(Strings.bCb(), Strings.CjJ()),
			(Strings.bbZ(), Strings.Cjj()),
			(Strings.bbQ(), Strings.CjK()),
			(Strings.aTI(), Strings.Cjk()),
			(Strings.bbY(), Strings.CjL())
		};
		// Each of these six keys is also a first item in AliasPatterns; matching ignores case.
		excludedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			Strings.bMa(), Strings.blz(), Strings.zF(), Strings.bfH(), Strings.bAs(), Strings.bAR()
		};
		fallbackTags = new string[2]
		{
			Strings.ChE(),
			Strings.Cjl()
		};
		// All four keys map to the same value. The first and third keys are also the first two
		// prefixes tested in SelectLabelKind.
		LabelOverrides2 = new Dictionary<string, string>
		{
			{
				Strings.bJr(),
				Strings.auS()
			},
			{
				Strings.Cie(),
				Strings.auS()
			},
			{
				Strings.md(),
				Strings.auS()
			},
			{
				Strings.BOZ(),
				Strings.auS()
			}
		};
	}
}
