/*
 * Tests JoistGeometryHelper.Analyze on the joist that RevitModel.AddJoist builds, and
 * JoistToColumnTopRevitConnection.CreateConnection, which joins joists resting on a tube column
 * top into one custom connection. The model is placed at Origin, away from the world origin, so
 * expected points include that offset.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Revit.CustomConnections;
using WELROVO.BIM.Revit.Helpers;
using Xunit;

namespace WELROVO.BIM.Tests.Revit;

[Collection("Revit")]
public class JoistConnectionTests
{
    private static readonly XYZ Origin = new(100, 50, 0);

    [Fact]
    public void Analyze_finds_the_chords_and_the_seats_of_a_placed_joist()
    {
        var joist = RevitModel.AddJoist(new Document(), Origin);

        var geometry = JoistGeometryHelper.Analyze(joist);

        Assert.NotNull(geometry);
        AssertNear(Origin + new XYZ(0, 0, 10), geometry.Axis.GetEndPoint(0));
        // The bottom chord box runs from 1 to 19 ft, so its center is at 10 and ExtentU, half its
        // length, is 9; Z 8 is its bottom face.
        AssertNear(Origin + new XYZ(10, 0, 8), geometry.BottomChordBottomBox.Center);
        Assert.Equal(9, geometry.BottomChordBottomBox.ExtentU, 6);
        // The start seat spans 0 to 1.5 ft, so its center is at 0.75 with Z 9.8 its underside; its
        // edge nearest the joist end lies at 0.
        AssertNear(Origin + new XYZ(0.75, 0, 9.8), geometry.Start.SeatBoxCenter);
        AssertNear(Origin + new XYZ(0, 0, 9.8), geometry.Start.SeatBoxNearestEdgeMidpoint);
        AssertNear(Origin + new XYZ(1, 0, 8), geometry.Start.BottomChordNearestEdgeMidpoint);
        AssertNear(Origin + new XYZ(20, 0, 9.8), geometry.End.SeatBoxNearestEdgeMidpoint);
    }

    [Fact]
    public void Analyze_gives_nothing_for_a_joist_without_seats()
    {
        Assert.Null(JoistGeometryHelper.Analyze(RevitModel.AddJoist(new Document(), Origin, withSeats: false)));
    }

    [Fact]
    public void Joists_on_one_column_top_share_one_custom_connection_up_to_its_cap()
    {
        var doc = new Document();
        doc.AddConnectionType("JCT_Custom", isCustom: true);
        // A height of 9.8 puts the column top level with the seat undersides.
        var column = RevitModel.AddTubeColumn(doc, Origin, 9.8, 1);
        var first = RevitModel.AddJoist(doc, Origin);
        var second = RevitModel.AddJoist(doc, Origin + new XYZ(0, 3, 0));
        var third = RevitModel.AddJoist(doc, Origin + new XYZ(0, -3, 0));
        var parameters = new Dictionary<string, JsonValue>();

        Assert.True(JoistToColumnTopRevitConnection.CreateConnection(doc, first, column, parameters));
        Assert.True(JoistToColumnTopRevitConnection.CreateConnection(doc, second, column, parameters));
        // A joist already in the connection is refused, and the third is refused once two joists
        // share it.
        Assert.False(JoistToColumnTopRevitConnection.CreateConnection(doc, first, column, parameters));
        Assert.False(JoistToColumnTopRevitConnection.CreateConnection(doc, third, column, parameters));

        var handler = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(StructuralConnectionHandler)).Cast<StructuralConnectionHandler>());
        Assert.True(handler.IsCustom());
        // The column comes first, then the joists in the order they were joined.
        Assert.Equal(new[] { column.Id, first.Id, second.Id }, handler.GetConnectedElementIds());
    }

    [Fact]
    public void Without_the_custom_connection_type_nothing_is_left_in_the_model()
    {
        var doc = new Document();
        var column = RevitModel.AddTubeColumn(doc, Origin, 9.8, 1);

        // No JCT_Custom type is in the document, so creation fails and no connection element or
        // type remains.
        Assert.False(JoistToColumnTopRevitConnection.CreateConnection(doc, RevitModel.AddJoist(doc, Origin), column, new()));
        Assert.Empty(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructConnections));
    }

    private static void AssertNear(XYZ expected, XYZ actual) =>
        Assert.True(expected.DistanceTo(actual) < 1e-6, $"expected {expected}, got {actual}");
}
