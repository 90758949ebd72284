/*
 * Mutable 3D vector of doubles with addition, subtraction, scaling, dot and cross products,
 * length, a normalization that falls back on near-zero input, array conversion and
 * culture-independent text.
 */
namespace Charting
{

#region Namespaces

using System;
using System.Globalization;

#endregion // Namespaces

  struct Vector3
  {
    public double X;
    public double Y;
    public double Z;

    public Vector3(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator *(Vector3 vector, double factor) => new(vector.X * factor, vector.Y * factor, vector.Z * factor);

    public double Dot(Vector3 other) => X * other.X + Y * other.Y + Z * other.Z;

    /// <summary>
    /// Right-handed: (1, 0, 0) crossed with (0, 1, 0) gives 0*0-0*1, 0*0-1*0, 1*1-0*0 = (0, 0, 1).
    /// </summary>
    public Vector3 Cross(Vector3 other) => new(
      Y * other.Z - Z * other.Y,
      Z * other.X - X * other.Z,
      X * other.Y - Y * other.X);

    public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Vector3 Normalized
    {
      get
      {
        double length = Magnitude;
        // Below 1e-12 it returns (0, 0, 1) instead of dividing by a near-zero length, so the zero
        // vector never yields NaN components.
        return length < 1e-12 ? new Vector3(0, 0, 1) : new Vector3(X / length, Y / length, Z / length);
      }
    }

    /// <summary>
    /// Null or fewer than three values give (0, 0, 0), and values past the third are ignored.
    /// </summary>
    public static Vector3 FromArray(double[] values) => values != null && values.Length >= 3 ? new Vector3(values[0], values[1], values[2]) : default;

    /// <summary>
    /// Invariant culture keeps the decimal point fixed whatever the current culture.
    /// </summary>
    public override string ToString() => string.Format(CultureInfo.InvariantCulture,
      Resources.Strings.Buy(), X, Y, Z);
  }
}
