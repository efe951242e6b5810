using Autodesk.Revit.DB;
using WELROVO.BIM.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELROVO.BIM.Revit.Helpers;

/// <summary>
/// Shared geometry extractor for Revit joist <see cref="FamilyInstance" /> elements.
///
/// This helper extracts the family's solid geometry in WORLD coordinates,
/// classifies the solids into top chords, bottom chords and end seats, and
/// returns:
///
///   1. The placement axis (location line).
///   2. OBB of the bottom-chord bottom faces.
///   3. OBB of the start/end seat bottom faces and their centers.
///   4. Nearest side-face midpoint of each seat box to its joist end point.
///   5. Nearest side-face midpoint of the bottom-chord box to each joist end point.
/// </summary>
public static class JoistGeometryHelper
{
    private static ILogger Log => LogProvider.GetLogger(typeof(JoistGeometryHelper));

    #region Tolerances
    private const double LongChordRatio = 0.90;   // fraction of max-solid length to count as long.
    private const double EndZoneRatio = 0.15;   // fraction of axis length to scan for seat geometry
    private const double SeatZTolFeet = 0.05;  // seats must be at or above top chord level minus this tolerance
    private const double MinSolidVolume = 1e-6;  // skip zero/negative volume solids (open meshes, faces)
    #endregion

    #region Public API

    /// <summary>
    /// Extract world-space joist geometry from a placed joist instance.
    /// Returns <c>null</c> when no usable solid geometry is found.
    /// </summary>
    public static JoistGeometry? Analyze(FamilyInstance joist)
    {
        ArgumentNullException.ThrowIfNull(joist);

        if (joist.Location is not LocationCurve lc || lc.Curve is null)
        {
            Log.Warning("Joist {Id} has no LocationCurve.", joist.Id);
            return null;
        }

        var xs = lc.Curve.GetEndPoint(0);
        var xe = lc.Curve.GetEndPoint(1);
        var axisLen = xs.DistanceTo(xe);
        // Uses the application's short-curve tolerance, which keeps axisDir from being normalized
        // from a near-zero vector.
        if (axisLen < joist.Document.Application.ShortCurveTolerance)
        {
            Log.Warning("Joist {Id} location curve too short.", joist.Id);
            return null;
        }

        // Preserve the oriented placement axis directly.
        var axis = Line.CreateBound(xs, xe);
        var axisDir = (xe - xs).Normalize();

        var solids = CollectSolids(joist).ToList();
        if (solids.Count == 0)
        {
            Log.Warning("Joist {Id} has no solids.", joist.Id);
            return null;
        }

        // Precompute axis projections, centroid heights and horizontal face areas once.
        var features = solids.Select((s, i) => SolidFeatures.Compute(s, i, xs, axisDir)).ToList();

        // 1. Find long chord solids: any solid whose axis-projection length >= 90%
        //    of the max axis-projection length in the instance body.
        var maxLen = features.Max(f => f.AxisLength);
        // The 0.90 ratio lets chords that are slightly shorter than the longest solid (for
        // example, trimmed at the ends) still count. Web members and seats fall below it.
        var longChords = features.Where(f => f.AxisLength >= LongChordRatio * maxLen).ToList();
        if (longChords.Count < 2)
        {
            Log.Warning("Joist {Id}: fewer than 2 long solids; cannot identify chords.", joist.Id);
            return null;
        }

        // 2. Split long chords into top (upper) and bottom (lower) by a Z-median cut.
        var zSplit = Median(longChords.Select(f => f.CentroidZ));
        // The median cut uses a strict ">" for top and "<=" for bottom. If every long solid has
        // the same centroid Z, the top group is empty and Analyze returns null.
        var topChordSolids = longChords.Where(f => f.CentroidZ > zSplit).ToList();
        var bottomChordSolids = longChords.Where(f => f.CentroidZ <= zSplit).ToList();
        if (topChordSolids.Count == 0 || bottomChordSolids.Count == 0)
        {
            Log.Warning("Joist {Id}: top/bottom chord split failed.", joist.Id);
            return null;
        }

        var topChordZ = topChordSolids.Average(f => f.CentroidZ);

        // 3. Identify seat solids: non-top-chord solids that live in the first or last 15% of
        //    the axis AND sit at or above the top chord level. Keep up to two
        //    candidates per end, largest horizontal face area first.
        var endZone = EndZoneRatio * axisLen;
        // Chords are matched by their index in the collected solid list. Index is the position in
        // the list, so it is unique per solid.
        var topChordIds = new HashSet<int>(topChordSolids.Select(t => t.Index));

        // Both ends must yield at least one seat; otherwise no geometry is returned at all.
        var startSeats = FindSeatSolids(features, topChordIds, isStart: true, axisLen, endZone, topChordZ);
        var endSeats = FindSeatSolids(features, topChordIds, isStart: false, axisLen, endZone, topChordZ);
        if (startSeats.Count == 0 || endSeats.Count == 0)
        {
            Log.Warning("Joist {Id}: seat detection failed (start={S}, end={E}).",
                joist.Id, startSeats.Count, endSeats.Count);
            return null;
        }

        // 4. OBB of the bottom-chord-bottom plane: union the bottom-most planar
        //    faces of every bottom-chord solid.
        var bottomFacePoints = CollectDownwardFaceVertices(bottomChordSolids);
        if (bottomFacePoints.Count == 0)
        {
            Log.Warning("Joist {Id}: no downward bottom-chord faces.", joist.Id);
            return null;
        }

        // The box is fitted to triangulated bottom-face vertices, so for flat faces its W extent
        // is close to zero.
        var bottomChordBox = ComputePcaOrientedBox(bottomFacePoints);

        // 5. Seat geometry per end, referenced to the location-curve endpoints.
        var startEnd = BuildEndGeometry(xs, startSeats, bottomChordBox);
        var endEnd = BuildEndGeometry(xe, endSeats, bottomChordBox);
        if (startEnd is null || endEnd is null)
        {
            Log.Warning("Joist {Id}: failed to build end geometry.", joist.Id);
            return null;
        }

        return new JoistGeometry(
            Axis: axis,
            BottomChordBottomBox: bottomChordBox,
            Start: startEnd,
            End: endEnd);
    }

