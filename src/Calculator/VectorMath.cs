/*
 * Provides geometry on three-element double arrays used as 3D vectors, plus millimetre-to-foot and
 * degree-to-radian conversions and bearing parsing. Every vector operation reads indexes 0 to 2
 * and returns a new array. Normalize is the shared building block: it turns a near-zero vector
 * into the zero vector, and that result flows into Advance, AxisAngle, RotateAroundAxis and
 * IsWithinCone. AxisAngle produces an axis and angle of the kind that RotateAroundAxis,
 * RotatePoint and ComputeArcPoints consume.
 */
using System;
using System.Globalization;

namespace Calculator
{
    internal static class VectorMath
    {
        /// <summary>
        /// Exactly 304.8 mm per international foot, so 1000 mm converts to about 3.2808 ft.
        /// </summary>
        public const double MillimetersPerFoot = 304.8;

        public const double Epsilon = 1e-9;

        public static double MillimetersToFeet(double value)
        {
            return value / MillimetersPerFoot;
        }

        public static double FeetToMillimeters(double value)
        {
            return value * MillimetersPerFoot;
        }

        public static double[] Create(double x, double y, double z)
        {
            return new double[] { x, y, z };
        }

        public static double[] Add(double[] left, double[] right)
        {
            return new double[] { left[0] + right[0], left[1] + right[1], left[2] + right[2] };
        }

        public static double[] Subtract(double[] left, double[] right)
        {
            return new double[] { left[0] - right[0], left[1] - right[1], left[2] - right[2] };
        }

        public static double[] Scale(double[] vector, double factor)
        {
            return new double[] { vector[0] * factor, vector[1] * factor, vector[2] * factor };
        }

        public static double Dot(double[] left, double[] right)
        {
            return left[0] * right[0] + left[1] * right[1] + left[2] * right[2];
        }

        public static double[] Cross(double[] left, double[] right)
        {
            return new double[]
            {
                left[1] * right[2] - left[2] * right[1],
                left[2] * right[0] - left[0] * right[2],
                left[0] * right[1] - left[1] * right[0]
            };
        }

        public static double Magnitude(double[] vector)
        {
            return Math.Sqrt(Dot(vector, vector));
        }

        public static double Distance(double[] first, double[] second)
        {
            return Magnitude(Subtract(first, second));
        }

        public static double[] Normalize(double[] vector)
        {
            double length = Magnitude(vector);
            // A vector shorter than Epsilon becomes a new zero vector instead of being divided by
            // a tiny length, so callers get (0,0,0) rather than huge or NaN components.
            return length < Epsilon ? new double[3] : Scale(vector, 1.0 / length);
        }

        public static double[] Advance(double[] point, double[] direction, double length)
        {
            // A zero direction normalizes to zero, so the result is just a copy of point; a
            // negative length moves against the direction.
            return Add(point, Scale(Normalize(direction), length));
        }

        /// <summary>
        /// Checks every pair by brute force and returns the indexes of the nearest pair as {first,
        /// second}, or {-1, -1} when a list is empty, every point is disabled or no groups match.
        /// Enabled flags filter each side on its own, while groups are compared only when both
        /// group lists are given.
        /// </summary>
        public static int[] FindClosestPair(
            System.Collections.Generic.IList<double[]> firstPoints,
            System.Collections.Generic.IList<double[]> secondPoints,
            System.Collections.Generic.IList<bool> firstEnabled = null,
            System.Collections.Generic.IList<bool> secondEnabled = null,
            System.Collections.Generic.IList<int> firstGroups = null,
            System.Collections.Generic.IList<int> secondGroups = null)
        {
            int bestFirst = -1;
            int bestSecond = -1;
            double bestDistance = double.MaxValue;

            for (int i = 0; i < firstPoints.Count; i++)
            {
                if (firstEnabled != null && !firstEnabled[i])
                    continue;

                for (int j = 0; j < secondPoints.Count; j++)
                {
                    if (secondEnabled != null && !secondEnabled[j])
                        continue;

                    if (firstGroups != null && secondGroups != null && firstGroups[i] != secondGroups[j])
                        continue;

                    double distance = Distance(firstPoints[i], secondPoints[j]);
                    // The 1e-12 margin demands a strict improvement, so among equal distances the
                    // first pair in loop order wins: if (0,1) and (1,0) are both 2.0 apart, (0,1)
                    // is returned.
                    if (distance < bestDistance - 1e-12)
                    {
                        bestDistance = distance;
                        bestFirst = i;
                        bestSecond = j;
                    }
                }
            }

            return new int[] { bestFirst, bestSecond };
        }

