using WELROVO.BIM.Core.Geometry;

namespace WELROVO.BIM.Revit.Geometry;

public sealed class WeldEdge
{
    /// <summary>
    /// Assigned 1 to 4 in clockwise order from the edge chosen as weld 1.
    /// </summary>
    public int WeldNumber { get; set; } // 1..4
    public Vec3 Start { get; set; }
    public Vec3 End { get; set; }
    public Vec3 OutwardNormalPlan { get; set; } // unit, plan-only
}

/// <summary>
/// Pure geometry: turns a rectangular column profile + its axis + the cut beam's
/// orientation into BCT_MM's four weld edges (E1..E4 in clockwise order, with E1 being
/// the edge most directly facing the cut beam). Knows no Revit API.
/// </summary>
public static class WeldEdgeMath
{
    /// <summary>
    /// Validation limits: the axis may tilt at most one degree from vertical, and the cut plane
    /// must be at least five degrees from parallel to it.
    /// </summary>
    private const double OneDegreeInRadians = Math.PI / 180.0;
    private const double FiveDegreesInRadians = 5.0 * OneDegreeInRadians;
    /// <summary>
    /// A best outward-normal angle above 135 degrees to the beam direction shifts weld 1 one edge
    /// counter-clockwise.
    /// </summary>
    private const double OneThirtyFiveDegreesInRadians = 135.0 * OneDegreeInRadians;
    private const double AngleTolerance = 1e-9;

    /// <summary>Computes the four weld edges, projected vertically onto the cut plane, clockwise.</summary>
    public static IReadOnlyList<WeldEdge> ComputeWeldEdges(TubeCutInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateGeometry(input);

        List<WeldEdge> planEdges = BuildPlanEdgesClockwise(input);
        // Plan edges are rotated so this index becomes weld 1; the modulo wraps, e.g. index 3
        // gives order 3, 0, 1, 2.
        int weld1Index = SelectWeld1Index(planEdges, input);

        var result = new List<WeldEdge>(4);
        for (int offset = 0; offset < 4; offset++)
        {
            WeldEdge planEdge = planEdges[(weld1Index + offset) % planEdges.Count];
            result.Add(new WeldEdge
            {
                WeldNumber = offset + 1,
                Start = ProjectAlongAxisOntoPlane(planEdge.Start, input),
                End = ProjectAlongAxisOntoPlane(planEdge.End, input),
                OutwardNormalPlan = planEdge.OutwardNormalPlan
            });
        }
        return result;
    }

    internal static List<WeldEdge> BuildPlanEdgesClockwise(TubeCutInput input)
    {
        double halfWidth = input.SectionWidth / 2.0;
        double halfHeight = input.SectionHeight / 2.0;
        // Keeps the radius just under the smaller half-side so each straight edge keeps positive
        // length; a 100 x 60 section caps radius just below 30.
        double maxRadius = Math.Max(Math.Min(halfWidth, halfHeight) - AngleTolerance, 0);
        double radius = Math.Clamp(input.OuterCornerRadius, 0, maxRadius);

        double profileRadians = input.ProfileRotation;
        var localX = new Vec3(Math.Cos(profileRadians), Math.Sin(profileRadians), 0);
        var localY = new Vec3(-Math.Sin(profileRadians), Math.Cos(profileRadians), 0);

        // Only X and Y matter here; the Z of plan points is later replaced by projection onto the
        // cut plane.
        Vec3 axisPlanPoint = input.ColumnAxisPoint; // axis assumed near-vertical; plan value equals axis value any height
        Vec3 PlanPoint(double u, double v) => axisPlanPoint + (localX * u) + (localY * v);

        // Clockwise starting at the top-left, seen from outside: top -> right -> bottom -> left.
        var top    = new WeldEdge { Start = PlanPoint(-halfWidth + radius,  halfHeight),  End = PlanPoint(halfWidth - radius,  halfHeight),  OutwardNormalPlan =  localY };
        var right  = new WeldEdge { Start = PlanPoint(halfWidth,  halfHeight - radius),  End = PlanPoint(halfWidth,  -halfHeight + radius), OutwardNormalPlan =  localX };
        var bottom = new WeldEdge { Start = PlanPoint(halfWidth - radius, -halfHeight),  End = PlanPoint(-halfWidth + radius, -halfHeight), OutwardNormalPlan = -localY };
        var left   = new WeldEdge { Start = PlanPoint(-halfWidth, -halfHeight + radius), End = PlanPoint(-halfWidth, halfHeight - radius),  OutwardNormalPlan = -localX };

        return new List<WeldEdge> { top, right, bottom, left };
    }

