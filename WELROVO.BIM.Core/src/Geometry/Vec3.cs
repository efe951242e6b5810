using System;

namespace WELROVO.BIM.Core.Geometry;

/// <summary>
/// Immutable 3D vector in metre space. Pure math, no Revit or IFC types.
/// </summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
  public static Vec3 Zero => new(0, 0, 0);
  public static Vec3 BasisX => new(1, 0, 0);
  public static Vec3 BasisY => new(0, 1, 0);
  public static Vec3 BasisZ => new(0, 0, 1);

  public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

  public double Dot(Vec3 other) => X * other.X + Y * other.Y + Z * other.Z;

  public Vec3 Cross(Vec3 other) =>
    new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

  public bool IsZeroLength(double tolerance = 1e-12) => Length <= tolerance;

  /// <summary>
  /// Unit vector in the same direction; a zero-length vector is returned unchanged rather than as NaN.
  /// </summary>
  public Vec3 Normalize()
  {
    double length = Length;
    return length <= 0 ? this : new Vec3(X / length, Y / length, Z / length);
  }

  public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
  public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
  public static Vec3 operator *(double s, Vec3 a) => a * s;
}
