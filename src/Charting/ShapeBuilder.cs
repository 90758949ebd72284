/*
 * Turns chart settings into a Model of 3D panels. Each open sector becomes a panel built from 2D
 * outlines, which are cleaned, filleted and checked here and then mapped into a local frame; each
 * shown series adds a locked plate and an Anchor. Outlines are lists of PathSegment, where an arc
 * is stored as three points it passes through, and Tessellate and SamplePath turn them back into
 * point lists by solving the circle through those points. BuildPaths meshes panels into coloured
 * polygons, which feed the per-panel boxes and the model bounds, while BuildReport checks the
 * geometry and DescribeModel summarises it. Many lambdas are kept as lazily filled static delegate
 * fields shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Charting
{
    internal static class ShapeBuilder
    {
        public const double UnitScaleValue = 1;

        /// <summary>
        /// Used when numbers are formatted into the radius warning of FilletWithLimits and into
        /// DescribeModel, so the text does not depend on the current culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Converts up to three angles in degrees into an orthonormal frame; missing entries or a
        /// null array count as 0. Unit X and Y are rotated by EulerRotation, then snapped and
        /// normalised. Z is X × Y, and Y is then rebuilt as Z × X so the axes stay exactly
        /// perpendicular even if rounding skewed them. With angles {0, 0, 90}, X becomes (0,1,0), Y
        /// becomes (-1,0,0) after snapping, and Z stays (0,0,1).
        /// </summary>
        public static void BuildOrientation(double[] angles, out Vector3 axisX, out Vector3 axisY, out Vector3 axisZ)
        {
            var d = new EulerRotation
            {
                AngleA = (angles != null && angles.Length > 0 ? angles[0] : 0.0) * Math.PI / 180.0,
                AngleB = (angles != null && angles.Length > 1 ? angles[1] : 0.0) * Math.PI / 180.0,
                AngleC = (angles != null && angles.Length > 2 ? angles[2] : 0.0) * Math.PI / 180.0,
            };
            Func<Vector3, Vector3> rotate = d.RotateByEuler;
            axisX = CleanAxis(rotate(new Vector3(1.0, 0.0, 0.0)));
            axisY = CleanAxis(rotate(new Vector3(0.0, 1.0, 0.0)));
            axisZ = axisX.Cross(axisY).Normalized;
            axisY = axisZ.Cross(axisX).Normalized;
        }

        /// <summary>
        /// Components within 1e-12 of 0, 1 or -1 are snapped to those values before normalising, so
        /// quarter-turn rotations give exact axes; cos(90°) comes out near 6e-17 and becomes 0.
        /// </summary>
        private static Vector3 CleanAxis(Vector3 axis)
        {
            Func<double, double> snap = DelegateCache.SnapFunc ?? (DelegateCache.SnapFunc = DelegateCache.Instance.SnapScalar);
            return new Vector3(snap(axis.X), snap(axis.Y), snap(axis.Z)).Normalized;
        }

        /// <summary>
        /// Crosses direction with world Z, or with world X when |direction.Z| ≥ 0.9 (within about
        /// 26° of the Z axis either way). For a unit direction this keeps the cross product at
        /// least about 0.44 long before it is normalised.
        /// </summary>
        private static Vector3 PerpendicularTo(Vector3 direction)
        {
            Vector3 reference = Math.Abs(direction.Z) < 0.9 ? new Vector3(0, 0, 1) : new Vector3(1, 0, 0);
            return reference.Cross(direction).Normalized;
        }

        /// <summary>
        /// Every 2D point in this class is a fresh two-element array {x, y} made here.
        /// </summary>
        private static double[] Pt(double x, double y)
        {
            return new[] { x, y };
        }

        /// <summary>
        /// Builds the outer contour of node and, when includeChildren is set, one hole contour per
        /// child, then validates them all together. Any failure returns null with error set. A
        /// child's error gets the BuZ prefix and stops at the first bad child, while the outer
        /// contour's error is passed on unchanged. On success the outer contour is at index 0,
        /// which ValidateContours and the Bpb branch of BuildFeature rely on.
        /// </summary>
        public static List<List<PathSegment>> BuildContours(DataNode node, out string error, bool includeChildren = true)
        {
            error = null;
            var contours = new List<List<PathSegment>>();
            List<PathSegment> outer = BuildContour(node, out error);
            if (outer == null)
                return null;
            contours.Add(outer);

            if (includeChildren)
            {
                foreach (DataNode child in node.Children)
                {
                    string childError;
                    List<PathSegment> hole = BuildContour(child, out childError);
                    if (hole == null)
                    {
                        error = Resources.Strings.BuZ() + childError;
                        return null;
                    }
                    contours.Add(hole);
                }
            }

            // Validation runs on the tessellated contours, so arcs from fillets, circles and
            // ellipses are checked as well as the input corners.
            string validation = ValidateContours(contours);
            if (validation != null)
            {
                error = validation;
                return null;
            }
            return contours;
        }

        /// <summary>
        /// Chooses the contour kind by which node field is set, in this order: Limit gives a
        /// circle, Step gives an ellipse (or a circle), Start gives an axis-aligned rectangle, and
        /// otherwise the Samples polygon is used. Only the rectangle and Samples cases go through
        /// FilletPath, with node.Total as corner radius. Circles and ellipses come back as arcs
        /// without the cleaning and checks FilletPath applies.
        /// </summary>
        private static List<PathSegment> BuildContour(DataNode node, out string error)
        {
            error = null;
            List<double[]> points;
            double filletRadius;

            if (node.Limit.HasValue)
            {
                double radius = node.Limit.Value;
                // A null Coefficients array puts the centre at the origin; a radius below 0.5 is
                // rejected.
                double centerX = node.Coefficients?[0] ?? 0.0;
                double centerY = node.Coefficients?[1] ?? 0.0;
                if (radius < 0.5)
                {
                    error = Resources.Strings.Buz();
                    return null;
                }
                return MakeCircleSegments(centerX, centerY, radius);
            }

            if (node.Step.HasValue)
            {
                // Step and Peak are the full ellipse widths along X and Y and are halved into
                // radii; Offsets gives the centre, defaulting to the origin.
                var ellipse = new CircleGenerator
                {
                    RadiusX = node.Step.Value / 2,
                    RadiusY = node.Peak.Value / 2,
                    CenterX = node.Offsets?[0] ?? 0.0,
                    CenterY = node.Offsets?[1] ?? 0.0
                };
                // Radii within 0.01 of each other count as a circle of RadiusX, which gives two
                // arcs instead of eight.
                if (Math.Abs(ellipse.RadiusX - ellipse.RadiusY) < 0.01)
                    return MakeCircleSegments(ellipse.CenterX, ellipse.CenterY, ellipse.RadiusX);

                // The ellipse becomes eight circular arcs, each through three of the 16 points
                // CirclePoint places 22.5° apart. Arc k runs from point 2k through 2k+1 to 2k+2,
                // and the last one wraps back to point 0 via the modulo. Between those sample
                // points the arcs only approximate the ellipse.
                var bulges = new List<PathSegment>();
                for (int i = 0; i < 16; i += 2)
                {
                    Func<int, double[]> point = ellipse.PointCache ?? (ellipse.PointCache = ellipse.CirclePoint);
                    bulges.Add(new PathSegment { IsArc = true, Start = point(i), Center = point(i + 1), End = point((i + 2) % 16) });
                }
                return bulges;
            }

            // Total is the fillet radius for both the rectangle and the sampled polygon; 0 or less
            // leaves the corners sharp.
            filletRadius = node.Total;

            if (node.Start.HasValue)
            {
                // Start and End are the full width and height, centred on Weights. For Start 40,
                // End 20 and no Weights the corners are (-20,-10), (20,-10), (20,10), (-20,10),
                // counterclockwise.
                double halfWidth = node.Start.Value / 2;
                double halfHeight = node.End.Value / 2;
                double centerX = node.Weights?[0] ?? 0.0;
                double centerY = node.Weights?[1] ?? 0.0;
                points =
                [
                    Pt(centerX - halfWidth, centerY - halfHeight),
                    Pt(centerX + halfWidth, centerY - halfHeight),
                    Pt(centerX + halfWidth, centerY + halfHeight),
                    Pt(centerX - halfWidth, centerY + halfHeight),
                ];
            }
            else
            {
                // Each sample array is cloned, so the returned segments do not share point arrays
                // with node.Samples.
                points = node.Samples.Select(DelegateCache.CloneFunc ?? (DelegateCache.CloneFunc = DelegateCache.Instance.CloneVector)).ToList();
            }

            return FilletPath(points, filletRadius, out error);
        }

        /// <summary>
        /// Splits a full circle into two half arcs, each stored as start, a point on the arc in the
        /// Center field, and end. The first runs from the rightmost point over the top to the
        /// leftmost, and the second runs back under the bottom, so the loop is counterclockwise and
        /// closed. For centre (0,0) and radius 5 the points are (5,0), (0,5), (-5,0) and then
        /// (-5,0), (0,-5), (5,0).
        /// </summary>
        public static List<PathSegment> MakeCircleSegments(double centerX, double centerY, double radius)
        {
            var bulges = new List<PathSegment>();
            bulges.Add(new PathSegment
            {
                IsArc = true,
                Start = Pt(centerX + radius, centerY),
                Center = Pt(centerX, centerY + radius),
                End = Pt(centerX - radius, centerY)
            });
            bulges.Add(new PathSegment
            {
                IsArc = true,
                Start = Pt(centerX - radius, centerY),
                Center = Pt(centerX, centerY - radius),
                End = Pt(centerX + radius, centerY)
            });
            return bulges;
        }

        /// <summary>
        /// Plain 2D Euclidean distance; the 1.0 thresholds in this class measure against it.
        /// </summary>
        private static double Distance(double[] first, double[] second)
        {
            return Math.Sqrt((first[0] - second[0]) * (first[0] - second[0]) + (first[1] - second[1]) * (first[1] - second[1]));
        }

        /// <summary>
        /// Turns a closed polygon into a closed loop of straight segments and corner arcs of the
        /// given radius, or returns null with error set. It first removes near-duplicate and
        /// collinear points and rejects loops that are too small or cross themselves. It then works
        /// out, per corner, where the fillet starts and ends and one point on its arc, and finally
        /// stitches arcs and the remaining straight pieces together. Only the absolute area and
        /// unsigned corner angles are used, so the winding of the input does not matter.
        /// </summary>
        public static List<PathSegment> FilletPath(List<double[]> points, double radius, out string error)
        {
            error = null;

            var sanitised = new List<double[]>();

            // A point closer than 1.0 to the last kept point is dropped, so (0,0), (0.4,0), (10,0)
            // keeps only (0,0) and (10,0).
            foreach (double[] point in points)
            {
                if (sanitised.Count == 0 || Distance(sanitised[sanitised.Count - 1], point) >= 1.0)
                {
                    sanitised.Add(point);
                }
            }

            // Trailing points within 1.0 of the first point are dropped, which removes a closing
            // point that repeats the start.
            while (sanitised.Count > 1 && Distance(sanitised[0], sanitised[sanitised.Count - 1]) < 1.0)
            {
                sanitised.RemoveAt(sanitised.Count - 1);
            }

            // A vertex is removed when the cross product of its two edges is below 1e-6 times the
            // product of their lengths (never below 1e-6 itself). This catches a path that runs
            // straight on or doubles straight back. i does not advance after a removal, so the
            // point that moves into slot i is tested against its new neighbours. Removal stops
            // once three points remain.
            for (int i = 0; i < sanitised.Count && sanitised.Count > 3;)
            {
                double[] before = sanitised[(i - 1 + sanitised.Count) % sanitised.Count];
                double[] pt = sanitised[i];
                double[] after = sanitised[(i + 1) % sanitised.Count];
                double area = Math.Abs((pt[0] - before[0]) * (after[1] - pt[1]) - (pt[1] - before[1]) * (after[0] - pt[0]));
                if (area < 1e-6 * Math.Max(1.0, Distance(before, pt) * Distance(pt, after)))
                {
                    sanitised.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            // The checks run in order: fewer than 3 points, absolute area under 1, then
            // self-intersection. The first check that fails sets the error.
            if (sanitised.Count < 3)
            {
                error = Resources.Strings.BVA();
                return null;
            }
            if (Math.Abs(SignedArea(sanitised)) < 1.0)
            {
                error = Resources.Strings.BVa();
                return null;
            }
            if (IsSelfIntersecting(sanitised))
            {
                error = Resources.Strings.BVB();
                return null;
            }

            int count = sanitised.Count;
            var bulges = new List<PathSegment>();
            // With no radius, each point joins the next by a straight edge and the last edge
            // closes back to point 0.
            if (radius <= 0)
            {
                for (int i = 0; i < count; i++)
                {
                    bulges.Add(new PathSegment { Start = sanitised[i], End = sanitised[(i + 1) % count] });
                }
                return bulges;
            }

            // For corner i, es holds where the fillet leaves the incoming edge, fs where it joins
            // the outgoing edge, and ss a point on the arc. Sharp corners keep es and fs at the
            // corner and ss null.
            var es = new double[count][];
            var fs = new double[count][];
            var ss = new double[count][];

            for (int i = 0; i < count; i++)
            {
                // da points from the corner back towards the previous point and dbv towards the
                // next, both unit length. theta is therefore the angle between the two edges, from
                // 0 for a spike to π for a straight run.
                double[] prev = sanitised[(i - 1 + count) % count];
                double[] corner = sanitised[i];
                double[] next = sanitised[(i + 1) % count];
                double la = Distance(prev, corner);
                double lb = Distance(next, corner);
                double[] da =
                [
                    (prev[0] - corner[0]) / la,
                    (prev[1] - corner[1]) / la,
                ];
                double[] dbv =
                [
                    (next[0] - corner[0]) / lb,
                    (next[1] - corner[1]) / lb,
                ];
                double theta = Math.Acos(Math.Max(-1.0, Math.Min(1.0, da[0] * dbv[0] + da[1] * dbv[1])));

                // Corners within 0.02 radians of a spike or of a straight line stay sharp; there
                // tan(theta/2) is near 0 or very large.
                if (theta < 0.02 || theta > Math.PI - 0.02)
                {
                    es[i] = fs[i] = corner;
                    continue;
                }

                double rc = radius;
                // trim is the distance from the corner to each tangent point, r / tan(θ/2). It is
                // capped at 0.45 of the shorter edge, so the two fillets sharing an edge use at
                // most 90% of it, and the radius shrinks to match. For a right angle with radius 5
                // the trim is 5; on a 10-long edge the cap is 4.5, so the radius falls to 4.5.
                double trim = rc / Math.Tan(theta / 2);
                double cap = 0.45 * Math.Min(la, lb);
                if (trim > cap)
                {
                    trim = cap;
                    rc = trim * Math.Tan(theta / 2);
                }
                // A fillet whose radius would drop below 0.5, or whose trim would drop below 1.0,
                // is skipped and the corner stays sharp.
                if (rc < 0.5 || trim < 1.0)
                {
                    es[i] = fs[i] = corner;
                    continue;
                }

                es[i] = Pt(corner[0] + da[0] * trim, corner[1] + da[1] * trim);
                fs[i] = Pt(corner[0] + dbv[0] * trim, corner[1] + dbv[1] * trim);
                // The normalised sum of da and dbv bisects the corner. The circle's centre lies r
                // / sin(θ/2) along it, and ss is taken rc back from that centre, which is the arc
                // point nearest the corner. For a right angle with rc 5, the centre is 7.07 from
                // the corner and ss is 2.07 from it.
                var bisector = new[] { da[0] + dbv[0], da[1] + dbv[1] };
                double bMag = Math.Sqrt(bisector[0] * bisector[0] + bisector[1] * bisector[1]);
                bisector[0] /= bMag;
                bisector[1] /= bMag;
                double offset = rc / Math.Sin(theta / 2);
                double[] arcCenter = new[]
                {
                    corner[0] + bisector[0] * offset,
                    corner[1] + bisector[1] * offset,
                };
                ss[i] = Pt(arcCenter[0] - bisector[0] * rc, arcCenter[1] - bisector[1] * rc);
            }

            // Each corner adds its arc, if any, and then the straight piece from its fs to the
            // next corner's es. That piece is skipped when shorter than 1.0.
            for (int i = 0; i < count; i++)
            {
                if (ss[i] != null)
                {
                    bulges.Add(new PathSegment { IsArc = true, Start = es[i], Center = ss[i], End = fs[i] });
                }
                double[] next = es[(i + 1) % count];
                double[] prev = fs[i];
                if (Distance(prev, next) >= 1.0)
                {
                    bulges.Add(new PathSegment { Start = prev, End = next });
                }
            }

            // Each segment's End is set to the following segment's Start, wrapping at the end.
            // Consecutive pieces therefore share one point array and the loop closes exactly, even
            // where a short straight piece was skipped.
            for (int i = 0; i < bulges.Count; i++)
            {
                PathSegment next = bulges[(i + 1) % bulges.Count];
                bulges[i].End = next.Start;
            }

            // After this snapping, any straight segment shorter than 1.0 fails the whole path with
            // BVb; arcs are exempt.
            if (bulges.Any(DelegateCache.DegenerateFilter ?? (DelegateCache.DegenerateFilter = DelegateCache.Instance.IsDegenerate)))
            {
                error = Resources.Strings.BVb();
                return null;
            }

            return bulges;
        }

        /// <summary>
        /// Shoelace formula: positive for counterclockwise points in a Y-up plane, negative for
        /// clockwise. The unit square (0,0), (1,0), (1,1), (0,1) gives 1.
        /// </summary>
        public static double SignedArea(List<double[]> polygon)
        {
            double sum = 0.0;
            for (int i = 0; i < polygon.Count; i++)
            {
                double[] current = polygon[i];
                double[] next = polygon[(i + 1) % polygon.Count];
                sum += current[0] * next[1] - next[0] * current[1];
            }
            return sum / 2.0;
        }

        /// <summary>
        /// True only for a proper crossing: each segment's ends must lie strictly on opposite sides
        /// of the other's line, beyond a 1e-9 tolerance. Touching at an endpoint, meeting at a
        /// vertex or overlapping collinearly all count as not crossing.
        /// </summary>
        private static bool SegmentsCross(double[] a1, double[] a2, double[] b1, double[] b2)
        {
            Func<double[], double[], double[], double> orient = DelegateCache.OrientationFunc ?? (DelegateCache.OrientationFunc = DelegateCache.Instance.Orientation);
            double cross = orient(b1, b2, a1);
            double cross2 = orient(b1, b2, a2);
            double cross3 = orient(a1, a2, b1);
            double cross4 = orient(a1, a2, b2);
            return ((cross > 1e-9 && cross2 < -1e-9) || (cross < -1e-9 && cross2 > 1e-9))
                && ((cross3 > 1e-9 && cross4 < -1e-9) || (cross3 < -1e-9 && cross4 > 1e-9));
        }

        /// <summary>
        /// Tests every pair of non-adjacent edges of the closed polygon. j starts two edges after
        /// i, and the first and last edges are not compared because they share point 0. The work
        /// grows with the square of the point count.
        /// </summary>
        public static bool IsSelfIntersecting(List<double[]> polygon)
        {
            int count = polygon.Count;
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 2; j < count; j++)
                {
                    if (i == 0 && j == count - 1) continue;
                    if (SegmentsCross(polygon[i], polygon[(i + 1) % count], polygon[j], polygon[(j + 1) % count]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flattens a closed PathSegment loop into points. Each segment adds its Start, and an arc
        /// also adds interior points at most 10° apart on the circle through Start, Center and End.
        /// End is never added because the next segment's Start supplies it. If an arc's three
        /// points are collinear, Center is added as an ordinary vertex. A half circle sweeps 180°,
        /// giving 18 steps and 17 interior points.
        /// </summary>
        public static List<double[]> Tessellate(List<PathSegment> path)
        {
            var vertices = new List<double[]>();

            foreach (PathSegment bulge in path)
            {
                vertices.Add(bulge.Start);
                if (bulge.IsArc)
                {
                    double[] center;
                    double radius, startAngle, sweep;
                    if (!SolveCircle(bulge.Start, bulge.Center, bulge.End, out center, out radius, out startAngle, out sweep))
                    {
                        vertices.Add(bulge.Center);
                        continue;
                    }
                    int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (10.0 * Math.PI / 180.0)));
                    for (int k = 1; k < steps; k++)
                    {
                        double angle = startAngle + sweep * k / steps;
                        vertices.Add(Pt(center[0] + radius * Math.Cos(angle), center[1] + radius * Math.Sin(angle)));
                    }
                }
            }
            return vertices;
        }

        /// <summary>
        /// Finds the circle through three points: first is the start, middle lies on the arc and
        /// last is the end. It returns false when the points are collinear (|denom| below 1e-9).
        /// sweep is the signed angle from first to last that passes through middle; it is positive,
        /// or counterclockwise, when middle is met before last going counterclockwise. For (1,0),
        /// (0,1), (-1,0) the centre is (0,0), startAngle is 0 and sweep is π.
        /// </summary>
        public static bool SolveCircle(double[] first, double[] middle, double[] last, out double[] center, out double radius, out double startAngle, out double sweep)
        {
            center = null; radius = 0; startAngle = 0; sweep = 0;
            double x1 = first[0], y1 = first[1];
            double x2 = middle[0], y2 = middle[1];
            double x3 = last[0], y3 = last[1];
            double denom = 2.0 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
            if (Math.Abs(denom) < 1e-9) return false;
            double px = ((x1 * x1 + y1 * y1) * (y2 - y3) + (x2 * x2 + y2 * y2) * (y3 - y1) + (x3 * x3 + y3 * y3) * (y1 - y2)) / denom;
            double py = ((x1 * x1 + y1 * y1) * (x3 - x2) + (x2 * x2 + y2 * y2) * (x1 - x3) + (x3 * x3 + y3 * y3) * (x2 - x1)) / denom;
            center = Pt(px, py);
            radius = Distance(center, first);
            startAngle = Math.Atan2(y1 - py, x1 - px);
            double a2 = Math.Atan2(y2 - py, x2 - px);
            double a3 = Math.Atan2(y3 - py, x3 - px);
            Func<double, double> norm = DelegateCache.AngleNormalizer ?? (DelegateCache.AngleNormalizer = DelegateCache.Instance.NormalizeAngle);
            double to3 = norm(a3 - startAngle);
            double to2 = norm(a2 - startAngle);
            // to2 and to3 are the counterclockwise angles from the start to middle and to last, in
            // [0, 2π). If last comes before middle, the arc must run the other way, so the sweep
            // becomes to3 - 2π.
            sweep = (to2 < to3) ? to3 : to3 - 2.0 * Math.PI;
            // When last coincides with first the arc is a full turn; its direction comes from the
            // half in which middle sits.
            if (Math.Abs(to3) < 1e-9)
            {
                sweep = (to2 < Math.PI) ? 2.0 * Math.PI : -2.0 * Math.PI;
            }
            return true;
        }

        /// <summary>
        /// Returns the message of the first failing check, or null when every contour passes. Each
        /// contour is tessellated; it must enclose an area of at least 1 and, with more than three
        /// points, not cross itself. Each hole (index 1 on) must have its first point inside the
        /// outer contour and must not cross any other contour, outer or hole. Only one point of a
        /// hole is tested for containment, so the crossing test is what catches a hole that reaches
        /// outside.
        /// </summary>
        private static string ValidateContours(List<List<PathSegment>> contours)
        {
            // PathConverter.ConvertPath is filled with Tessellate on first use and shared with
            // BuildFeature.
            var polys = contours.Select(PathConverter.ConvertPath ?? (PathConverter.ConvertPath = Tessellate)).ToList();
            for (int i = 0; i < polys.Count; i++)
            {
                if (Math.Abs(SignedArea(polys[i])) < 1.0)
                {
                    return Resources.Strings.BVC();
                }
                if (polys[i].Count > 3 && IsSelfIntersecting(polys[i]))
                {
                    return Resources.Strings.BVc();
                }
            }
            for (int i = 1; i < polys.Count; i++)
            {
                if (!ContainsPoint(polys[i][0], polys[0]))
                {
                    return Resources.Strings.BVD();
                }
                for (int j = 0; j < polys.Count; j++)
                {
                    if (j != i && OutlinesCross(polys[i], polys[j]))
                    {
                        return Resources.Strings.BVd();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Compares every edge of first with every edge of second, both treated as closed loops,
        /// using the strict crossing test; outlines that only touch do not count.
        /// </summary>
        private static bool OutlinesCross(List<double[]> first, List<double[]> second)
        {
            for (int i = 0; i < first.Count; i++)
            {
                for (int j = 0; j < second.Count; j++)
                {
                    if (SegmentsCross(first[i], first[(i + 1) % first.Count], second[j], second[(j + 1) % second.Count]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Even-odd ray casting: each edge that straddles the point's Y and meets the horizontal
        /// ray to the point's right flips inside. j trails i by one and starts at the last point,
        /// so the closing edge is included. The straddle test runs first, so the division never
        /// sees two equal Y values. Points exactly on an edge may fall either way.
        /// </summary>
        public static bool ContainsPoint(double[] point, List<double[]> polygon)
        {
            bool inside = false;
            int i = 0;
            int j = polygon.Count - 1;
            while (i < polygon.Count)
            {
                if ((polygon[i][1] > point[1] != polygon[j][1] > point[1])
                    && point[0] < (polygon[j][0] - polygon[i][0]) * (point[1] - polygon[i][1]) / (polygon[j][1] - polygon[i][1]) + polygon[i][0])
                {
                    inside = !inside;
                }
                j = i++;
            }
            return inside;
        }

        /// <summary>
        /// Maps 2D coordinates into 3D as origin + axisX·x + axisY·y, one Segment2 per PathSegment;
        /// arcs keep their on-arc point as Via.
        /// </summary>
        private static List<Segment2> ToSpatial(List<PathSegment> path, Vector3 origin, Vector3 axisX, Vector3 axisY)
        {
            var d = new PointMapper
            {
                Origin = origin,
                AxisX = axisX,
                AxisY = axisY
            };
            return path.Select(new Func<PathSegment, Segment2>(d.ToSpatialEdge)).ToList();
        }

        /// <summary>
        /// BuildModelCore reads the same settings instance that the Codec call was given.
        /// </summary>
        public static Model BuildModel(ChartSettings settings)
        {
            // Codec.ResolverAncoragens runs only when some sector has a Style or some series an Appearance.
            if (settings != null && (settings.Sectors.Any(DelegateCache.OutlineFilter ?? (DelegateCache.OutlineFilter = DelegateCache.Instance.HasOutline)) || settings.Series.Any(DelegateCache.DimensionFilter ?? (DelegateCache.DimensionFilter = DelegateCache.Instance.HasDimension))))
                global::Catalog.Codec.ResolverAncoragens(settings);
            return BuildModelCore(settings);
        }

        /// <summary>
        /// Builds each open sector as a panel, plus rotated copies when its layout asks for more
        /// than one, and then a locked plate and an Anchor for each shown series. It then gives
        /// every panel a bounding box and finally runs AttachHoles and ComputeBounds. A sector that
        /// fails is skipped with a warning and counted in Level, so one bad sector does not stop
        /// the rest.
        /// </summary>
        public static Model BuildModelCore(ChartSettings settings)
        {
            var result = new Model();

            foreach (SectorConfig src in settings.Sectors)
            {
                if (!src.IsOpen)
                    continue;
                // A non-null message from ValidateTrack becomes the error, and BuildFeature is not
                // called.
                string layerError = ResponseParser.ValidateTrack(src);
                Panel2 obj = layerError == null ? BuildFeature(src, out layerError) : null;
                if (obj == null)
                {
                    result.Warnings.Add(Resources.Strings.Btf() + src.Heading + Resources.Strings.BVE() + layerError);
                    result.Level++;
                    continue;
                }
                result.Panels.Add(obj);
                // Copies go right after their template in Panels. BuildCopies is lazy, so its work
                // runs during AddRange.
                if (src.Layout != null && src.Layout.Count > 1)
                {
                    result.Panels.AddRange(BuildCopies(settings, src, obj));
                }
            }

            foreach (SeriesConfig ls in settings.Series)
            {
                if (!ls.IsShown)
                    continue;

                // An anchor is fixed when MinLimit is above 0, and its Weight is then MinLimit;
                // otherwise Weight is MaxLimit, or 0 when that is null.
                var run = new Anchor
                {
                    Vertex = ls,
                    Position = Vector3.FromArray(ls.Bounds),
                    Tangent = Vector3.FromArray(ls.DefaultValues).Normalized,
                    IsFixed = ls.MinLimit != null && ls.MinLimit.Value > 0,
                };
                run.Weight = run.IsFixed ? ls.MinLimit.Value : (ls.MaxLimit ?? 0);
                // Series with pattern BpL go into group BVe; all others are grouped by
                // ResolveKeyword from their Axis and the settings' CurrencyCode.
                if (ls.Pattern == Resources.Strings.BpL())
                {
                    run.Group = Resources.Strings.BVe();
                }
                else
                {
                    run.Group = ResolveKeyword(ls.Axis, settings.CurrencyCode);
                }

                // Plates with pattern BpL are 40 wide, with thickness capped at 10. Others use
                // Weight as the diameter when it is positive and 20 otherwise, and thickness
                // defaults to 6 when Smoothing is not positive. Weight 0 with Smoothing 0 gives a
                // disk of diameter 20 and thickness 6.
                double width = ls.Pattern == Resources.Strings.BpL() ? 40 : (run.Weight > 0 ? run.Weight : 20);
                double thk = ls.Smoothing > 0 ? ls.Smoothing : 6;

                if (ls.Pattern == Resources.Strings.BpL())
                {
                    thk = Math.Min(thk, 10);
                }

                // up is a unit vector at right angles to dir, and side is dir × up. Because up is
                // unit and perpendicular to dir, up × side equals dir.
                Vector3 dir = run.Tangent;
                Vector3 up = PerpendicularTo(dir);
                Vector3 side = dir.Cross(up).Normalized;

                // StartPoint sits thk behind the anchor position along dir, so start plus
                // thickness along dir lands on the anchor point; BuildReport checks that relation.
                Panel2 plate = new Panel2
                {
                    Code = Resources.Strings.Bns(),
                    IsLocked = true,
                    Material = ls.Title,
                    Label = Resources.Strings.BVF() + ls.Title,
                    Tag = Resources.Strings.BVf() + ls.Title,
                    Description = Resources.Strings.q(),
                    StartPoint = run.Position - (dir * thk),
                    Origin = up,
                    Target = side,
                    Thickness = thk,
                };
                {
                    // The BpL square has corners at ±20 and area 1600 with no crossings, so
                    // FilletPath with radius 0 returns its four straight edges; its error output
                    // is discarded.
                    List<PathSegment> outline = ls.Pattern == Resources.Strings.BpL() ? FilletPath(new List<double[]> { Pt(-20.0, -20.0), Pt(20.0, -20.0), Pt(20.0, 20.0), Pt(-20.0, 20.0) }, 0.0, out string _) : MakeCircleSegments(0.0, 0.0, width / 2.0);
                    plate.Loops.Add(ToSpatial(outline, plate.StartPoint, up, side));
                }
                // Named plates other than BpL get the name under BpH and, under BVG, a text built
                // from the name and the formatted thickness.
                if (ls.Name != null && ls.Pattern != Resources.Strings.BpL())
                {
                    plate.Attributes[Resources.Strings.BpH()] = ls.Name;
                    plate.Attributes[Resources.Strings.BVG()] = Resources.Strings.wL() + ls.Name + Resources.Strings.BVg() + Geometry.Quantity.FormatValue(thk) + Resources.Strings.BVH();
                }
                plate.Layer = Resources.Strings.BVh();
                plate.MinY = width;

                // Index is the plate's position in result.Panels, read before the Add; BuildReport
                // uses it to find each anchor's plate.
                run.Index = result.Panels.Count;
                result.Panels.Add(plate);
                result.Anchors.Add(run);
            }

            // Each panel's box comes from the shapes BuildPaths makes for that panel alone.
            // settings is null there, so formula attributes never hide a panel at this step.
            foreach (Panel2 obj in result.Panels)
            {
                List<Shape> points = BuildPaths(new Model { Panels = { obj } }, null);
                var values = points.SelectMany(DelegateCache.ShapePointsFunc ?? (DelegateCache.ShapePointsFunc = DelegateCache.Instance.GetShapePoints)).ToList();
                if (values.Count == 0)
                    continue;
                // BoxMin receives the per-axis minimum and BoxMax the per-axis maximum of
                // the panel's faces. FindCoincidentFeatures reads them as a box. Panels without
                // faces keep their previous values.
                obj.BoxMin = new Vector3(values.Min(DelegateCache.MinXFunc ?? (DelegateCache.MinXFunc = DelegateCache.Instance.GetMinX)), values.Min(DelegateCache.MinYFunc ?? (DelegateCache.MinYFunc = DelegateCache.Instance.GetMinY)), values.Min(DelegateCache.MinZFunc ?? (DelegateCache.MinZFunc = DelegateCache.Instance.GetMinZ)));
                obj.BoxMax = new Vector3(values.Max(DelegateCache.MaxXFunc ?? (DelegateCache.MaxXFunc = DelegateCache.Instance.GetMaxX)), values.Max(DelegateCache.MaxYFunc ?? (DelegateCache.MaxYFunc = DelegateCache.Instance.GetMaxY)), values.Max(DelegateCache.MaxZFunc ?? (DelegateCache.MaxZFunc = DelegateCache.Instance.GetMaxZ)));
            }

            // AttachHoles reads the MinY values set on plates and features above. ComputeBounds
            // then rebuilds the shapes of the whole model for its box.
            AttachHoles(result);
            ComputeBounds(result);

            return result;
        }

        /// <summary>
        /// Lazily yields Count - 1 rotated copies of template. The centre defaults to the sector's
        /// Minimums and the axis to world Z. A sector with a Style first needs another sector whose
        /// Key matches Style.Title and yields nothing if none exists; without a Style, layout
        /// Positions replaces the centre when present. Mode values wn, Zj and cnH then force the
        /// axis to world X, Y or Z.
        /// </summary>
        private static IEnumerable<Panel2> BuildCopies(ChartSettings settings, SectorConfig sector, Panel2 template)
        {
            var matcher = new NameMatcher
            {
                Target = sector
            };
            RadialLayout layout = matcher.Target.Layout;
            Vector3 origin = Vector3.FromArray(matcher.Target.Minimums);
            Vector3 axis = new Vector3(0.0, 0.0, 1.0);
            // If several sectors match the name, the first one in settings order is used.
            SectorConfig source = matcher.Target.Style == null ? null : settings.Sectors.FirstOrDefault(matcher.IsOtherNamed);
            if (matcher.Target.Style != null && source == null)
                yield break;
            if (matcher.Target.Style == null && layout.Positions != null)
                origin = Vector3.FromArray(layout.Positions);

            // When Codec.CalcularLimites accepts the matched sector, the centre moves to the
            // midpoint of the two points it returns. The axis comes from Codec.normalLocal when
            // Codec.ehTemaOrientavel holds, else from Codec.vetorDirecao of the Style's Prefix.
            if (source != null && global::Catalog.Codec.CalcularLimites(source, out Vector3 pointA, out Vector3 pointB))
            {
                origin = (pointA + pointB) * 0.5;
                axis = global::Catalog.Codec.ehTemaOrientavel(source) ? global::Catalog.Codec.normalLocal(source) : global::Catalog.Codec.vetorDirecao(matcher.Target.Style.Prefix);
            }

            if (layout.Mode == Resources.Strings.wn())
                axis = new Vector3(1.0, 0.0, 0.0);
            else if (layout.Mode == Resources.Strings.Zj())
                axis = new Vector3(0.0, 1.0, 0.0);
            else if (layout.Mode == Resources.Strings.cnH())
                axis = new Vector3(0.0, 0.0, 1.0);

            axis = axis.Normalized;
            // Copy k is turned by Step() × k degrees. With Count 4 and a Step() of 90 the copies
            // sit at 90°, 180° and 270°, and the template itself is the 0° instance.
            for (int multiplier = 1; multiplier < layout.Count; multiplier++)
            {
                double angle = layout.Step() * multiplier * Math.PI / 180.0;
                yield return RotateCopy(template, origin, axis, angle, multiplier);
            }
        }

        /// <summary>
        /// Rotates a point about the line through center by working relative to center, so center
        /// itself stays fixed.
        /// </summary>
        internal static Vector3 RotateAround(Vector3 point, Vector3 center, Vector3 axis, double angle)
        {
            return center + RotateVectorAxis(point - center, axis, angle);
        }

        /// <summary>
        /// Rodrigues' rotation of vector about axis by angle in radians, right-handed; axis must be
        /// unit length, which BuildCopies ensures. Rotating (1,0,0) about (0,0,1) by π/2 gives
        /// (0,1,0).
        /// </summary>
        internal static Vector3 RotateVectorAxis(Vector3 vector, Vector3 axis, double angle)
        {
            double cosTheta = Math.Cos(angle);
            double sinTheta = Math.Sin(angle);
            return vector * cosTheta + axis.Cross(vector) * sinTheta + axis * (axis.Dot(vector) * (1 - cosTheta));
        }

        /// <summary>
        /// Builds a copy of source turned about the line through center. Positions (StartPoint,
        /// Offset, Shift, Direction and every segment point) go through RotateAround, while the
        /// frame vectors Origin and Target are only turned. Tag gets a suffix holding index + 1, so
        /// the first copy is numbered 2. Sizes and angles are copied unchanged, and Polylines and
        /// SegmentGroups are assigned by reference since they hold local 2D coordinates.
        /// </summary>
        private static Panel2 RotateCopy(Panel2 source, Vector3 center, Vector3 axis, double angle, int index)
        {
            var d = new AxisRotator
            {
                Axis = center,
                Direction = axis,
                Angle = angle
            };
            // RotateVector and RotateLoop must be set before RotateEdge or RotateEdges runs, since
            // those call through them.
            d.RotateVector = new Func<Vector3, Vector3>(d.RotatePoint);
            d.RotateLoop = new Func<Segment2, Segment2>(d.RotateEdge);

            var obj = new Panel2
            {
                Code = source.Code,
                Label = source.Label,
                Tag = source.Tag + Resources.Strings.eF() + (index + 1) + Resources.Strings.dt(),
                Description = source.Description,
                Material = source.Material,
                Notes = source.Notes,
                IsVoid = source.IsVoid,
                IsLocked = source.IsLocked,
                StartPoint = d.RotateVector(source.StartPoint),
                Origin = RotateVectorAxis(source.Origin, d.Direction, d.Angle),
                Target = RotateVectorAxis(source.Target, d.Direction, d.Angle),
                Loops = source.Loops.Select(new Func<List<Segment2>, List<Segment2>>(d.RotateEdges)).ToList(),
                Segments = source.Segments?.Select(d.RotateLoop)?.ToList(),
                Thickness = source.Thickness,
                Offset = d.RotateVector(source.Offset),
                Shift = d.RotateVector(source.Shift),
                Width = source.Width,
                Height = source.Height,
                Edges = source.Edges?.Select(d.RotateLoop)?.ToList(),
                Polylines = source.Polylines,
                SegmentGroups = source.SegmentGroups,
            };

            Vector3 axisDirection = d.Direction.Normalized;
            // If the rotation axis is parallel to the source normal (|dot| > 0.999), the copy
            // keeps every attribute except BNQ and BOk; otherwise it keeps only BVI. Both branches
            // build a new ordinal dictionary, so the copy does not share the source's dictionary.
            obj.Attributes = Math.Abs(axisDirection.Dot(source.ComputeNormal)) > 0.999
                ? source.Attributes.Where(DelegateCache.SizeKeyFilter ?? (DelegateCache.SizeKeyFilter = DelegateCache.Instance.IsNotSizeKey)).ToDictionary(DelegateCache.KeySelector ?? (DelegateCache.KeySelector = DelegateCache.Instance.GetKey), DelegateCache.ValueSelector ?? (DelegateCache.ValueSelector = DelegateCache.Instance.GetValue), StringComparer.Ordinal)
                : source.Attributes.Where(DelegateCache.FormulaKeyFilter ?? (DelegateCache.FormulaKeyFilter = DelegateCache.Instance.IsFormulaKey)).ToDictionary(DelegateCache.FormulaKeySelector ?? (DelegateCache.FormulaKeySelector = DelegateCache.Instance.GetFormulaKey), DelegateCache.FormulaValueSelector ?? (DelegateCache.FormulaValueSelector = DelegateCache.Instance.GetFormulaValue), StringComparer.Ordinal);
            obj.Layer = source.Layer;
            obj.Direction = d.RotateVector(source.Direction);
            obj.MinX = source.MinX;
            obj.MaxX = source.MaxX;
            obj.MinY = source.MinY;

            return obj;
        }

        /// <summary>
        /// Lists the indices of other panels that are solid, unlocked and not marked, and whose
        /// BoxMin/BoxMax box overlaps the box of panel index grown by 0.5 on every side. Two boxes
        /// 0.4 apart along X still count as touching. The boxes are those BuildModelCore fills in.
        /// </summary>
        public static List<int> FindCoincidentFeatures(Model model, int index)
        {
            Panel2 d = model.Panels[index];
            var list = new List<int>();
            for (int i = 0; i < model.Panels.Count; i++)
            {
                Panel2 obj = model.Panels[i];
                if (i != index && !obj.IsVoid && !obj.IsLocked && !IsMarked(obj)
                    && obj.BoxMin.X <= d.BoxMax.X + 0.5 && obj.BoxMax.X >= d.BoxMin.X - 0.5
                    && obj.BoxMin.Y <= d.BoxMax.Y + 0.5 && obj.BoxMax.Y >= d.BoxMin.Y - 0.5
                    && obj.BoxMin.Z <= d.BoxMax.Z + 0.5 && obj.BoxMax.Z >= d.BoxMin.Z - 0.5)
                {
                    list.Add(i);
                }
            }
            return list;
        }

        /// <summary>
        /// A panel is marked when it is solid, unlocked and has a BVI attribute; BuildPaths
        /// evaluates that attribute as a formula.
        /// </summary>
        public static bool IsMarked(Panel2 panel)
        {
            return panel != null && !panel.IsVoid && !panel.IsLocked && panel.Attributes != null && panel.Attributes.ContainsKey(Resources.Strings.BVI());
        }

        /// <summary>
        /// For each marked Bns panel on layer BnL with one loop and a positive MinY, finds the
        /// widest void panel of the same code and layer that lines up with it. The void's normal
        /// must be parallel (|dot| ≥ 0.999), its start point on the same line along the normal
        /// within 0.01, its extent along the normal overlapping by at least 0.1, and its MinY at
        /// least 2 below. A panel with MinY 20 accepts a void of 18 but not one of 19.
        /// </summary>
        private static void AttachHoles(Model model)
        {
            foreach (Panel2 top in model.Panels)
            {
                if (!IsMarked(top) || top.Code != Resources.Strings.Bns() || top.Loops.Count != 1 || top.Layer != Resources.Strings.BnL() || top.MinY <= 0)
                    continue;
                Vector3 dir = top.ComputeNormal;
                // lo..hi is the panel's extent along its own normal, from its start plane to the
                // start plus Thickness.
                double tEnd = top.StartPoint.Dot(dir);
                double tOther = tEnd + top.Thickness;
                double lo = Math.Min(tEnd, tOther);
                double hi = Math.Max(tEnd, tOther);
                Panel2 b = null;
                foreach (Panel2 cand in model.Panels)
                {
                    if (!cand.IsVoid || cand.IsLocked || cand.Code != Resources.Strings.Bns() || cand.Loops.Count != 1 || cand.Layer != Resources.Strings.BnL() || cand.MinY <= 0)
                        continue;
                    double dot = cand.ComputeNormal.Dot(dir);
                    if (Math.Abs(dot) < 0.999)
                        continue;
                    Vector3 diff = cand.StartPoint - top.StartPoint;
                    if ((diff - dir * diff.Dot(dir)).Magnitude > 0.01)
                        continue;
                    double cEnd = cand.StartPoint.Dot(dir);
                    // Math.Sign(dot) flips the candidate's thickness when its normal points the
                    // other way, so both ranges are measured along the same direction.
                    double cOther = cEnd + cand.Thickness * Math.Sign(dot);
                    double cLo = Math.Min(cEnd, cOther);
                    double cHi = Math.Max(cEnd, cOther);
                    if (Math.Min(hi, cHi) - Math.Max(lo, cLo) < 0.1 || cand.MinY > top.MinY - 2)
                        continue;
                    if (b == null || cand.MinY > b.MinY)
                        b = cand;
                }
                if (b != null)
                {
                    // The hole is a circle with the void's MinY as diameter, centred at the
                    // panel's local origin; the lateral check above keeps the void's start on that
                    // same axis. MaxY records the hole diameter.
                    top.Loops.Add(ToSpatial(MakeCircleSegments(0, 0, b.MinY / 2), top.StartPoint, top.Origin, top.Target));
                    top.MaxY = b.MinY;
                    if (b.Attributes.TryGetValue(Resources.Strings.BNo(), out string itemName))
                        top.Attributes[Resources.Strings.BUI()] = itemName;
                }
            }
        }

        /// <summary>
        /// Maps symbol through a fixed table, and pattern BUX overrides every symbol. Any unlisted
        /// symbol, including null, gives BDD, as do aVL and aus.
        /// </summary>
        public static string ResolveKeyword(string symbol, string pattern)
        {
            if (pattern == Resources.Strings.BUX())
                return Resources.Strings.asm();
            if (symbol == Resources.Strings.asi()) return Resources.Strings.aSu();
            if (symbol == Resources.Strings.asj()) return Resources.Strings.aSV();
            if (symbol == Resources.Strings.aUI()) return Resources.Strings.asK();
            if (symbol == Resources.Strings.Bsq()) return Resources.Strings.ask();
            if (symbol == Resources.Strings.auS()) return Resources.Strings.asL();
            if (symbol == Resources.Strings.aut()) return Resources.Strings.Bdm();
            if (symbol == Resources.Strings.aVL()) return Resources.Strings.BDD();
            if (symbol == Resources.Strings.aus()) return Resources.Strings.BDD();
            return Resources.Strings.BDD();
        }

        /// <summary>
        /// Builds one panel from a sector according to its Theme, in a frame at Minimums whose axes
        /// come from the Maximums angles. Extrusion-type themes draw outlines in the frame's X–Y
        /// plane. Revolve-type themes draw a profile in the X–Z plane and hand it to BuildRevolve,
        /// and the Bpb theme sweeps a section along a path. Any failure returns null with error
        /// set, and an unknown Theme gives BVK.
        /// </summary>
        private static Panel2 BuildFeature(SectorConfig sector, out string error)
        {
            error = null;
            BuildOrientation(sector.Maximums, out Vector3 axisX, out Vector3 axisY, out Vector3 axisZ);
            Vector3 origin = Vector3.FromArray(sector.Minimums);
            var obj = new Panel2
            {
                Label = sector.Key,
                Tag = sector.Heading,
                Description = sector.Kind,
                IsVoid = sector.IsVoid,
                Notes = sector.Comment,
                Layer = sector.Theme,
                Direction = Vector3.FromArray(sector.Minimums),
            };

            // Extras are copied first, so size keys removed further down for rounded blocks stay
            // removed.
            foreach (KeyValuePair<string, string> kv in sector.Extras)
            {
                obj.Attributes[kv.Key] = kv.Value;
            }

            string kind = sector.Theme;

            if (kind == Resources.Strings.aTH())
            {
                double width = sector.GetValue(Resources.Strings.BNQ(), 0.0);
                double depth = sector.GetValue(Resources.Strings.BOk(), 0.0);
                double height = sector.GetValue(Resources.Strings.BNP(), 0.0);
                // The corner radius may not exceed 0.49 of the shorter side, and FilletPath then
                // caps each trim at 0.45 of it. For a 100 by 60 block with Radius 40, the corner
                // becomes 29.4 here and FilletPath reduces it to 27.
                double corner = Math.Min(sector.Radius, 0.49 * Math.Min(width, depth));
                List<PathSegment> outline = FilletPath(new List<double[]>
                {
                    Pt(-width / 2.0, -depth / 2.0),
                    Pt(width / 2.0, -depth / 2.0),
                    Pt(width / 2.0, depth / 2.0),
                    Pt(-width / 2.0, depth / 2.0)
                }, corner, out error);
                if (outline == null)
                    return null;
                obj.Code = Resources.Strings.Bns();
                obj.StartPoint = origin;
                obj.Origin = axisX;
                obj.Target = axisY;
                obj.Thickness = height;
                obj.Loops.Add(ToSpatial(outline, origin, axisX, axisY));
                obj.MinX = width;
                obj.MaxX = depth;
                // Rounded blocks drop the BNQ and BOk attributes and sharp ones keep them; MinX
                // and MaxX hold width and depth either way.
                if (corner > 0)
                {
                    obj.Attributes.Remove(Resources.Strings.BNQ());
                    obj.Attributes.Remove(Resources.Strings.BOk());
                }
                return obj;
            }

            if (kind == Resources.Strings.BnL() || kind == Resources.Strings.zZ())
            {
                // BNo is a diameter halved into the circle radius; MinY keeps the full diameter,
                // which AttachHoles compares.
                double halfLength = sector.GetValue(Resources.Strings.BNo(), 0.0) / 2.0;
                double height = sector.GetValue(Resources.Strings.BNP(), 0.0);
                obj.Code = Resources.Strings.Bns();
                obj.StartPoint = origin;
                obj.Origin = axisX;
                obj.Target = axisY;
                obj.Thickness = height;
                obj.Loops.Add(ToSpatial(MakeCircleSegments(0, 0, halfLength), origin, axisX, axisY));
                obj.MinY = 2.0 * halfLength;
                // For zZ, a BUI value above 1 adds a concentric inner circle of that diameter as a
                // second loop.
                if (sector.Theme == Resources.Strings.zZ() && sector.GetValue(Resources.Strings.BUI(), 0.0) > 1)
                {
                    obj.Loops.Add(ToSpatial(MakeCircleSegments(0, 0, sector.GetValue(Resources.Strings.BUI(), 0.0) / 2.0), origin, axisX, axisY));
                }
                return obj;
            }

            if (kind == Resources.Strings.Bnl())
            {
                // BUJ and BUj are diameters halved into radii at the base and the top. The profile
                // starts and ends on the axis (x = 0), and each radius point is added only when
                // above 0.5. If both are too small the profile has two points and FilletPath
                // rejects it.
                double shank = sector.GetValue(Resources.Strings.BUJ(), 0.0) / 2.0;
                double arm = sector.GetValue(Resources.Strings.BUj(), 0.0) / 2.0;
                double height = sector.GetValue(Resources.Strings.BNP(), 0.0);
                var outline = new List<double[]> { Pt(0.0, 0.0) };
                if (shank > 0.5)
                    outline.Add(Pt(shank, 0.0));
                if (arm > 0.5)
                    outline.Add(Pt(arm, height));
                outline.Add(Pt(0.0, height));
                List<PathSegment> bulges = FilletPath(outline, 0.0, out error);
                if (bulges == null)
                    return null;
                return BuildRevolve(obj, bulges, origin, axisX, axisZ, 0, 360.0);
            }

            if (kind == Resources.Strings.Tx())
            {
                // A half disk in the profile plane: a straight edge on the axis from -h to h, then
                // an arc through (h,0) back. Turned a full 360° about that axis, it makes a ball
                // of diameter BNo.
                double halfLength = sector.GetValue(Resources.Strings.BNo(), 0.0) / 2.0;
                var bulges = new List<PathSegment>
                {
                    new PathSegment { Start = Pt(0.0, -halfLength), End = Pt(0.0, halfLength) },
                    new PathSegment { IsArc = true, Start = Pt(0.0, halfLength), Center = Pt(halfLength, 0.0), End = Pt(0.0, -halfLength) }
                };
                return BuildRevolve(obj, bulges, origin, axisX, axisZ, 0, 360.0);
            }

            if (kind == Resources.Strings.BTT())
            {
                // A circle of diameter BUM centred BUl/2 from the axis, revolved through Tw
                // degrees, or 90 when Tw is absent.
                double width = sector.GetValue(Resources.Strings.BUl(), 0.0) / 2.0;
                double height = sector.GetValue(Resources.Strings.BUM(), 0.0) / 2.0;
                double span = sector.HasValue(Resources.Strings.Tw()) ? sector.GetValue(Resources.Strings.Tw(), 0.0) : 90;
                return BuildRevolve(obj, MakeCircleSegments(width, 0.0, height), origin, axisX, axisZ, 0, span);
            }

            if (kind == Resources.Strings.Bns())
            {
                List<List<PathSegment>> pieces = BuildContours(sector.Outer, out error);
                if (pieces == null)
                    return null;
                // The extrusion spans SweepAngle and Spacing along the frame's Z in either order.
                // The start plane sits at the smaller value and Thickness is the gap, so 10 and 4
                // give a start at 4 and a thickness of 6.
                double radialMin = Math.Min(sector.SweepAngle, sector.Spacing);
                double radialMax = Math.Max(sector.SweepAngle, sector.Spacing);
                Vector3 offset = origin + axisZ * radialMin;
                obj.Code = Resources.Strings.Bns();
                obj.StartPoint = offset;
                obj.Origin = axisX;
                obj.Target = axisY;
                obj.Thickness = radialMax - radialMin;
                foreach (List<PathSegment> piece in pieces)
                    obj.Loops.Add(ToSpatial(piece, offset, axisX, axisY));
                return obj;
            }

            if (kind == Resources.Strings.BnM())
            {
                // Sample X values below 0 are clamped to 0 so the profile stays on one side of the
                // revolve axis. Total is the fillet radius, and Ratio and FullCircle are the start
                // and end angles in degrees.
                List<PathSegment> profile = FilletPath(sector.Outer.Samples.Select(DelegateCache.ClampFunc ?? (DelegateCache.ClampFunc = DelegateCache.Instance.ClampRadial)).ToList(), sector.Outer.Total, out error);
                if (profile == null)
                    return null;
                return BuildRevolve(obj, profile, origin, axisX, axisZ, sector.Ratio, sector.FullCircle);
            }

            if (kind == Resources.Strings.BnT())
            {
                List<PathSegment> cupBulges = BuildContour(sector.Outer, out error);
                if (cupBulges == null)
                {
                    error = Resources.Strings.BVi() + error;
                    return null;
                }
                List<PathSegment> closedBulges = BuildContour(sector.Inner, out error);
                if (closedBulges == null)
                {
                    error = Resources.Strings.BVJ() + error;
                    return null;
                }
                // Outer lies in the start plane, and Inner is lifted by Spacing along Z into
                // Segments, with Thickness set to the same gap. BuildPaths lofts between the two,
                // and BuildReport checks that Segments sits Thickness above the start plane.
                double drop = sector.Spacing;
                obj.Code = Resources.Strings.BnT();
                obj.StartPoint = origin;
                obj.Origin = axisX;
                obj.Target = axisY;
                obj.Thickness = drop;
                obj.Loops.Add(ToSpatial(cupBulges, origin, axisX, axisY));
                obj.Segments = ToSpatial(closedBulges, origin + axisZ * drop, axisX, axisY);
                return obj;
            }

            if (kind == Resources.Strings.Bpb())
            {
                // Only the outer contour of Middle is used as the section. Its farthest point from
                // the origin sets the minimum path radius, since FilletWithLimits raises the
                // radius to at least 1.05 times that distance.
                List<List<PathSegment>> sections = BuildContours(sector.Middle, out error, false);
                if (sections == null)
                {
                    error = Resources.Strings.BVj() + error;
                    return null;
                }
                double farthest = Tessellate(sections[0]).Max(DelegateCache.RadiusFunc ?? (DelegateCache.RadiusFunc = DelegateCache.Instance.VectorLength));

                List<PathSegment> outline = FilletWithLimits(sector.Segments, Math.Max(sector.StartAngle, 0.0), farthest, out string warning, out error);
                if (outline == null)
                    return null;
                if (warning != null)
                    error = null;
                obj.Code = Resources.Strings.Bpb();
                obj.StartPoint = origin;
                obj.Origin = axisX;
                obj.Target = axisY;
                obj.Edges = ToSpatial(outline, origin, axisX, axisY);
                // SegmentGroups keep the sections as 2D segments in the XY plane and Polylines
                // keep their tessellated points; BuildPaths meshes only Polylines[0].
                obj.SegmentGroups = sections.Select(DelegateCache.ToSegmentsFunc ?? (DelegateCache.ToSegmentsFunc = DelegateCache.Instance.ToPlanarSegments)).ToList();
                obj.Polylines = sections.Select(PathConverter.ConvertPath ?? (PathConverter.ConvertPath = Tessellate)).ToList();
                return obj;
            }

            error = Resources.Strings.BVK();
            return null;
        }

        /// <summary>
        /// Sets a panel up as a revolve. The profile is drawn in the plane of axisU and axisV, and
        /// the axis runs along axisV through origin, with Offset and Shift at the profile's lowest
        /// and highest second coordinate. If that span is under 1, each end moves 500 further out
        /// so the axis has a direction. Width and Height hold the start and end angles in radians
        /// in ascending order, with the span cut to one full turn, so 0 to 450 gives 0 to 2π.
        /// </summary>
        private static Panel2 BuildRevolve(Panel2 panel, List<PathSegment> profile, Vector3 origin, Vector3 axisU, Vector3 axisV, double startAngle, double endAngle)
        {
            panel.Code = Resources.Strings.BnM();
            panel.StartPoint = origin;
            panel.Origin = axisU;
            panel.Target = axisV;
            panel.Loops.Add(ToSpatial(profile, origin, axisU, axisV));

            var radii = Tessellate(profile);
            double minRadius = radii.Select(DelegateCache.MinCoordinateFunc ?? (DelegateCache.MinCoordinateFunc = DelegateCache.Instance.GetMinCoordinate)).Min();
            double maxRadius = radii.Select(DelegateCache.MaxCoordinateFunc ?? (DelegateCache.MaxCoordinateFunc = DelegateCache.Instance.GetMaxCoordinate)).Max();

            if (maxRadius - minRadius < 1.0)
            {
                minRadius -= 500.0;
                maxRadius += 500.0;
            }

            panel.Offset = origin + axisV * minRadius;
            panel.Shift = origin + axisV * maxRadius;
            panel.Width = Math.Min(startAngle, endAngle) * Math.PI / 180.0;
            panel.Height = Math.Max(startAngle, endAngle) * Math.PI / 180.0;
            if (panel.Height - panel.Width > 2.0 * Math.PI)
            {
                panel.Height = panel.Width + 2.0 * Math.PI;
            }

            return panel;
        }

        /// <summary>
        /// Fillets the inner corners of an open polyline for the Bpb sweep, leaving both end points
        /// as given. A radius below 1.05 × minimumRadius is raised to that value and warning is
        /// set; with minimumRadius 10, anything under 10.5 becomes 10.5. A corner whose edges are
        /// too short to hold a radius of at least minimumRadius fails with BVM.
        /// </summary>
        public static List<PathSegment> FilletWithLimits(List<double[]> points, double radius, double minimumRadius, out string warning, out string error)
        {
            warning = null;
            error = null;

            var sanitised = new List<double[]>();
            foreach (double[] point in points)
            {
                if (sanitised.Count == 0 || Distance(sanitised[sanitised.Count - 1], point) >= 1.0)
                {
                    sanitised.Add(point);
                }
            }
            // A path needs at least two distinct points. With exactly two there are no corners and
            // the radius is left as given.
            if (sanitised.Count < 2)
            {
                error = Resources.Strings.BVk();
                return null;
            }

            if (sanitised.Count > 2 && radius < minimumRadius * 1.05)
            {
                radius = minimumRadius * 1.05;
                warning = Resources.Strings.BVL() + radius.ToString(Resources.Strings.KP(), Invariant) + Resources.Strings.BVl();
            }

            var bulges = new List<PathSegment>();
            double[] previous = sanitised[0];
            // Only interior points are corners; the first and last points are path ends and never
            // get fillets.
            for (int i = 1; i < sanitised.Count - 1; i++)
            {
                double[] before = sanitised[i - 1];
                double[] pt = sanitised[i];
                double[] after = sanitised[i + 1];

                double la = Distance(before, pt);
                double lb = Distance(after, pt);
                double[] da =
                {
                    (before[0] - pt[0]) / la,
                    (before[1] - pt[1]) / la
                };
                double[] dbv =
                {
                    (after[0] - pt[0]) / lb,
                    (after[1] - pt[1]) / lb
                };
                double theta = Math.Acos(Math.Max(-1.0, Math.Min(1.0, da[0] * dbv[0] + da[1] * dbv[1])));
                // Corners within 0.01 radians of straight are passed over and merge into the
                // straight run.
                if (theta > Math.PI - 0.01)
                    continue;

                double trim = radius / Math.Tan(theta / 2.0);
                // The cap here is 0.49 of the shorter edge, and the shrunken radius must stay at
                // or above minimumRadius instead of being allowed to fall.
                double cap = 0.49 * Math.Min(la, lb);
                double rc = radius;
                if (trim > cap)
                {
                    trim = cap;
                    rc = trim * Math.Tan(theta / 2.0);
                    if (rc < minimumRadius)
                    {
                        error = Resources.Strings.BVM();
                        return null;
                    }
                }

                double[] filletStart = Pt(pt[0] + da[0] * trim, pt[1] + da[1] * trim);
                double[] filletEnd = Pt(pt[0] + dbv[0] * trim, pt[1] + dbv[1] * trim);
                var bisector = new[] { da[0] + dbv[0], da[1] + dbv[1] };
                double bMag = Math.Sqrt(bisector[0] * bisector[0] + bisector[1] * bisector[1]);
                bisector[0] /= bMag;
                bisector[1] /= bMag;
                double offset = rc / Math.Sin(theta / 2.0);
                // arcCenter lies offset - rc from the corner along the bisector, which puts it on
                // the arc itself, as the Center field of an arc segment expects.
                double[] arcCenter = Pt(pt[0] + bisector[0] * (offset - rc), pt[1] + bisector[1] * (offset - rc));

                if (Distance(previous, filletStart) >= 1.0)
                    bulges.Add(new PathSegment { Start = previous, End = filletStart });
                // The arc starts where the last emitted segment ended, which is filletStart
                // whenever a straight piece was just added.
                bulges.Add(new PathSegment { IsArc = true, Start = bulges.Count > 0 ? bulges[bulges.Count - 1].End : filletStart, Center = arcCenter, End = filletEnd });
                previous = filletEnd;
            }

            // The final straight run to the last point is added only when it is at least 1.0 long.
            if (Distance(previous, sanitised[sanitised.Count - 1]) >= 1.0)
                bulges.Add(new PathSegment { Start = previous, End = sanitised[sanitised.Count - 1] });
            if (bulges.Count == 0)
            {
                error = Resources.Strings.BVm();
                return null;
            }

            return bulges;
        }

        /// <summary>
        /// Collects issue lines, one per failed check, each starting with the panel's Tag and Code;
        /// an empty list means every check passed. It checks frame orthonormality, loop closure, a
        /// minimum segment length of 1, and the planarity of every loop. Segments must sit at
        /// Thickness along the normal and Loops at 0. Per-code rules follow, then each anchor must
        /// sit on its plate's far face. Tolerances are 1e-6 throughout.
        /// </summary>
        public static List<string> BuildReport(Model model)
        {
            var issues = new List<string>();

            foreach (Panel2 obj in model.Panels)
            {
                string tag = obj.Tag + Resources.Strings.eF() + obj.Code + Resources.Strings.dt();
                Vector3 d;

                // Origin and Target must each be unit length and at right angles to each other,
                // within 1e-6.
                if (Math.Abs(obj.Origin.Magnitude - 1.0) > 1e-6
                    || Math.Abs(obj.Target.Magnitude - 1.0) > 1e-6
                    || Math.Abs(obj.Origin.Dot(obj.Target)) > 1e-6)
                {
                    issues.Add(tag + Resources.Strings.BVN());
                }

                Vector3 dir = obj.ComputeNormal;
                // Segments, when present, is checked as one more closed loop alongside Loops.
                foreach (List<Segment2> contour in obj.Loops.Concat(obj.Segments != null ? new[] { obj.Segments } : new List<Segment2>[0]))
                {
                    for (int i = 0; i < contour.Count; i++)
                    {
                        Segment2 beg = contour[i];
                        Segment2 end = contour[(i + 1) % contour.Count];

                        // Each segment's To must meet the next segment's From, wrapping around,
                        // within 1e-6.
                        d = beg.To - end.From;
                        if (d.Magnitude > 1e-6)
                            issues.Add(tag + Resources.Strings.BVn());

                        if (beg.Length < 1.0 - 1e-6)
                            issues.Add(tag + Resources.Strings.BVO());

                        // ReferenceEquals picks out the Segments list, whose points must lie
                        // Thickness above the start plane; Loops must lie in it.
                        double expect = ReferenceEquals(contour, obj.Segments) ? obj.Thickness : 0.0;
                        foreach (Vector3 pt in beg.HasVia ? new[] { beg.From, beg.Via, beg.To } : new[] { beg.From, beg.To })
                        {
                            d = pt - obj.StartPoint;
                            if (Math.Abs(d.Dot(dir) - expect) > 1e-6)
                                issues.Add(tag + Resources.Strings.BVo());
                        }
                    }
                }

                if (obj.Code == Resources.Strings.Bns())
                {
                    // Written as !(x >= 0.5) so that a NaN thickness is reported as well.
                    if (!(obj.Thickness >= 0.5))
                        issues.Add(tag + Resources.Strings.BVP());
                }
                else if (obj.Code == Resources.Strings.BnM())
                {
                    // For a revolve, Offset must lie in the panel plane and the axis direction
                    // must be perpendicular to the normal. The profile must also stay on one side
                    // of the axis: points more than 1e-6 to both sides give BVQ.
                    Vector3 axis = obj.Shift - obj.Offset;
                    Vector3 tang = axis.Normalized;
                    d = obj.Offset - obj.StartPoint;
                    if (Math.Abs(d.Dot(dir)) > 1e-6 || Math.Abs(tang.Dot(dir)) > 1e-6)
                        issues.Add(tag + Resources.Strings.BVp());

                    Vector3 rad = dir.Cross(tang);
                    bool pos = false;
                    bool neg = false;
                    foreach (Segment2 seg in obj.Loops[0])
                    {
                        foreach (Vector3 pt in new[] { seg.From, seg.To, seg.Via })
                        {
                            if (!seg.HasVia && pt.Equals(seg.Via))
                                continue;
                            d = pt - obj.Offset;
                            double radVal = d.Dot(rad);
                            if (radVal > 1e-6) pos = true;
                            if (radVal < -1e-6) neg = true;
                        }
                    }

                    if (pos && neg)
                        issues.Add(tag + Resources.Strings.BVQ());
                    // The negated comparison reports a zero, reversed or NaN angle span.
                    if (!(obj.Height > obj.Width))
                        issues.Add(tag + Resources.Strings.BVq());
                }
                else if (obj.Code == Resources.Strings.Bpb())
                {
                    // Bpb edges form an open path, so only consecutive pairs are compared and
                    // there is no wrap-around check.
                    for (int i = 0; i + 1 < obj.Edges.Count; i++)
                    {
                        d = obj.Edges[i].To - obj.Edges[i + 1].From;
                        if (d.Magnitude > 1e-6)
                            issues.Add(tag + Resources.Strings.BVR());
                    }

                    if (obj.Edges.Any(DelegateCache.ShortSegmentFilter ?? (DelegateCache.ShortSegmentFilter = DelegateCache.Instance.IsShort)))
                        issues.Add(tag + Resources.Strings.BVr());
                }
                else if (obj.Code == Resources.Strings.BnT())
                {
                    if (obj.Segments == null || obj.Loops.Count != 1)
                        issues.Add(tag + Resources.Strings.BVS());
                }
            }

            foreach (Anchor anchor in model.Anchors)
            {
                Panel2 obj = model.Panels[anchor.Index];
                // The plate's far face is StartPoint plus Thickness along its normal. It must
                // coincide with the anchor position and the normal must point along the anchor
                // tangent; otherwise one issue naming the series Title is added.
                Vector3 d = obj.StartPoint + obj.ComputeNormal * obj.Thickness - anchor.Position;
                if (d.Magnitude <= 1e-6)
                {
                    d = obj.ComputeNormal;
                    if (d.Dot(anchor.Tangent) >= 1.0 - 1e-6)
                        continue;
                }

                issues.Add(Resources.Strings.aoh() + anchor.Vertex.Title + Resources.Strings.BVs());
            }

            return issues;
        }

        /// <summary>
        /// 3D counterpart of Tessellate for Segment2 paths. Each segment adds From, and an arc adds
        /// interior points at most stepDegrees apart, leaving To to the next segment. The arc is
        /// projected into a 2D frame centred on its Via point, solved with SolveCircle with Via at
        /// (0,0), and mapped back. An arc whose three points are collinear adds Via instead.
        /// </summary>
        private static List<Vector3> SamplePath(List<Segment2> path, double stepDegrees = 10.0)
        {
            var samples = new List<Vector3>();

            foreach (Segment2 segment in path)
            {
                samples.Add(segment.From);
                if (!segment.HasVia)
                    continue;

                Vector3 p0 = segment.From;
                Vector3 arcPoint = segment.Via;
                Vector3 p2 = segment.To;
                // axis is the normal of the plane through the three arc points; crossed with
                // normal it gives secondary, the second in-plane direction of the frame.
                Vector3 axis = (arcPoint - p0).Cross(p2 - p0);
                if (axis.Magnitude < 1e-9)
                {
                    samples.Add(arcPoint);
                    continue;
                }

                axis = axis.Normalized;
                Vector3 normal = (p0 - arcPoint).Normalized;
                Vector3 secondary = axis.Cross(normal);

                // project gives coordinates relative to Via along normal and secondary, so Via
                // itself maps to (0,0).
                Func<Vector3, double[]> project = new Func<Vector3, double[]>(delegate (Vector3 point)
                {
                    Vector3 vector = point - arcPoint;
                    return Pt(vector.Dot(normal), vector.Dot(secondary));
                });

                double[] center;
                double radius, startAngle, sweep;
                if (!SolveCircle(project(p0), Pt(0.0, 0.0), project(p2), out center, out radius, out startAngle, out sweep))
                {
                    samples.Add(arcPoint);
                    continue;
                }

                // From is already in the list and To is left to the next segment, so only the
                // steps - 1 interior points are added here.
                int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (stepDegrees * Math.PI / 180.0)));
                for (int i = 1; i < steps; i++)
                {
                    double angle = startAngle + sweep * i / steps;
                    Vector3 offset = normal * (center[0] + radius * Math.Cos(angle))
                             + secondary * (center[1] + radius * Math.Sin(angle));
                    samples.Add(arcPoint + offset);
                }
            }

            return samples;
        }

        /// <summary>
        /// Turns panels into coloured flat polygons. With settings, a panel is skipped when its BVI
        /// formula evaluates below 0.5; for a void, the BVI formula of the sector named by its
        /// Label is used instead. Formula errors are swallowed and the panel is kept. Each known
        /// code has its own mesher. An exception while meshing abandons that panel but keeps any
        /// shapes it already added, and panels with other codes produce nothing.
        /// </summary>
        public static List<Shape> BuildPaths(Model model, ChartSettings settings)
        {
            var list = new List<Shape>();
            Dictionary<string, double> dictionary = null;

            foreach (Panel2 obj in model.Panels)
            {
                if (settings != null && obj.Attributes != null && obj.Attributes.TryGetValue(Resources.Strings.BVI(), out string text))
                {
                    try
                    {
                        // The baseline dictionary is built once per call, on the first panel that
                        // needs it, and reused after that.
                        dictionary = dictionary ?? Geometry.ReportBuilder.BuildBaseline(settings);
                        if (Geometry.Formula.Evaluate(text, dictionary) < 0.5)
                            continue;
                    }
                    catch
                    {
                    }
                }

                if (settings != null && obj.IsVoid && obj.Label != null && obj.Label.Contains(Resources.Strings.BVT()))
                {
                    // The expected sector Key is the Label text before the first BVT, followed by
                    // BVt.
                    var filter = new NameFilter
                    {
                        ExpectedName = obj.Label.Substring(0, obj.Label.IndexOf(Resources.Strings.BVT(), StringComparison.Ordinal)) + Resources.Strings.BVt()
                    };
                    SectorConfig key = settings.Sectors.FirstOrDefault(filter.MatchName);
                    if (key != null && key.Extras.TryGetValue(Resources.Strings.BVI(), out string text2))
                    {
                        try
                        {
                            dictionary = dictionary ?? Geometry.ReportBuilder.BuildBaseline(settings);
                            if (Geometry.Formula.Evaluate(text2, dictionary) < 0.5)
                                continue;
                        }
                        catch
                        {
                        }
                    }
                }

                HexColor color = settings?.FindColor(obj.Description);
                // Without a matching colour, RGB (180,184,190) is used; locked panels always get
                // (58,123,213).
                byte red = color != null ? color.Red() : (byte)180;
                byte green = color != null ? color.Green() : (byte)184;
                byte blue = color != null ? color.Blue() : (byte)190;
                if (obj.IsLocked)
                {
                    red = 58;
                    green = 123;
                    blue = 213;
                }

                var item = new ColoredItem
                {
                    Item = obj,
                    Red = red,
                    Green = green,
                    Blue = blue
                };
                // build stamps each polygon with the panel's colour, visibility, selection and
                // names.
                Func<List<Vector3>, List<List<Vector3>>, Shape> build = item.BuildColoredItem;
                try
                {
                    if (obj.Code == Resources.Strings.Bns())
                    {
                        // Extrusion: the bottom face with holes, the same face moved by normal ×
                        // Thickness, and one quad side face per sampled edge of every loop, outer
                        // and holes alike.
                        var translator = new Translator
                        {
                            Offset = obj.ComputeNormal * obj.Thickness
                        };
                        List<List<Vector3>> loops = obj.Loops.Select(DelegateCache.SampleFunc ?? (DelegateCache.SampleFunc = DelegateCache.Instance.SampleLoop)).ToList();
                        // The first sampled loop is the face outline, and the rest are passed as
                        // its holes.
                        list.Add(build(loops[0], loops.Skip(1).ToList()));
                        list.Add(build(loops[0].Select(new Func<Vector3, Vector3>(translator.TranslatePoint)).ToList(), loops.Skip(1).Select(new Func<List<Vector3>, List<Vector3>>(translator.TranslatePoints)).ToList()));
                        foreach (List<Vector3> loop in loops)
                        {
                            for (int k = 0; k < loop.Count; k++)
                            {
                                Vector3 current = loop[k];
                                Vector3 next = loop[(k + 1) % loop.Count];
                                list.Add(build(new List<Vector3>
                                {
                                    current,
                                    next,
                                    next + translator.Offset,
                                    current + translator.Offset
                                }, null));
                            }
                        }
                        continue;
                    }
                    if (obj.Code == Resources.Strings.BnM())
                    {
                        // Revolve: the sampled profile is rotated about the Offset–Shift axis into
                        // SweepSteps + 1 rings from Width to Height. The angular step is π/16
                        // (11.25°), or π/48 when the profile reaches more than 400 from the axis,
                        // with at least 4 steps; a full turn at π/16 needs about 32.
                        var sampler = new ArcSampler
                        {
                            ArcItem = item
                        };
                        sampler.ArcPoints = SamplePath(sampler.ArcItem.Item.Loops[0]);
                        sampler.ArcNormal = (sampler.ArcItem.Item.Shift - sampler.ArcItem.Item.Offset).Normalized;
                        sampler.ArcCenter = sampler.ArcItem.Item.Offset;
                        sampler.SweepAngle = sampler.ArcItem.Item.Height - sampler.ArcItem.Item.Width;
                        double maxRad = sampler.ArcPoints.Max(new Func<Vector3, double>(sampler.DistanceToAxis));
                        sampler.SweepSteps = Math.Max(4, (int)Math.Ceiling(Math.Abs(sampler.SweepAngle) / ((maxRad > 400.0) ? (Math.PI / 48.0) : (Math.PI / 16.0))));
                        sampler.ArcStep = new Func<Vector3, double, Vector3>(sampler.RotatePointAroundAxis);
                        // The rings are built eagerly with ToList before the quads between them
                        // read them.
                        List<List<Vector3>> ringList = Enumerable.Range(0, sampler.SweepSteps + 1).Select(new Func<int, List<Vector3>>(sampler.SampleStep)).ToList();
                        for (int i = 0; i < sampler.SweepSteps; i++)
                        {
                            for (int j2 = 0; j2 < sampler.ArcPoints.Count; j2++)
                            {
                                int next = (j2 + 1) % sampler.ArcPoints.Count;
                                list.Add(build(new List<Vector3>
                                {
                                    ringList[i][j2],
                                    ringList[i][next],
                                    ringList[i + 1][next],
                                    ringList[i + 1][j2]
                                }, null));
                            }
                        }
                        // End caps are added only when the sweep falls short of a full turn. The
                        // limit is 2π less 1e-6, so a 0 to 360 sweep counts as closed.
                        if (Math.Abs(sampler.SweepAngle) < 6.283184307179586)
                        {
                            list.Add(build(ringList[0], null));
                            list.Add(build(ringList[sampler.SweepSteps], null));
                        }
                        continue;
                    }
                    if (obj.Code == Resources.Strings.BnT())
                    {
                        // Loft: both outlines are resampled to 48 points spaced evenly by length.
                        // The upper outline is rotated so that it starts at the point nearest the
                        // lower start, ignoring height, so each side quad pairs nearby points.
                        // Both outlines become faces, and 48 quads join them.
                        List<Vector3> lower = Resample(SamplePath(obj.Loops[0], 10.0), 48);
                        List<Vector3> upper = Resample(SamplePath(obj.Segments, 10.0), 48);
                        Vector3 dir = obj.ComputeNormal;
                        int shift = 0;
                        double nearest = double.MaxValue;
                        for (int l = 0; l < upper.Count; l++)
                        {
                            Vector3 gap = upper[l] - lower[0];
                            gap = gap - dir * gap.Dot(dir);
                            if (gap.Magnitude < nearest)
                            {
                                nearest = gap.Magnitude;
                                shift = l;
                            }
                        }
                        upper = upper.Skip(shift).Concat(upper.Take(shift)).ToList();
                        list.Add(build(lower, null));
                        list.Add(build(upper, null));
                        for (int m = 0; m < lower.Count; m++)
                        {
                            int next = (m + 1) % lower.Count;
                            list.Add(build(new List<Vector3>
                            {
                                lower[m],
                                lower[next],
                                upper[next],
                                upper[m]
                            }, null));
                        }
                        continue;
                    }
                    if (obj.Code == Resources.Strings.Bpb())
                    {
                        // Sweep: the section from Polylines[0] is placed at each sampled point of
                        // the Edges path, in the plane of the sideways direction and the panel
                        // normal. Consecutive sections are joined by quads, and both ends are
                        // capped.
                        var sweep = new ProfileSweep
                        {
                            ProfilePointList = new List<Vector3>()
                        };
                        // An edge's first sample is dropped only when it repeats the point
                        // already added. SamplePath never emits an edge's To, so the final end is
                        // appended separately.
                        foreach (Segment2 edge in obj.Edges)
                        {
                            List<Vector3> sampled = SamplePath(new List<Segment2> { edge });
                            if (sweep.ProfilePointList.Count > 0 && (sampled[0] - sweep.ProfilePointList[sweep.ProfilePointList.Count - 1]).Magnitude < 1e-9)
                                sampled.RemoveAt(0);
                            sweep.ProfilePointList.AddRange(sampled);
                        }
                        sweep.ProfilePointList.Add(obj.Edges[obj.Edges.Count - 1].To);
                        sweep.SweepNormal = obj.ComputeNormal;
                        List<double[]> points = obj.Polylines[0];
                        var sections = new List<List<Vector3>>();
                        // PointIndex is shared with OffsetPoint, so ToList must run inside the
                        // loop body before the index advances. A deferred Select would place every
                        // section at the final index.
                        for (sweep.PointIndex = 0; sweep.PointIndex < sweep.ProfilePointList.Count; sweep.PointIndex++)
                        {
                            var offsetPoint = new OffsetPoint
                            {
                                Profile = sweep
                            };
                            // The tangent is a central difference between neighbours, one-sided at
                            // the first and last points.
                            Vector3 tangent = ((offsetPoint.Profile.PointIndex == 0) ? (offsetPoint.Profile.ProfilePointList[1] - offsetPoint.Profile.ProfilePointList[0]) :
                                    (offsetPoint.Profile.PointIndex == offsetPoint.Profile.ProfilePointList.Count - 1) ? (offsetPoint.Profile.ProfilePointList[offsetPoint.Profile.PointIndex] - offsetPoint.Profile.ProfilePointList[offsetPoint.Profile.PointIndex - 1])
                                    : (offsetPoint.Profile.ProfilePointList[offsetPoint.Profile.PointIndex + 1] - offsetPoint.Profile.ProfilePointList[offsetPoint.Profile.PointIndex - 1])).Normalized;
                            // OffsetDirection points sideways from the path, at right angles to
                            // both the tangent and the panel normal.
                            offsetPoint.OffsetDirection = tangent.Cross(offsetPoint.Profile.SweepNormal).Normalized;
                            sections.Add(points.Select(new Func<double[], Vector3>(offsetPoint.OffsetPointAt)).ToList());
                        }
                        for (int i2 = 0; i2 + 1 < sections.Count; i2++)
                        {
                            for (int l2 = 0; l2 < points.Count; l2++)
                            {
                                int next = (l2 + 1) % points.Count;
                                list.Add(build(new List<Vector3>
                                {
                                    sections[i2][l2],
                                    sections[i2][next],
                                    sections[i2 + 1][next],
                                    sections[i2 + 1][l2]
                                }, null));
                            }
                        }
                        // The first and last sections become flat end caps.
                        list.Add(build(sections[0], null));
                        list.Add(build(sections[sections.Count - 1], null));
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
            }

            return list;
        }

        internal sealed class PathSegment
        {
            public bool IsArc;

            public double[] Start;

            public double[] End;

            public double[] Center;
        }

        /// <summary>
        /// Places count points evenly by length around a closed loop. d holds cumulative lengths
        /// including the closing edge, so it has one entry more than points. Each sample walks d to
        /// its segment and interpolates linearly, and a zero-length segment yields its start point.
        /// A 10 by 10 square resampled to 8 points gets one point every 5 units, at corners and
        /// midpoints.
        /// </summary>
        private static List<Vector3> Resample(List<Vector3> points, int count)
        {
            var d = new List<double> { 0.0 };
            for (int i = 1; i <= points.Count; i++)
                d.Add(d[i - 1] + (points[i % points.Count] - points[i - 1]).Magnitude);
            double total = d[d.Count - 1];
            var list = new List<Vector3>();
            for (int j = 0; j < count; j++)
            {
                double distance = total * j / (double)count;
                int segment = 0;
                while (segment < points.Count - 1 && d[segment + 1] < distance)
                    segment++;
                double len = d[segment + 1] - d[segment];
                double t = len > 1e-9 ? (distance - d[segment]) / len : 0.0;
                list.Add(points[segment] + (points[(segment + 1) % points.Count] - points[segment]) * t);
            }

            return list;
        }

        /// <summary>
        /// Sets model.Min and Max from every point of every visible shape. Void panels produce
        /// hidden shapes, so they never widen the box. If there is no visible shape, Min and Max
        /// are left untouched and the model is marked invalid.
        /// </summary>
        public static void ComputeBounds(Model model)
        {
            List<Shape> polygons = BuildPaths(model, null).Where(DelegateCache.VisibleShapeFilter ?? (DelegateCache.VisibleShapeFilter = DelegateCache.Instance.IsShown)).ToList();
            if (polygons.Count == 0)
            {
                model.IsValid = false;
                return;
            }

            List<Vector3> all = polygons.SelectMany(DelegateCache.ModelPointsFunc ?? (DelegateCache.ModelPointsFunc = DelegateCache.Instance.GetModelPoints)).ToList();
            model.Min = new Vector3(all.Min(DelegateCache.BoundsMinXFunc ?? (DelegateCache.BoundsMinXFunc = DelegateCache.Instance.GetBoundsMinX)), all.Min(DelegateCache.BoundsMinYFunc ?? (DelegateCache.BoundsMinYFunc = DelegateCache.Instance.GetBoundsMinY)), all.Min(DelegateCache.BoundsMinZFunc ?? (DelegateCache.BoundsMinZFunc = DelegateCache.Instance.GetBoundsMinZ)));
            model.Max = new Vector3(all.Max(DelegateCache.BoundsMaxXFunc ?? (DelegateCache.BoundsMaxXFunc = DelegateCache.Instance.GetBoundsMaxX)), all.Max(DelegateCache.BoundsMaxYFunc ?? (DelegateCache.BoundsMaxYFunc = DelegateCache.Instance.GetBoundsMaxY)), all.Max(DelegateCache.BoundsMaxZFunc ?? (DelegateCache.BoundsMaxZFunc = DelegateCache.Instance.GetBoundsMaxZ)));
            model.IsValid = true;
        }

        /// <summary>
        /// Fills the BVU format with, in order: the number of unlocked panels, the unlocked counts
        /// for codes Bns, BnM, Bpb and BnT (0 when absent), the unlocked solid and unlocked void
        /// counts, and the anchor count. Locked plates are left out of every panel count.
        /// </summary>
        public static string DescribeModel(Model model)
        {
            var d = new CountLookup
            {
                Counts = model.Panels.Where(DelegateCache.UnlockedFilter ?? (DelegateCache.UnlockedFilter = DelegateCache.Instance.IsUnlocked))
                    .GroupBy(DelegateCache.CodeSelector ?? (DelegateCache.CodeSelector = DelegateCache.Instance.GetCode))
                    .ToDictionary(DelegateCache.GroupKeySelector ?? (DelegateCache.GroupKeySelector = DelegateCache.Instance.GetGroupKey), DelegateCache.GroupCountSelector ?? (DelegateCache.GroupCountSelector = DelegateCache.Instance.GetGroupCount))
            };
            Func<string, int> count = d.GetCount;

            return string.Format(Invariant, Resources.Strings.BVU(), model.Panels.Count(DelegateCache.CountedFilter ?? (DelegateCache.CountedFilter = DelegateCache.Instance.IsCounted)), count(Resources.Strings.Bns()), count(Resources.Strings.BnM()), count(Resources.Strings.Bpb()), count(Resources.Strings.BnT()), model.Panels.Count(DelegateCache.SolidFilter ?? (DelegateCache.SolidFilter = DelegateCache.Instance.IsSolid)), model.Panels.Count(DelegateCache.VoidFilter ?? (DelegateCache.VoidFilter = DelegateCache.Instance.IsVoid)), model.Anchors.Count);
        }

        /// <summary>
        /// Holds the delegates used by the lambdas above. Each static field is filled on first use
        /// with a method of the shared, stateless Instance and then reused on later calls.
        /// </summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();

            public static Func<double, double> SnapFunc;

            public static Func<double[], double[]> CloneFunc;

            public static Func<PathSegment, bool> DegenerateFilter;

            public static Func<double[], double[], double[], double> OrientationFunc;

            public static Func<double, double> AngleNormalizer;

            public static Func<SectorConfig, bool> OutlineFilter;

            public static Func<SeriesConfig, bool> DimensionFilter;

            public static Func<Shape, IEnumerable<Vector3>> ShapePointsFunc;

            public static Func<Vector3, double> MinXFunc;

            public static Func<Vector3, double> MinYFunc;

            public static Func<Vector3, double> MinZFunc;

            public static Func<Vector3, double> MaxXFunc;

            public static Func<Vector3, double> MaxYFunc;

            public static Func<Vector3, double> MaxZFunc;

            public static Func<KeyValuePair<string, string>, bool> SizeKeyFilter;

            public static Func<KeyValuePair<string, string>, string> KeySelector;

            public static Func<KeyValuePair<string, string>, string> ValueSelector;

            public static Func<KeyValuePair<string, string>, bool> FormulaKeyFilter;

            public static Func<KeyValuePair<string, string>, string> FormulaKeySelector;

            public static Func<KeyValuePair<string, string>, string> FormulaValueSelector;

            public static Func<double[], double[]> ClampFunc;

            public static Func<double[], double> RadiusFunc;

            public static Func<List<PathSegment>, List<Segment2>> ToSegmentsFunc;

            public static Func<double[], double> MinCoordinateFunc;

            public static Func<double[], double> MaxCoordinateFunc;

            public static Func<Segment2, bool> ShortSegmentFilter;

            public static Func<List<Segment2>, List<Vector3>> SampleFunc;

            public static Func<Shape, bool> VisibleShapeFilter;

            public static Func<Shape, IEnumerable<Vector3>> ModelPointsFunc;

            public static Func<Vector3, double> BoundsMinXFunc;

            public static Func<Vector3, double> BoundsMinYFunc;

            public static Func<Vector3, double> BoundsMinZFunc;

            public static Func<Vector3, double> BoundsMaxXFunc;

            public static Func<Vector3, double> BoundsMaxYFunc;

            public static Func<Vector3, double> BoundsMaxZFunc;

            public static Func<Panel2, bool> UnlockedFilter;

            public static Func<Panel2, string> CodeSelector;

            public static Func<IGrouping<string, Panel2>, string> GroupKeySelector;

            public static Func<IGrouping<string, Panel2>, int> GroupCountSelector;

            public static Func<Panel2, bool> CountedFilter;

            public static Func<Panel2, bool> SolidFilter;

            public static Func<Panel2, bool> VoidFilter;

            internal double SnapScalar(double value)
            {
                if (Math.Abs(value) < 1e-12) return 0.0;
                if (Math.Abs(value - 1.0) < 1e-12) return 1.0;
                if (Math.Abs(value + 1.0) < 1e-12) return -1.0;
                return value;
            }

            internal double[] CloneVector(double[] vector)
            {
                return (double[])vector.Clone();
            }

            /// <summary>
            /// Straight segments shorter than 1.0 count as degenerate; arcs never do, however
            /// short.
            /// </summary>
            internal bool IsDegenerate(PathSegment segment)
            {
                return ShapeBuilder.Distance(segment.Start, segment.End) < 1.0 && !segment.IsArc;
            }

            /// <summary>
            /// Twice the signed area of triangle a, b, c: positive when c is left of the line from
            /// a to b, negative when it is right, and zero when the points are collinear.
            /// </summary>
            internal double Orientation(double[] a, double[] b, double[] c)
            {
                return (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
            }

            /// <summary>
            /// Wraps an angle into [0, 2π) by whole turns, so -π/2 becomes 3π/2.
            /// </summary>
            internal double NormalizeAngle(double angle)
            {
                while (angle < 0.0) angle += 2.0 * Math.PI;
                while (angle >= 2.0 * Math.PI) angle -= 2.0 * Math.PI;
                return angle;
            }

            internal bool HasOutline(SectorConfig sector)
            {
                return sector.Style != null;
            }

            internal bool HasDimension(SeriesConfig series)
            {
                return series.Appearance != null;
            }

            internal IEnumerable<Vector3> GetShapePoints(Shape shape)
            {
                return shape.Points;
            }

            internal double GetMinX(Vector3 point)
            {
                return point.X;
            }

            internal double GetMinY(Vector3 point)
            {
                return point.Y;
            }

            internal double GetMinZ(Vector3 point)
            {
                return point.Z;
            }

            internal double GetMaxX(Vector3 point)
            {
                return point.X;
            }

            internal double GetMaxY(Vector3 point)
            {
                return point.Y;
            }

            internal double GetMaxZ(Vector3 point)
            {
                return point.Z;
            }

            /// <summary>
            /// Keeps every attribute except the block size keys BNQ and BOk.
            /// </summary>
            internal bool IsNotSizeKey(KeyValuePair<string, string> entry)
            {
                return entry.Key != Resources.Strings.BNQ() && entry.Key != Resources.Strings.BOk();
            }

            internal string GetKey(KeyValuePair<string, string> entry)
            {
                return entry.Key;
            }

            internal string GetValue(KeyValuePair<string, string> entry)
            {
                return entry.Value;
            }

            internal bool IsFormulaKey(KeyValuePair<string, string> entry)
            {
                return entry.Key == Resources.Strings.BVI();
            }

            internal string GetFormulaKey(KeyValuePair<string, string> entry)
            {
                return entry.Key;
            }

            internal string GetFormulaValue(KeyValuePair<string, string> entry)
            {
                return entry.Value;
            }

            /// <summary>
            /// Returns a new array with X clamped to 0 or more and Y kept, so the samples
            /// themselves are not changed.
            /// </summary>
            internal double[] ClampRadial(double[] point)
            {
                return ShapeBuilder.Pt(Math.Max(0.0, point[0]), point[1]);
            }

            internal double VectorLength(double[] point)
            {
                return Math.Sqrt(point[0] * point[0] + point[1] * point[1]);
            }

            /// <summary>
            /// Uses the world XY plane at the origin: 2D coordinates become X and Y, with Z 0.
            /// </summary>
            internal List<Segment2> ToPlanarSegments(List<PathSegment> path)
            {
                return ShapeBuilder.ToSpatial(path, default(Vector3), new Vector3(1.0, 0.0, 0.0), new Vector3(0.0, 1.0, 0.0));
            }

            /// <summary>
            /// Both the min and max selectors read the second coordinate, which BuildRevolve treats
            /// as position along the axis.
            /// </summary>
            internal double GetMinCoordinate(double[] point)
            {
                return point[1];
            }

            internal double GetMaxCoordinate(double[] point)
            {
                return point[1];
            }

            internal bool IsShort(Segment2 segment)
            {
                return segment.Length < 1.0 - 1e-6;
            }

            internal List<Vector3> SampleLoop(List<Segment2> loop)
            {
                return ShapeBuilder.SamplePath(loop, 10.0);
            }

            internal bool IsShown(Shape shape)
            {
                return !shape.IsHidden;
            }

            internal IEnumerable<Vector3> GetModelPoints(Shape shape)
            {
                return shape.Points;
            }

            internal double GetBoundsMinX(Vector3 point)
            {
                return point.X;
            }

            internal double GetBoundsMinY(Vector3 point)
            {
                return point.Y;
            }

            internal double GetBoundsMinZ(Vector3 point)
            {
                return point.Z;
            }

            internal double GetBoundsMaxX(Vector3 point)
            {
                return point.X;
            }

            internal double GetBoundsMaxY(Vector3 point)
            {
                return point.Y;
            }

            internal double GetBoundsMaxZ(Vector3 point)
            {
                return point.Z;
            }

            internal bool IsUnlocked(Panel2 panel)
            {
                return !panel.IsLocked;
            }

            internal string GetCode(Panel2 panel)
            {
                return panel.Code;
            }

            internal string GetGroupKey(IGrouping<string, Panel2> group)
            {
                return group.Key;
            }

            internal int GetGroupCount(IGrouping<string, Panel2> group)
            {
                return group.Count();
            }

            /// <summary>
            /// Same test as IsUnlocked; DescribeModel uses this one for the total and the other for
            /// the per-code counts.
            /// </summary>
            internal bool IsCounted(Panel2 panel)
            {
                return !panel.IsLocked;
            }

            internal bool IsSolid(Panel2 panel)
            {
                return !panel.IsLocked && !panel.IsVoid;
            }

            internal bool IsVoid(Panel2 panel)
            {
                return !panel.IsLocked && panel.IsVoid;
            }
        }

        /// <summary>
        /// Holds the frame for ToSpatial's Select; each call maps one PathSegment into a Segment2.
        /// </summary>
        private sealed class PointMapper
        {
            public Vector3 Origin;

            public Vector3 AxisX;

            public Vector3 AxisY;

            internal Segment2 ToSpatialEdge(PathSegment path)
            {
                var segment = new Segment2
                {
                    HasVia = path.IsArc,
                    From = Origin + AxisX * path.Start[0] + AxisY * path.Start[1],
                    To = Origin + AxisX * path.End[0] + AxisY * path.End[1]
                };
                // Straight segments get a default Via; readers use HasVia to tell arcs from lines.
                segment.Via = !path.IsArc ? default : Origin + AxisX * path.Center[0] + AxisY * path.Center[1];
                return segment;
            }
        }

        /// <summary>
        /// Holds the sector being copied so BuildCopies can find a different sector whose Key
        /// equals its Style.Title, ignoring case; it is only used when Style is set.
        /// </summary>
        private sealed class NameMatcher
        {
            public SectorConfig Target;

            internal bool IsOtherNamed(SectorConfig sector)
            {
                return !ReferenceEquals(sector, Target) && string.Equals(sector.Key, Target.Style.Title, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Axis holds the centre point of the rotation and Direction the unit direction of the axis
        /// line; Angle is in radians.
        /// </summary>
        private sealed class AxisRotator
        {
            public Vector3 Axis;

            public Vector3 Direction;

            public double Angle;

            public Func<Vector3, Vector3> RotateVector;

            public Func<Segment2, Segment2> RotateLoop;

            internal Vector3 RotatePoint(Vector3 point)
            {
                return ShapeBuilder.RotateAround(point, Axis, Direction, Angle);
            }

            internal Segment2 RotateEdge(Segment2 segment)
            {
                return new Segment2
                {
                    HasVia = segment.HasVia,
                    From = RotateVector(segment.From),
                    To = RotateVector(segment.To),
                    Via = RotateVector(segment.Via),
                };
            }

            internal List<Segment2> RotateEdges(List<Segment2> loop)
            {
                return loop.Select(RotateLoop).ToList();
            }
        }

        /// <summary>
        /// Rotates by AngleA about X, then AngleB about Y, then AngleC about Z, each right-handed,
        /// with angles in radians. midY and midZ hold the vector after the first step, and pitchX
        /// and pitchZ after the second.
        /// </summary>
        private sealed class EulerRotation
        {
            public double AngleA;

            public double AngleB;

            public double AngleC;

            internal Vector3 RotateByEuler(Vector3 vector)
            {
                double midY = vector.Y * Math.Cos(AngleA) - vector.Z * Math.Sin(AngleA);
                double midZ = vector.Y * Math.Sin(AngleA) + vector.Z * Math.Cos(AngleA);
                double x = vector.X;

                double cosA = Math.Cos(AngleB);
                double sinA = Math.Sin(AngleB);
                double pitchX = x * cosA + midZ * sinA;
                double pitchZ = -x * sinA + midZ * cosA;

                double vertX = pitchX;
                double cosB = Math.Cos(AngleC);
                double sinB = Math.Sin(AngleC);
                return new Vector3(
                    vertX * cosB - midY * sinB,
                    vertX * sinB + midY * cosB,
                    pitchZ);
            }
        }

        private sealed class ColoredItem
        {
            public Panel2 Item;

            public byte Red;

            public byte Green;

            public byte Blue;

            /// <summary>
            /// Voids become hidden shapes and locked panels selected ones; ComputeBounds uses the
            /// hidden flag to ignore voids.
            /// </summary>
            internal Shape BuildColoredItem(List<Vector3> points, List<List<Vector3>> holes)
            {
                return new Shape
                {
                    Points = points,
                    Paths = holes,
                    ColorR = Red,
                    ColorG = Green,
                    ColorB = Blue,
                    IsHidden = Item.IsVoid,
                    IsSelected = Item.IsLocked,
                    Title = Item.Tag,
                    Caption = Item.Label,
                };
            }
        }

        private sealed class NameFilter
        {
            public string ExpectedName;

            internal bool MatchName(SectorConfig sector)
            {
                return sector.Key == ExpectedName;
            }
        }

        /// <summary>
        /// Offset is the extrusion vector. TranslatePoint and TranslateVector compute the same sum,
        /// and the latter is cached in TranslateCache for whole lists.
        /// </summary>
        private sealed class Translator
        {
            public Vector3 Offset;

            public Func<Vector3, Vector3> TranslateCache;

            internal Vector3 TranslatePoint(Vector3 point)
            {
                return point + Offset;
            }

            internal List<Vector3> TranslatePoints(List<Vector3> points)
            {
                return points.Select(TranslateCache ?? (TranslateCache = new Func<Vector3, Vector3>(TranslateVector))).ToList();
            }

            internal Vector3 TranslateVector(Vector3 point)
            {
                return point + Offset;
            }
        }

        private sealed class ArcSampler
        {
            public Vector3 ArcCenter;

            public Vector3 ArcNormal;

            public List<Vector3> ArcPoints;

            public Func<Vector3, double, Vector3> ArcStep;

            public double SweepAngle;

            public int SweepSteps;

            public ColoredItem ArcItem;

            /// <summary>
            /// Distance from point to the axis line through ArcCenter along ArcNormal, with
            /// ArcNormal taken as unit length; BuildPaths uses the largest such distance to pick
            /// the step size.
            /// </summary>
            internal double DistanceToAxis(Vector3 point)
            {
                Vector3 from = point - ArcCenter;
                return (from - ArcNormal * from.Dot(ArcNormal)).Magnitude;
            }

            /// <summary>
            /// Splits the point into a part along the axis and a radial part, then turns the radial
            /// part by angle in the plane at right angles to ArcNormal, right-handed. binormal has
            /// the same length as radial, so a point 5 from the axis stays 5 from it at every
            /// angle.
            /// </summary>
            internal Vector3 RotatePointAroundAxis(Vector3 point, double angle)
            {
                Vector3 relative = point - ArcCenter;
                Vector3 along = ArcNormal * relative.Dot(ArcNormal);
                Vector3 radial = relative - along;
                Vector3 binormal = ArcNormal.Cross(radial);
                return ArcCenter + along + radial * Math.Cos(angle) + binormal * Math.Sin(angle);
            }

            /// <summary>
            /// Ring index 0 lies at the start angle Width, and index SweepSteps lies at Width +
            /// SweepAngle, which equals Height.
            /// </summary>
            internal List<Vector3> SampleStep(int index)
            {
                var step = new ArcStepPoint
                {
                    Sampler = this,
                    StepIndex = index
                };
                return ArcPoints.Select(step.SamplePoint).ToList();
            }
        }

        private sealed class ArcStepPoint
        {
            public int StepIndex;

            public ArcSampler Sampler;

            internal Vector3 SamplePoint(Vector3 point)
            {
                return Sampler.ArcStep(point, Sampler.ArcItem.Item.Width + Sampler.SweepAngle * StepIndex / Sampler.SweepSteps);
            }
        }

        /// <summary>
        /// Mutable state shared between the sweep loop in BuildPaths and each OffsetPoint: the
        /// sampled path, the panel normal and the index of the current path point.
        /// </summary>
        private sealed class ProfileSweep
        {
            public List<Vector3> ProfilePointList;

            public Vector3 SweepNormal;

            public int PointIndex;
        }

        private sealed class OffsetPoint
        {
            public Vector3 OffsetDirection;

            public ProfileSweep Profile;

            /// <summary>
            /// Places a 2D section point at the current path point, with X going sideways along
            /// OffsetDirection and Y along the panel normal.
            /// </summary>
            internal Vector3 OffsetPointAt(double[] point)
            {
                return Profile.ProfilePointList[Profile.PointIndex] + OffsetDirection * point[0] + Profile.SweepNormal * point[1];
            }
        }

        private sealed class CountLookup
        {
            public Dictionary<string, int> Counts;

            /// <summary>
            /// A code with no unlocked panel returns 0 instead of failing the lookup.
            /// </summary>
            internal int GetCount(string code)
            {
                int count;
                if (!Counts.TryGetValue(code, out count))
                {
                    return 0;
                }
                return count;
            }
        }

        /// <summary>
        /// Samples an axis-aligned ellipse at 16 angles 22.5° apart, with index 0 at the +X end;
        /// BuildContour wraps indices with % 16 before asking.
        /// </summary>
        private sealed class CircleGenerator
        {
            public double CenterX;

            public double RadiusX;

            public double CenterY;

            public double RadiusY;

            public Func<int, double[]> PointCache;

            internal double[] CirclePoint(int index)
            {
                return ShapeBuilder.Pt(CenterX + RadiusX * Math.Cos(2.0 * Math.PI * index / 16.0),
                         CenterY + RadiusY * Math.Sin(2.0 * Math.PI * index / 16.0));
            }
        }

        /// <summary>
        /// Shared cache of the Tessellate delegate, filled by whichever of ValidateContours or the
        /// Bpb branch of BuildFeature runs first.
        /// </summary>
        private static class PathConverter
        {
            public static Func<List<PathSegment>, List<double[]>> ConvertPath;
        }
    }
}