    internal static int SelectWeld1Index(IReadOnlyList<WeldEdge> planEdges, TubeCutInput input)
    {
        // The connected (cut) beam projects onto plan as a line.
        var beamPlanPoint = new Vec3(input.BeamStartPoint.X, input.BeamStartPoint.Y, 0);
        // A vertical beam direction has no plan component and cannot be normalised meaningfully.
        var beamPlanDirection = new Vec3(input.BeamDirection.X, input.BeamDirection.Y, 0).Normalize();

        // 1) The edge whose plan-segment is nearest the cut beam facing the cut.
        var distances = new double[planEdges.Count];
        for (int i = 0; i < planEdges.Count; i++)
            distances[i] = DistanceToSegmentPlan(beamPlanPoint, planEdges[i].Start, planEdges[i].End);

        double minDistance = distances.Min();
        // Edges within this tolerance of the minimum distance are treated as tied, scaled by
        // section width so units do not matter.
        double nearTolerance = AngleTolerance * input.SectionWidth;

        // 2) Tie-break by which edge's outward normal is closest to -beamDirection (head-on
        //    beats an edge the beam merely passes by). Among equals, the first in the priority
        //    order (E1, E2, E3, E4) wins, since ">" is strict below.
        int bestIndex = -1;
        double bestScore = double.NegativeInfinity;

        for (int i = 0; i < planEdges.Count; i++)
        {
            // Only the nearest edge, or ties, compete on angle; farther edges are skipped
            // regardless of orientation.
            if (distances[i] > minDistance + nearTolerance)
                continue;

            double score = SignedAnglePlan(beamPlanDirection, planEdges[i].OutwardNormalPlan);
            if (score > bestScore)
            {
                bestScore = score;
                bestIndex = i;
            }
        }

        // If no tied edge scores above 135 degrees the nearest-facing edge is kept as weld 1.
        return bestScore > OneThirtyFiveDegreesInRadians + AngleTolerance
            ? (bestIndex - 1 + planEdges.Count) % planEdges.Count // rear/tail suppressed: weld set starts one edge counter-clockwise
            : bestIndex;
    }

    internal static Vec3 ProjectAlongAxisOntoPlane(Vec3 point, TubeCutInput input)
    {
        // Intersection of the axis line through `point` (along the column axis direction)
        // with the printed cut plane.
        double denom = input.ColumnAxisDirection.Dot(input.CutPlaneNormal);
        // ValidateGeometry guarantees the axis-normal dot is at least sin 5 degrees in magnitude,
        // so denom cannot be zero.
        double t = (input.CutPlanePoint - point).Dot(input.CutPlaneNormal) / denom;
        return point + (input.ColumnAxisDirection * t);
    }

    private static void ValidateGeometry(TubeCutInput input)
    {
        var up = new Vec3(0, 0, 1);

        // Absolute value accepts an axis pointing down as well as up.
        if (Math.Abs(input.ColumnAxisDirection.Dot(up)) < Math.Cos(OneDegreeInRadians))
            throw new ArgumentException(
                "Column axis direction must be near-vertical.",
                nameof(input));

        if (Math.Abs(input.ColumnAxisDirection.Dot(input.CutPlaneNormal)) < Math.Sin(FiveDegreesInRadians))
            throw new ArgumentException(
                "Cut plane must not be near-parallel to the column axis.",
                nameof(input));
    }

    private static double SignedAnglePlan(Vec3 from, Vec3 to)
    {
        double cross = (from.X * to.Y) - (from.Y * to.X);
        double dot = (from.X * to.X) + (from.Y * to.Y);
        double angle = Math.Atan2(cross, dot);
        // Maps an exact 180 degree result to -180 so opposite vectors score lowest rather than
        // highest.
        return Math.Abs(angle - Math.PI) < AngleTolerance ? -Math.PI : angle; // 180deg -> -180deg convention
    }

    private static double DistanceToSegmentPlan(Vec3 point, Vec3 segmentStart, Vec3 segmentEnd)
    {
        double dx = segmentEnd.X - segmentStart.X;
        double dy = segmentEnd.Y - segmentStart.Y;
        double lengthSquared = (dx * dx) + (dy * dy);

        // A zero-length edge, as when the radius equals half a side, is measured as a point at its
        // start.
        double t = lengthSquared <= 1e-18
            ? 0
            : Math.Clamp((((point.X - segmentStart.X) * dx) + ((point.Y - segmentStart.Y) * dy)) / lengthSquared, 0, 1);

        double closestX = segmentStart.X + (dx * t);
        double closestY = segmentStart.Y + (dy * t);
        double deltaX = point.X - closestX;
        double deltaY = point.Y - closestY;
        return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
    }
}
