/*
 * Tests SiteWeldedTubeConnectionBuilder, which turns site-welded tube-to-tube definitions into
 * custom Revit connections between a tube column and a member cut onto its top. It also tests the
 * builder's weld resolution from an attribute group and FramingHelper's lookup of frame elements
 * by IFC GUID. Members get compressed IFC GUIDs from the expanded GUIDs the JSON names, and the
 * frame map from FramingHelper feeds both the service and the builder.
 */
using Autodesk.Revit.DB;
using WELROVO.BIM.Revit.Helpers;
using WELROVO.BIM.Revit.Services;
using Xunit;

namespace WELROVO.BIM.Tests.Revit;

[Collection("Revit")]
public class SiteWeldedTubeConnectionTests
{
    /// <summary>
    /// Column and member GUIDs in expanded form; both connection keys join this same pair.
    /// </summary>
    private const string ColumnGuid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    private const string MemberGuid = "6f0f0731-66d6-4712-b800-bf1526b656e6";
    private const string WeldedKey = "8b1a9953-c461-4296-a827-abf8c47804d7";
    private const string PlateKey = "2c1b3f8e-52aa-4f0b-9a7e-0d6c1f0b9e11";

    /// <summary>
    /// Two connections on one pair: the welded one with the welds group (Weld2 off, Weld1Size 8.0),
    /// and a Base Plate one whose type is never added to the document.
    /// </summary>
    private static readonly string Json = $$"""
        {
          'cx_definitions': {
            'bct': { 'cx_name': { 'value': 'Site welded Tube to Tube', 'type': 'string' },
                     'cx_framing_condition_category': { 'value': 'Tube to tube', 'type': 'string' } },
            'plate': { 'cx_name': { 'value': 'Base Plate', 'type': 'string' } }
          },
          'cx_attribute_groups': {
            'welds': { 'connection_parameters': {
              'Weld2': { 'value': false, 'type': 'boolean' }, 'Weld1Size': { 'value': 8.0, 'type': 'double' } } }
          },
          'connections': {
            '{{WeldedKey}}': { 'primary_member_guid': '{{ColumnGuid}}', 'secondary_member_guid': '{{MemberGuid}}',
                               'cx_definition_id_hash': 'bct', 'cx_attribute_group_id_hash': 'welds', 'cx_status': 'Kept' },
            '{{PlateKey}}': { 'primary_member_guid': '{{ColumnGuid}}', 'secondary_member_guid': '{{MemberGuid}}',
                              'cx_definition_id_hash': 'plate', 'cx_status': 'Unverified' }
          }
        }
        """;

    [Fact]
    public void The_builder_joins_the_tube_column_and_the_member_cut_onto_its_top()
    {
        var doc = new Document();
        doc.AddConnectionType("Site welded Tube to Tube", isCustom: true);
        var column = RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5);
        // The member starts 0.4 ft along X from the column axis, at the column top of 10 ft.
        var member = RevitModel.AddBeam(doc, new XYZ(0.4, 0, 10), new XYZ(10, 0, 10));
        RevitModel.SetIfcGuid(column, GuidHelper.CompressGuid(ColumnGuid));
        RevitModel.SetIfcGuid(member, GuidHelper.CompressGuid(MemberGuid));
        var dataSet = RevitModel.DataSet(Json);
        var frames = FramingHelper.GetFrameElementsByIfcGuid(doc);

        // As ConnectionHandler does: the service first (it skips these, but adds the status parameters), then the builder.
        Assert.Empty(new ConnectionsService(doc).CreateSteelConnections(dataSet, frames));
        var connections = new SiteWeldedTubeConnectionBuilder(doc).CreateConnections(dataSet, frames);

        // Only the welded key comes back; the plate connection on the same pair yields nothing
        // from the builder.
        var (key, handler) = Assert.Single(connections);
        Assert.Equal(WeldedKey, key);
        Assert.True(handler.IsCustom());
        Assert.Equal(new[] { column.Id, member.Id }, handler.GetConnectedElementIds());
        // The handler's IFC GUID is the connection key, compressed.
        Assert.Equal(GuidHelper.CompressGuid(WeldedKey), RevitModel.IfcGuid(handler));
        Assert.Equal("Kept", handler.get_Parameter(SharedParameterHelper.GetParameterGuidByName("ObneTix_Status"))!.AsString());
        // Tube to tube comes from cx_framing_condition_category of the bct definition.
        Assert.Equal("Tube to tube", handler.get_Parameter(SharedParameterHelper.GetParameterGuidByName("ObneTix_FramingCondition"))!.AsString());
    }

    [Fact]
    public void Weld_1_faces_the_member_on_the_column_top_and_the_attribute_group_sets_toggles_and_sizes()
    {
        var doc = new Document();
        // No connection type is added, since weld resolution works from the two elements and the
        // parameters alone.
        var column = RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5);
        var member = RevitModel.AddBeam(doc, new XYZ(0.4, 0, 10), new XYZ(10, 0, 10));
        var parameters = RevitModel.DataSet(Json).CxAttributeGroups!["welds"].ConnectionParameters!;

        var welds = SiteWeldedTubeConnectionBuilder.ResolveWelds(SiteWeldedTubeConnectionBuilder.BuildTubeCutInput(column, member), parameters);

        // Weld2 false turns off the second weld; the rest stay on.
        Assert.Equal(new[] { true, false, true, true }, welds.Select(w => w.Enabled));
        // Weld1Size 8 sets the first weld, and the others keep 6.
        Assert.Equal(new[] { 8d, 6d, 6d, 6d }, welds.Select(w => w.SizeMm));
        // Weld 1 faces +X, the way the member leaves the column.
        Assert.Equal(1, welds[0].Edge.OutwardNormalPlan.X, 6);
        // Half of a 0.5 ft (152.4 mm) tube, less its 15.24 mm corner radius, on the top at 10 ft.
        Assert.Equal(76.2, welds[0].Edge.Start.X, 6);
        Assert.Equal(76.2 - 15.24, welds[0].Edge.Start.Y, 6);
        // Output is in millimetres: 10 ft × 304.8 gives 3048 for the column top.
        Assert.All(welds.SelectMany(w => new[] { w.Edge.Start.Z, w.Edge.End.Z }), z => Assert.Equal(3048, z, 6));
    }

    [Fact]
    public void Frame_elements_are_found_by_compressed_and_by_lower_or_upper_case_expanded_ifc_guid()
    {
        var doc = new Document();
        var column = RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5);
        RevitModel.AddBeam(doc, new XYZ(0, 0, 10), new XYZ(10, 0, 10)); // no IFC GUID yet
        RevitModel.SetIfcGuid(column, GuidHelper.CompressGuid(ColumnGuid));

        var frames = FramingHelper.GetFrameElementsByIfcGuid(doc);

        // One column sits under three keys; the beam without an IFC GUID adds none.
        Assert.Equal(3, frames.Count);
        Assert.All(new[] { GuidHelper.CompressGuid(ColumnGuid), ColumnGuid, ColumnGuid.ToUpperInvariant() },
            key => Assert.Equal(column.Id, frames[key]));
    }
}
