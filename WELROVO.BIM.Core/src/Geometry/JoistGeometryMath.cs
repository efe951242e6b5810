using System;
using System.Collections.Generic;

namespace WELROVO.BIM.Core.Geometry;

/// <summary>
/// Pure math for parametric joist geometry.
/// </summary>
public static class JoistGeometryMath
{
  /// <summary>
  /// Oriented bounding box of a joist from its node set by PCA: 3x3 scatter matrix of the centered
  /// points, eigen-decomposed by Jacobi rotations, eigenvectors sorted by descending |eigenvalue|
  /// (length, then width, then depth) and Gram-Schmidt-orthonormalized so the axes form a proper
  /// right-handed frame (det = +1) even when the raw covariance isn't exactly orthogonal. Center and
  /// half-extents are derived from the min/max of the points projected onto the final axes, so every input
  /// point always lies inside the returned box. Pure math, no WELROVO/IFC types.
  /// </summary>
  public static OrientedBox ComputePcaOrientedBox(IReadOnlyList<Vec3> points)
  {
    // An empty set gives a zero-size box at the origin on the world axes.
    if (points == null) throw new ArgumentNullException(nameof(points));
    if (points.Count == 0) return new OrientedBox(Vec3.Zero, Vec3.BasisX, Vec3.BasisY, Vec3.BasisZ, 0, 0, 0);

    double sx = 0, sy = 0, sz = 0;
    foreach (Vec3 p in points) { sx += p.X; sy += p.Y; sz += p.Z; }
    double n = points.Count;
    var mean = new Vec3(sx / n, sy / n, sz / n);

    // Only the six distinct entries are accumulated because the scatter matrix is symmetric.
    double c00 = 0, c11 = 0, c22 = 0, c01 = 0, c02 = 0, c12 = 0;
    foreach (Vec3 p in points)
    {
      double dx = p.X - mean.X, dy = p.Y - mean.Y, dz = p.Z - mean.Z;
      c00 += dx * dx; c11 += dy * dy; c22 += dz * dz;
      c01 += dx * dy; c02 += dx * dz; c12 += dy * dz;
    }

    JacobiEigen(new[,] { { c00, c01, c02 }, { c01, c11, c12 }, { c02, c12, c22 } }, out double[] eigValues, out double[,] eigVectors);

    var order = new[] { 0, 1, 2 };
    // Sorts indices, not values, so eigenvalues and eigenvector columns stay paired.
    Array.Sort(order, (a, b) => Math.Abs(eigValues[b]).CompareTo(Math.Abs(eigValues[a])));

    Vec3 Col(int col)
    {
      var v = new Vec3(eigVectors[0, col], eigVectors[1, col], eigVectors[2, col]);
      // A degenerate column falls back to the X axis so later normalization never divides by zero.
      return v.IsZeroLength(1e-9) ? Vec3.BasisX : v.Normalize();
    }

    Vec3 u = Col(order[0]);
    Vec3 v2 = Col(order[1]);
    // Removes the component along u, making the second axis exactly orthogonal to the first.
    Vec3 w = v2 - v2.Dot(u) * u;
    v2 = w.IsZeroLength(1e-9) ? PerpendicularTo(u) : w.Normalize();

    // The third axis is taken from the cross product rather than the third eigenvector, which
    // keeps the frame right-handed.
    Vec3 t = u.Cross(v2);
    t = t.IsZeroLength(1e-9) ? PerpendicularTo(u) : t.Normalize();

    // Extents come from projections, not eigenvalues, so every input point lies inside the box.
    double minU = double.PositiveInfinity, maxU = double.NegativeInfinity;
    double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
    double minT = double.PositiveInfinity, maxT = double.NegativeInfinity;
    foreach (Vec3 p in points)
    {
      Vec3 d = p - mean;
      double pu = d.Dot(u), pv = d.Dot(v2), pt = d.Dot(t);
      if (pu < minU) minU = pu;
      if (pu > maxU) maxU = pu;
      if (pv < minV) minV = pv;
      if (pv > maxV) maxV = pv;
      if (pt < minT) minT = pt;
      if (pt > maxT) maxT = pt;
    }

    // The box center is the midpoint of the projected ranges, which differs from the mean for
    // lopsided point sets. Example: projections from -1 to 3 give a center offset of 1 along that
    // axis.
    double centerU = 0.5 * (minU + maxU), centerV = 0.5 * (minV + maxV), centerT = 0.5 * (minT + maxT);
    Vec3 center = mean + centerU * u + centerV * v2 + centerT * t;

    return new OrientedBox(center, u, v2, t,
      0.5 * (maxU - minU), 0.5 * (maxV - minV), 0.5 * (maxT - minT));
  }

  internal static Vec3 PerpendicularTo(Vec3 v)
  {
    // The helper must not be near-parallel to v or the cross product would vanish; Z is switched
    // to X once |cos| reaches 0.9.
    Vec3 helper = Math.Abs(v.Dot(Vec3.BasisZ)) < 0.9 ? Vec3.BasisZ : Vec3.BasisX;
    return v.Cross(helper).Normalize();
  }

  private static void JacobiEigen(double[,] m, out double[] values, out double[,] vectors)
  {
    var a = (double[,])m.Clone();
    vectors = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

    // Fifty sweeps is a hard cap; if it is reached the values are returned unconverged.
    for (int iter = 0; iter < 50; iter++)
    {
      // Stops once the off-diagonal sum drops below 1e-12, meaning the matrix is effectively
      // diagonal.
      if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-12) break;

      for (int p = 0; p < 2; p++)
      {
        for (int q = p + 1; q < 3; q++)
        {
          double apq = a[p, q];
          if (Math.Abs(apq) < 1e-12) continue;

          double app = a[p, p], aqq = a[q, q];
          double theta = (aqq - app) / (2 * apq);
          // Choosing the smaller root of the tangent equation keeps the rotation angle at or below
          // 45 degrees, which keeps the update numerically stable.
          double tt = theta >= 0
            ? 1.0 / (theta + Math.Sqrt(1 + theta * theta))
            : 1.0 / (theta - Math.Sqrt(1 + theta * theta));
          double c = 1.0 / Math.Sqrt(1 + tt * tt);
          double s = tt * c;

          // The diagonal is updated in closed form and the pivot zeroed directly instead of
          // recomputing the rotated entries.
          a[p, p] = app - tt * apq;
          a[q, q] = aqq + tt * apq;
          a[p, q] = 0;
          a[q, p] = 0;

          for (int i = 0; i < 3; i++)
          {
            if (i == p || i == q) continue;
            double aip = a[i, p], aiq = a[i, q];
            a[i, p] = c * aip - s * aiq;
            // Mirroring each write keeps the working matrix symmetric.
            a[p, i] = a[i, p];
            a[i, q] = s * aip + c * aiq;
            a[q, i] = a[i, q];
          }

          for (int i = 0; i < 3; i++)
          {
            double vip = vectors[i, p], viq = vectors[i, q];
            // Accumulating the rotations leaves the eigenvectors in the columns of vectors, in the
            // same order as values.
            vectors[i, p] = c * vip - s * viq;
            vectors[i, q] = s * vip + c * viq;
          }
        }
      }
    }

    values = new[] { a[0, 0], a[1, 1], a[2, 2] };
  }
}
