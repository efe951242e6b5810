/*
 * Tests WeldEdgeMath.ComputeWeldEdges on a 400 mm square tube in millimetres: which face gets weld
 * 1, the clockwise order, edge ends at the corner radius, projection onto a sloped cut, and
 * rejection of bad input.
 */
using WELROVO.BIM.Core.Geometry;
using WELROVO.BIM.Revit.Geometry;
using Xunit;

namespace WELROVO.BIM.Tests.Revit;

public class WeldEdgeMathTests
{
    /// <summary>A 400 mm square tube on the Z axis, corner radius 20, cut level at 3000 mm unless told.</summary>
    private static TubeCutInput Tube(Vec3 beamStart, Vec3 beamDirection, Vec3? cutNormal = null) => new()
    {
        ColumnAxisPoint = new Vec3(0, 0, 3000),
        ColumnAxisDirection = Vec3.BasisZ,
        SectionWidth = 400,
        SectionHeight = 400,
        OuterCornerRadius = 20,
        BeamStartPoint = beamStart,
        BeamDirection = beamDirection,
        CutPlanePoint = new Vec3(0, 0, 3000),
        CutPlaneNormal = cutNormal ?? Vec3.BasisZ
    };

    [Fact]
    public void Weld_1_is_the_face_the_member_leaves_from_and_the_rest_follow_clockwise()
    {
        var edges = WeldEdgeMath.ComputeWeldEdges(Tube(new Vec3(500, 0, 3000), Vec3.BasisX));

        Assert.Equal(new[] { 1, 2, 3, 4 }, edges.Select(e => e.WeldNumber));
        // From (500, 0) along +X, the member leaves the +X face; the others follow clockwise seen
        // from above: -Y, -X, +Y.
        Assert.Equal(new[] { Vec3.BasisX, -Vec3.BasisY, -Vec3.BasisX, Vec3.BasisY }, edges.Select(e => Round(e.OutwardNormalPlan)));
        // The straight part of the +X face stops where the corner radius starts.
        Assert.Equal(new Vec3(200, 180, 3000), Round(edges[0].Start));
        // Half width 200 less radius 20 gives ±180 in Y, and the edge runs from +Y to -Y.
        Assert.Equal(new Vec3(200, -180, 3000), Round(edges[0].End));
    }

    [Fact]
    public void A_member_meeting_a_face_from_behind_starts_the_welds_one_face_counter_clockwise()
    {
        // Nearest to the -X face, but heading away from it at about 153 degrees to its normal.
        var edges = WeldEdgeMath.ComputeWeldEdges(Tube(new Vec3(-500, 0, 3000), new Vec3(1, 0.5, 0)));

        // (1, 0.5) normalized is about (0.894, 0.447); against the -X normal the cosine is -0.894,
        // about 153°. Weld 1 moves one face back to -Y, and -X becomes weld 2.
        Assert.Equal(-Vec3.BasisY, Round(edges[0].OutwardNormalPlan));
        Assert.Equal(-Vec3.BasisX, Round(edges[1].OutwardNormalPlan));
    }

    [Fact]
    public void Weld_corners_are_projected_along_the_column_axis_onto_the_sloped_cut()
    {
        var slope = Math.PI / 6;
        // A 30° cut rising toward +X: the plane holds z = 3000 + x·tan 30°, so a corner at x 200
        // sits about 115.5 mm higher.
        var normal = new Vec3(-Math.Sin(slope), 0, Math.Cos(slope));

        var edges = WeldEdgeMath.ComputeWeldEdges(Tube(new Vec3(500, 0, 3000), Vec3.BasisX, normal));

        foreach (var corner in edges.SelectMany(e => new[] { e.Start, e.End }))
        {
            Assert.Equal(0, (corner - new Vec3(0, 0, 3000)).Dot(normal), 6);
            Assert.Equal(3000 + corner.X * Math.Tan(slope), corner.Z, 6);
        }
        Assert.Equal(200, edges[0].Start.X, 6);
        Assert.Equal(180, edges[0].Start.Y, 6);
    }

    [Fact]
    public void A_leaning_column_or_a_cut_along_the_axis_is_rejected()
    {
        var leaning = Tube(new Vec3(500, 0, 3000), Vec3.BasisX);
        leaning.ColumnAxisDirection = new Vec3(0.1, 0, 1).Normalize();
        Assert.Throws<ArgumentException>(() => WeldEdgeMath.ComputeWeldEdges(leaning));

        // A cut normal of +X is perpendicular to the Z axis, so the cut plane contains the axis.
        Assert.Throws<ArgumentException>(() => WeldEdgeMath.ComputeWeldEdges(Tube(new Vec3(500, 0, 3000), Vec3.BasisX, Vec3.BasisX)));
    }

    /// <summary>
    /// Rounding to 6 places clears float noise before exact comparison, and adding 0.0 turns -0.0
    /// into 0.0.
    /// </summary>
    private static Vec3 Round(Vec3 v) => new(Math.Round(v.X, 6) + 0.0, Math.Round(v.Y, 6) + 0.0, Math.Round(v.Z, 6) + 0.0);
}