    private static JoistEndGeometry? BuildEndGeometry(
        XYZ endpoint,
        IReadOnlyList<SolidFeatures> seats,
        OrientedBoundingBox bottomChordBox
        )
    {
        var seatBottomPoints = CollectDownwardFaceVertices(seats);
        if (seatBottomPoints.Count == 0)
            return null;

        var seatBox = ComputePcaOrientedBox(seatBottomPoints);

        // The seat reference is the side of the seat box facing the location-curve endpoint, not
        // the seat center.
        var seatBoxNearestEdgeMidpoint = NearestPlanarEdgeMidpoint(seatBox, endpoint);
        var bottomChordNearestEdgeMidpoint = NearestPlanarEdgeMidpoint(bottomChordBox, endpoint);

        return new JoistEndGeometry(
            JoistEndpoint: endpoint,
            SeatBottomBox: seatBox,
            SeatBoxCenter: seatBox.Center,
            SeatBoxNearestEdgeMidpoint: seatBoxNearestEdgeMidpoint,
            BottomChordNearestEdgeMidpoint: bottomChordNearestEdgeMidpoint);
    }
    #endregion

    #region Geometry helpers

    /// <summary>
    /// Walk the geometry of <paramref name="instance" /> recursively, yielding every non-empty solid.
    /// Handles nested <see cref="GeometryInstance" /> graphs.
    /// </summary>
    private static IEnumerable<Solid> CollectSolids(FamilyInstance instance)
    {
        var opts = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            ComputeReferences = false,
            IncludeNonVisibleObjects = false
        };
        var geom = instance.get_Geometry(opts);
        if (geom is null)
            yield break;
        foreach (var go in WalkGeometry(geom))
            yield return go;
    }

    private static IEnumerable<Solid> WalkGeometry(GeometryElement geom)
    {
        foreach (var obj in geom)
        {
            switch (obj)
            {
                case Solid solid:
                    // Skips zero-volume solids (faces, open shells) that family geometry can
                    // contain. They would otherwise distort the length and area measures.
                    if (solid.Volume > MinSolidVolume)
                        yield return solid;
                    break;
                case GeometryInstance gi:
                    // GetInstanceGeometry returns nested family geometry already transformed to
                    // model coordinates, so every solid is in world space.
                    foreach (var inner in WalkGeometry(gi.GetInstanceGeometry()))
                        yield return inner;
                    break;
            }
        }
    }

    /// <summary>
    /// Find up to two seat solids near one end of the axis: non-top-chord solids
    /// whose centroid lies at or above the top chord level (within tolerance),
    /// ordered by horizontal face area.
    /// </summary>
    private static IReadOnlyList<SolidFeatures> FindSeatSolids(
        IReadOnlyList<SolidFeatures> all,
        HashSet<int> topChordIds,
        bool isStart,
        double axisLength,
        double endZone,
        double topChordZ)
    {
        var candidates = all
            .Where(f => !topChordIds.Contains(f.Index))
            .Where(f =>
            {
                var nearEnd = isStart
                    ? f.AxisMin < endZone
                    : f.AxisMax > axisLength - endZone;
                if (!nearEnd) return false;
                // Seats count only if their centroid is no more than 0.05 ft below the averaged
                // top chord centroid Z. Anything lower is treated as part of the web.
                return f.CentroidZ >= topChordZ - SeatZTolFeet;
            })
            .OrderByDescending(f => f.HorizontalArea)
            .ToList();

        // Returns zero, one or two solids. Two covers a seat built from a pair of pieces, whose
        // bottom faces are merged into one box.
        return candidates.Take(2).ToList();
    }

    /// <summary>
    /// Collect all triangulated vertices of the bottom-most downward-pointing
    /// planar face of each of <paramref name="solids" />, in world coordinates.
    /// </summary>
    private static List<XYZ> CollectDownwardFaceVertices(IEnumerable<SolidFeatures> solids)
    {
        var pts = new List<XYZ>();
        foreach (var f in solids)
        {
            // Solids with no downward planar face are skipped silently. Only when every solid is
            // skipped does the caller see an empty list.
            var bottom = FindBottomFace(f.Solid);
            if (bottom is null)
                continue;
            var mesh = bottom.Triangulate();
            if (mesh is null)
                continue;
            for (var i = 0; i < mesh.Vertices.Count; i++)
                pts.Add(mesh.Vertices[i]);
        }
        return pts;
    }

    /// <summary>Find the lowest planar face of a solid whose normal points downward.</summary>
    private static PlanarFace? FindBottomFace(Solid solid)
    {
        PlanarFace? best = null;
        var bestZ = double.PositiveInfinity;
        foreach (Face f in solid.Faces)
        {
            if (f is not PlanarFace pf) continue;
            // Accepts a normal tilted up to about 60 degrees from straight down (Z < -0.5). Sloped
            // bottoms therefore still count.
            if (pf.FaceNormal.Z >= -0.5) continue;
            // Faces are ranked by their Origin Z. On a sloped face this is one point of the face,
            // not its lowest point.
            var faceZ = pf.Origin.Z;
            if (faceZ < bestZ)
            {
                bestZ = faceZ;
                best = pf;
            }
        }
        return best;
    }

    #endregion

    #region Oriented box

    /// <summary>
    /// Fit an oriented bounding box to <paramref name="points" /> via PCA.
    /// Uses the first covariance eigenvector as the primary axis, with a
    /// deterministic secondary axis derived from the remaining axes.
    /// </summary>
    public static OrientedBoundingBox ComputePcaOrientedBox(IReadOnlyList<XYZ> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        // With no points the box is degenerate: the world axes, centered at the origin, with zero
        // extents.
        if (points.Count == 0)
            return new OrientedBoundingBox(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, 0, 0, 0);

        var cx = 0d; var cy = 0d; var cz = 0d;
        foreach (var p in points) { cx += p.X; cy += p.Y; cz += p.Z; }
        double n = points.Count;
        var mean = new XYZ(cx / n, cy / n, cz / n);

        // Scatter matrix
        double sxx = 0, syy = 0, szz = 0, sxy = 0, sxz = 0, syz = 0;
        foreach (var p in points)
        {
            var dx = p.X - mean.X;
            var dy = p.Y - mean.Y;
            var dz = p.Z - mean.Z;
            sxx += dx * dx; syy += dy * dy; szz += dz * dz;
            sxy += dx * dy; sxz += dx * dz; syz += dy * dz;
        }

        JacobiEigen(new[,] { { sxx, sxy, sxz }, { sxy, syy, syz }, { sxz, syz, szz } },
            out var eigValues, out var eigVectors);

        // Sort eigenvectors by descending eigenvalue.
        int[] idx = { 0, 1, 2 };
        // Sorts by absolute eigenvalue. A scatter matrix has no true negative eigenvalues, so this
        // only keeps tiny negative round-off from changing the order.
        Array.Sort(idx, (a, b) => Math.Abs(eigValues[b]).CompareTo(Math.Abs(eigValues[a])));

        XYZ ColToVec(int col)
        {
            var v = new XYZ(eigVectors[0, col], eigVectors[1, col], eigVectors[2, col]);
            // A zero column falls back to BasisX. The Gram-Schmidt step below then still yields an
            // orthonormal frame.
            return v.IsZeroLength() ? XYZ.BasisX : v.Normalize();
        }

        var u = ColToVec(idx[0]);
        var v = ColToVec(idx[1]);
        // Re-orthogonalize v against u (Gram-Schmidt) for numerical safety.
        var vPrime = v - v.DotProduct(u) * u;
        // If v ends up parallel to u (both fell back to BasisX, or the points lie on a line), a
        // perpendicular is built from Z or X instead. This keeps u, v and w orthonormal.
        v = vPrime.IsZeroLength() ? PerpendicularTo(u) : vPrime.Normalize();
        var w = u.CrossProduct(v);
        w = w.IsZeroLength() ? PerpendicularTo(u) : w.Normalize();

        double uMin = double.PositiveInfinity, uMax = double.NegativeInfinity;
        double vMin = double.PositiveInfinity, vMax = double.NegativeInfinity;
        double wMin = double.PositiveInfinity, wMax = double.NegativeInfinity;

        foreach (var p in points)
        {
            var d = p - mean;
            var pu = d.DotProduct(u);
            var pv = d.DotProduct(v);
            var pw = d.DotProduct(w);
            if (pu < uMin) uMin = pu; if (pu > uMax) uMax = pu;
            if (pv < vMin) vMin = pv; if (pv > vMax) vMax = pv;
            if (pw < wMin) wMin = pw; if (pw > wMax) wMax = pw;
        }

        // The extents are measured from the mean, so the box center is shifted to the midpoint of
        // each min/max range. For example, u values from -1 to 3 put the center 1 along u and give
        // ExtentU 2.
        var centerLocal = 0.5 * (uMin + uMax) * u + 0.5 * (vMin + vMax) * v + 0.5 * (wMin + wMax) * w;
        var center = mean + centerLocal;
        return new OrientedBoundingBox(
            Center: center,
            AxisU: u,
            AxisV: v,
            AxisW: w,
            ExtentU: 0.5 * (uMax - uMin),
            ExtentV: 0.5 * (vMax - vMin),
            ExtentW: 0.5 * (wMax - wMin));
    }

    private static XYZ PerpendicularTo(XYZ v)
    {
        // BasisZ is used unless v is nearly vertical (|cos| >= 0.9). Crossing with a nearly
        // parallel trial vector would give a near-zero result that normalizes badly.
        var trial = Math.Abs(v.DotProduct(XYZ.BasisZ)) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
        return v.CrossProduct(trial).Normalize();
    }

    /// <summary>
    /// Symmetric 3x3 Jacobi eigendecomposition. <paramref name="m"/> must be symmetric.
    /// Eigenvalues are returned in <paramref name="values"/>, eigenvectors in the columns of <paramref name="vectors"/>.
    /// </summary>
    private static void JacobiEigen(double[,] m, out double[] values, out double[,] vectors)
    {
        double[,] a = (double[,])m.Clone();
        vectors = new double[,]
        {
            { 1, 0, 0 },
            { 0, 1, 0 },
            { 0, 0, 1 },
        };

        const int maxIter = 50;
        for (var iter = 0; iter < maxIter; iter++)
        {
            // Sum of off-diagonal magnitudes.
            var off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
            // Stops once all three off-diagonal entries together are below 1e-12. If that never
            // happens, the loop ends after 50 sweeps and returns whatever diagonal it has reached.
            if (off < 1e-12)
                break;

            for (var p = 0; p < 2; p++)
            {
                for (var q = p + 1; q < 3; q++)
                {
                    var apq = a[p, q];
                    if (Math.Abs(apq) < 1e-12)
                        continue;

                    var app = a[p, p];
                    var aqq = a[q, q];
                    var theta = (aqq - app) / (2 * apq);
                    // Picks the smaller-magnitude root of t^2 + 2*theta*t - 1 = 0, so the rotation
                    // angle stays at most 45 degrees. For example, theta = 0 gives t = 1 (a
                    // 45-degree turn), and theta = 3 gives t of about 0.162.
                    var t = theta >= 0
                        ? 1.0 / (theta + Math.Sqrt(1 + theta * theta))
                        : 1.0 / (theta - Math.Sqrt(1 + theta * theta));
                    var c = 1.0 / Math.Sqrt(1 + t * t);
                    var s = t * c;

                    // This is the closed-form update of the two diagonal entries, using a[p, q]
                    // read before it is cleared. It makes the result exact for this pair without
                    // rebuilding the rotated matrix.
                    a[p, p] = app - t * apq;
                    a[q, q] = aqq + t * apq;
                    a[p, q] = 0;
                    a[q, p] = 0;

                    // Only the third row and column change under a rotation in the p-q plane, so r
                    // == p and r == q are skipped. Writing the mirror entry each time keeps the
                    // matrix symmetric for the next pair.
                    for (var rIdx = 0; rIdx < 3; rIdx++)
                    {
                        if (rIdx == p || rIdx == q) continue;
                        var arP = a[rIdx, p];
                        var arQ = a[rIdx, q];
                        a[rIdx, p] = c * arP - s * arQ;
                        a[p, rIdx] = a[rIdx, p];
                        a[rIdx, q] = s * arP + c * arQ;
                        a[q, rIdx] = a[rIdx, q];
                    }

                    // Each rotation is folded into the columns of vectors, so on exit column k is
                    // the eigenvector for values[k].
                    for (var rIdx = 0; rIdx < 3; rIdx++)
                    {
                        var vp = vectors[rIdx, p];
                        var vq = vectors[rIdx, q];
                        vectors[rIdx, p] = c * vp - s * vq;
                        vectors[rIdx, q] = s * vp + c * vq;
                    }
                }
            }
        }

        values = new[] { a[0, 0], a[1, 1], a[2, 2] };
    }
    #endregion

    #region Seat reference point

    /// <summary>
    /// Given an OBB and a target point, return the center of whichever of the
    /// four side faces (along ±U and ±V) lies closest to the target.
    /// </summary>
    /// <param name="box">The OBB.</param>
    /// <param name="target">The joist endpoint.</param>
    /// <returns>Nearest side-face midpoint.</returns>
    public static Autodesk.Revit.DB.XYZ NearestPlanarEdgeMidpoint(OrientedBoundingBox box, Autodesk.Revit.DB.XYZ target)
    {
        ArgumentNullException.ThrowIfNull(box);
        ArgumentNullException.ThrowIfNull(target);

        // Only the four faces along ±U and ±V are tested. Each point is the face center, which
        // also lies at mid-height because the box is centered in W.
        var midpoints = new Autodesk.Revit.DB.XYZ[]
        {
            box.Center + (box.ExtentU * box.AxisU),
            box.Center - (box.ExtentU * box.AxisU),
            box.Center + (box.ExtentV * box.AxisV),
            box.Center - (box.ExtentV * box.AxisV),
        };

        var best = midpoints[0];
        var bestDist = best.DistanceTo(target);
        for (var i = 1; i < midpoints.Length; i++)
        {
            var d = midpoints[i].DistanceTo(target);
            if (d < bestDist)
            {
                bestDist = d;
                best = midpoints[i];
            }
        }

        return best;

    }

    #endregion

    #region Small internals

    private sealed class SolidFeatures
    {
        public required int Index { get; init; }
        public required Solid Solid { get; init; }
        public required double AxisMin { get; init; }
        public required double AxisMax { get; init; }
        public required double CentroidZ { get; init; }
        public required double HorizontalArea { get; init; }

        public double AxisLength => AxisMax - AxisMin;

        public static SolidFeatures Compute(Solid solid, int index, XYZ axisOrigin, XYZ axisDir)
        {
            var amin = double.PositiveInfinity;
            var amax = double.NegativeInfinity;
            foreach (Edge edge in solid.Edges)
            {
                var curve = edge.AsCurve();
                var p0 = curve.GetEndPoint(0);
                var p1 = curve.GetEndPoint(1);
                // Positions are distances along axisDir measured from the start point xs. They can
                // be negative, or exceed axisLen, when geometry overhangs the location line.
                var a0 = (p0 - axisOrigin).DotProduct(axisDir);
                var a1 = (p1 - axisOrigin).DotProduct(axisDir);
                if (a0 < amin) amin = a0;
                if (a0 > amax) amax = a0;
                if (a1 < amin) amin = a1;
                if (a1 > amax) amax = a1;
            }

            XYZ centroid;
            // If the centroid cannot be computed, it falls back to the origin, so CentroidZ
            // becomes 0. Such a solid can then land on the wrong side of the chord split or the
            // seat height test.
            try { centroid = solid.ComputeCentroid(); }
            catch { centroid = XYZ.Zero; }

            // Horizontal-face area (surrogate for seat recognition).
            double horizArea = 0;
            foreach (Face f in solid.Faces)
            {
                if (f is not PlanarFace pf) continue;
                var n = pf.FaceNormal;
                // Counts faces within about 60 degrees of horizontal, on both top and bottom
                // sides. A flat plate therefore counts roughly twice its plan area.
                if (Math.Abs(n.Z) > 0.5)
                    horizArea += pf.Area;
            }

            return new SolidFeatures
            {
                Index = index,
                Solid = solid,
                AxisMin = amin,
                AxisMax = amax,
                CentroidZ = centroid.Z,
                HorizontalArea = horizArea,
            };
        }
    }

    /// <summary>Return the simple median of <paramref name="values" />.</summary>
    private static double Median(IEnumerable<double> values)
    {
        var ordered = values.OrderBy(v => v).ToList();
        // An empty input returns 0, but Analyze only calls this with at least two values.
        if (ordered.Count == 0) return 0;
        int m = ordered.Count / 2;
        // For an even count this is the mean of the two middle values. For example, chord Z values
        // 1, 2, 8, 9 give 5.
        return ordered.Count % 2 == 0
            ? 0.5 * (ordered[m - 1] + ordered[m])
            : ordered[m];
    }

    #endregion

    #region Returned record

    /// <summary>
    /// An oriented bounding box described by a world-space center plus three
    /// orthonormal axes and a half-extent along each axis.
    /// </summary>
    public sealed record OrientedBoundingBox(
        XYZ Center,
        XYZ AxisU,
        XYZ AxisV,
        XYZ AxisW,
        double ExtentU,
        double ExtentV,
        double ExtentW);

    /// <summary>
    /// High-level world-space geometry for a single joist end.
    /// </summary>
    public sealed record JoistEndGeometry(
        XYZ JoistEndpoint,
        OrientedBoundingBox SeatBottomBox,
        XYZ SeatBoxCenter,
        XYZ SeatBoxNearestEdgeMidpoint,
        XYZ BottomChordNearestEdgeMidpoint
        );

    /// <summary>
    /// High-level world-space description of a joist assembly.
    /// </summary>
    public sealed record JoistGeometry(
        Line Axis,
        OrientedBoundingBox BottomChordBottomBox,
        JoistEndGeometry Start,
        JoistEndGeometry End);

    #endregion
}
