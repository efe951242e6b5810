/*
 * Checks how JoistGeometryTyper groups joist solids by shape and gives each instance a placement,
 * and how JoistPayloadMapper writes the result out. Every joist is built from one irregular
 * six-point solid that is left in place, moved and turned, or stretched along X. Equal shapes must
 * therefore share a type and the stretched one must not. The placement test rebuilds world points
 * from a type's canonical vertices to prove that type plus placement gives back the instance.
 */
using Newtonsoft.Json.Linq;
using WELROVO.BIM.Core.Geometry;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Core.Utility;
using Xunit;

namespace WELROVO.BIM.Tests.Core;

public class JoistTypingTests
{
    // An irregular point set, so every principal axis has a clear third moment and sign.
    private static readonly Vec3[] Shape =
    {
        new(0, 0, 0), new(10, 0, 0), new(0, 1, 0), new(0, 0, 0.5), new(2, 0.3, 0.2), new(7, 0.1, 0.4)
    };

    private static readonly FacetedFace[] Faces =
    {
        new(new[] { 0, 1, 2 }, Array.Empty<IReadOnlyList<int>>()),
        new(new[] { 0, 3, 4, 5 }, new IReadOnlyList<int>[] { new[] { 1, 2 } })
    };

    /// <summary>
    /// Stretch scales X before place runs, which changes the shape; place alone only moves the
    /// solid.
    /// </summary>
    private static JoistInstanceInput Joist(string guid, Func<Vec3, Vec3> place, double stretch = 1) =>
        new(guid, "Joist", "K12", new FacetedSolid(Shape.Select(p => place(new Vec3(p.X * stretch, p.Y, p.Z))).ToList(), Faces));

    [Fact]
    public void Same_geometry_elsewhere_shares_a_type_and_the_placement_rebuilds_the_instance()
    {
        // Moved, and turned a quarter about Z: (x, y) -> (-y, x).
        Func<Vec3, Vec3> moved = p => new Vec3(-p.Y + 50, p.X - 20, p.Z + 3);
        // A and B differ only by a move and a quarter turn, and C by a 1.5 stretch, so the types
        // come out as t0, t0, t1.
        var inputs = new[] { Joist("A", p => p), Joist("B", moved), Joist("C", p => p, stretch: 1.5) };

        var result = JoistGeometryTyper.Cluster(inputs);

        Assert.Equal(new[] { "t0", "t0", "t1" }, result.Instances.Select(i => i.TypeId));
        Assert.Equal(2, result.Types.Count);
        Assert.StartsWith("sha256:", result.Types[0].Signature);

        var placement = result.Instances[1].Placement;
        var canonical = result.Types[0].CanonicalSolid.Vertices;
        for (var i = 0; i < Shape.Length; i++)
        {
            // A world point is the origin plus each canonical coordinate times its axis; for B
            // this must land on moved(Shape[i]) within 1e-6.
            var rebuilt = placement.Origin + canonical[i].X * placement.XAxis + canonical[i].Y * placement.YAxis + canonical[i].Z * placement.ZAxis;
            Assert.True((rebuilt - moved(Shape[i])).Length < 1e-6);
        }
        // A triple product of 1 shows the placement axes form a right-handed frame, not a mirrored
        // one.
        Assert.True(Math.Abs(placement.XAxis.Cross(placement.YAxis).Dot(placement.ZAxis) - 1) < 1e-9);
    }

    [Fact]
    public void Export_dataset_carries_types_and_instances_in_the_schema_names()
    {
        // B is A shifted 5 along Y, so one geometry type is expected for both.
        var typing = JoistGeometryTyper.Cluster(new[] { Joist("A", p => p), Joist("B", p => p + new Vec3(0, 5, 0)) });

        var json = JObject.Parse(JsonUtility.Serialize(JoistPayloadMapper.BuildDataSet("revit", typing)));

        Assert.Equal("2.0.0", (string?)json["schema_version"]);
        Assert.Equal("mm", (string?)json["units"]);
        Assert.Single((JArray)json["geometry_types"]!);
        Assert.Equal(6, ((JArray)json["geometry_types"]![0]!["brep"]!["vertices"]!).Count);
        // The second face's single hole, vertices 1 and 2, must come through under brep faces as
        // holes.
        Assert.Equal(new[] { 1, 2 }, json["geometry_types"]![0]!["brep"]!["faces"]![1]!["holes"]![0]!.ToObject<int[]>());
        Assert.Equal(new[] { "A", "B" }, json["joists"]!.Select(j => (string?)j["ifc_guid"]));
        Assert.Equal("t0", (string?)json["joists"]![1]!["type_id"]);
        Assert.NotNull(json["joists"]![1]!["placement"]!["z_axis"]!["z"]);
    }

    [Fact]
    public void Oriented_box_of_no_points_is_an_empty_box_on_the_world_axes()
    {
        // Zero points give a zero center, world X as the first axis and zero extent, instead of an
        // error.
        var box = JoistGeometryMath.ComputePcaOrientedBox(Array.Empty<Vec3>());

        Assert.Equal(Vec3.Zero, box.Center);
        Assert.Equal(Vec3.BasisX, box.AxisU);
        Assert.Equal(0, box.ExtentU);
        Assert.Throws<ArgumentNullException>(() => JoistGeometryTyper.Cluster(null!));
    }
}