        /// <summary>
        /// Finds the axis and angle that turn the direction of to onto the reverse of from. For
        /// from (1,0,0) and to (0,1,0), the target is (-1,0,0) and the cross product is (0,0,1),
        /// with sine 1 and cosine 0, so the axis is (0,0,1) and the angle is π/2.
        /// </summary>
        public static void AxisAngle(
            double[] from,
            double[] to,
            double[] preferredAxis,
            out double[] axis,
            out double angle)
        {
            double[] target = Scale(Normalize(from), -1.0);
            double[] direction = Normalize(to);

            double cos = Math.Max(-1.0, Math.Min(1.0, Dot(direction, target)));
            double[] cross = Cross(direction, target);
            double sin = Magnitude(cross);

            // Parallel or opposite directions leave the cross product too small to define an axis.
            // When they are already aligned, the angle is zero and the z axis is an arbitrary
            // placeholder; when they are opposite, a half turn about any perpendicular axis works.
            if (sin < 1e-9)
            {
                if (cos > 0)
                {
                    axis = Create(0, 0, 1);
                    angle = 0;
                    return;
                }

                // The preferred axis is projected onto the plane perpendicular to direction. If
                // that leaves almost nothing, because the axis was zero or parallel to direction,
                // x is used instead, or y when direction lies mostly along x.
                double[] reference = preferredAxis != null ? Normalize(preferredAxis) : Create(0, 0, 1);
                double[] perpendicular = Subtract(reference, Scale(direction, Dot(reference, direction)));

                if (Magnitude(perpendicular) < 1e-6)
                {
                    double[] fallback = Math.Abs(direction[0]) < 0.9 ? Create(1, 0, 0) : Create(0, 1, 0);
                    perpendicular = Subtract(fallback, Scale(direction, Dot(fallback, direction)));
                }

                axis = Normalize(perpendicular);
                angle = Math.PI;
                return;
            }

            axis = Scale(cross, 1.0 / sin);
            angle = Math.Atan2(sin, cos);
        }

        public static double[] RotateAroundAxis(
            double[] vector,
            double[] axis,
            double angle)
        {
            axis = Normalize(axis);

            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            // Rotação de Rodrigues: v·cosθ + (k×v)·sinθ + k·(k·v)·(1−cosθ)
            return Add(
                Add(Scale(vector, cos), Scale(Cross(axis, vector), sin)),
                Scale(axis, Dot(axis, vector) * (1.0 - cos)));
        }

        public static double[] RotatePoint(
            double[] point,
            double[] center,
            double[] axis,
            double angle)
        {
            return Add(center, RotateAroundAxis(Subtract(point, center), axis, angle));
        }

        public static double[] Difference(double[] left, double[] right)
        {
            return Subtract(left, right);
        }

        public static double DegreesToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        /// <summary>Normaliza um ângulo em graus para o intervalo (-180, 180].</summary>
        public static double NormalizeDegrees(double degrees)
        {
            // C# % keeps the sign of the dividend: 540 gives 180, which stays; -180 gives -180,
            // which becomes 180; -450 gives -90.
            double result = degrees % 360.0;

            if (result <= -180.0)
            {
                result += 360.0;
            }
            else if (result > 180.0)
            {
                result -= 360.0;
            }

            // Snaps results within 1e-12 of zero, including the -0.0 that -360 produces, to plain
            // 0.0.
            if (Math.Abs(result) < 1e-12)
            {
                result = 0.0;
            }

            return result;
        }

        /// <summary>Interpreta um valor de ângulo escrito (graus, com ponto ou vírgula, opcionalmente com negativo).</summary>
        public static bool TryParseBearing(string text, out double value)
        {
            value = 0.0;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Three resource-defined substrings are replaced first, then every comma becomes a
            // dot, so "12,5" parses as 12.5, while "1,234.5" turns into "1.234.5" and fails.
            string cleaned = text.Trim()
                .Replace(Resources.Strings.SH(), Resources.Strings.q())
                .Replace(Resources.Strings.aeV(), Resources.Strings.q())
                .Replace(Resources.Strings.es(), Resources.Strings.q())
                .Replace(',', '.');

            if (!double.TryParse(
                cleaned,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
            {
                return false;
            }

            // The invariant culture also parses "NaN" and "Infinity", so those are rejected here
            // along with anything beyond ten full turns; in this case value keeps the parsed
            // number even though false is returned.
            if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 3600.0)
            {
                return false;
            }

            return true;
        }

        /// <summary>Indica se dois pontos estão dentro da distância dada e se as suas direções são opostas dentro do ângulo dado (em graus).</summary>
        public static bool IsWithinCone(double[] firstPoint, double[] firstDirection, double[] secondPoint, double[] secondDirection, double maxDistance, double maxAngleDegrees)
        {
            if (Distance(firstPoint, secondPoint) > maxDistance)
            {
                return false;
            }

            // Unit directions count as opposite when their dot product is at most -cos(maxAngle).
            // With 10 degrees the limit is about -0.985, so exactly opposite directions (-1) pass
            // and perpendicular ones (0) fail. A zero direction gives a dot of 0 and passes only
            // when maxAngle is 90 degrees or more.
            return Dot(Normalize(firstDirection), Normalize(secondDirection)) <= -Math.Cos(DegreesToRadians(maxAngleDegrees));
        }

        /// <summary>Roda o ponto em torno do centro e a direção em torno do eixo, pelo ângulo dado em graus.</summary>
        public static void ComputeArcPoints(
            double[] startPoint,
            double[] startDirection,
            double[] center,
            double[] axis,
            double angleDegrees,
            out double[] endPoint,
            out double[] endDirection)
        {
            // The same angle turns the point about center and the direction about the axis through
            // the origin, since a direction has no position.
            double radians = DegreesToRadians(angleDegrees);
            endPoint = RotatePoint(startPoint, center, axis, radians);
            endDirection = RotateAroundAxis(startDirection, axis, radians);
        }

        public static double RadiansToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }
    }
}
