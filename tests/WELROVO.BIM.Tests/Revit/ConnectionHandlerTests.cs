/*
 * Exercises ConnectionHandler against an in-memory Revit Document. Members get compressed IFC
 * GUIDs made from the expanded GUIDs that the connection JSON uses, and a UIApplication is built
 * over the document. Validation, creation, parameter and Advance Steel checks and removal then all
 * run through the handler. Other tests show three more things: a connection touching a single
 * member is not reported as joining a pair, the framing condition parameter gets bound beside an
 * earlier status-only binding, and RevitHelper.GetFrameElements keys frame elements by the shared
 * Guid parameter.
 */
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using WELROVO.BIM.Revit.Handlers;
using WELROVO.BIM.Revit.Helpers;
using WELROVO.BIM.Revit.Services;
using Xunit;

namespace WELROVO.BIM.Tests.Revit;

/// <summary>
/// xUnit runs the tests of one named collection one at a time, so the classes in "Revit" never
/// build their UIApplication concurrently.
/// </summary>
[Collection("Revit")]
public class ConnectionHandlerTests
{
    /// <summary>
    /// Connection keys in lowercase D form; the created handlers are matched back to them by
    /// expanding their IFC GUIDs.
    /// </summary>
    private const string ClipKey = "8b1a9953-c461-4296-a827-abf8c47804d7";
    private const string WeldedKey = "2c1b3f8e-52aa-4f0b-9a7e-0d6c1f0b9e11";
    /// <summary>
    /// Member GUIDs in expanded form, as primary_member_guid and secondary_member_guid hold them;
    /// Member compresses each into an element's IFC GUID parameter so the two can be matched.
    /// </summary>
    private const string ColumnA = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    private const string Beam = "6f0f0731-66d6-4712-b800-bf1526b656e6";
    private const string ColumnB = "0e1529db-3291-4fe5-8921-1d4fe961af72";
    private const string Tube = "046d02c3-7ff5-4f6a-99ca-8a4c60b83e0a";

    /// <summary>
    /// Raw string with $$, so {{name}} interpolates while single braces stay JSON, and single
    /// quotes stand for double ones. The clip connection names a definition and the bolts attribute
    /// group (BoltsDiameter 0.02). The welded one names only a definition, whose cx_name is the
    /// custom connection type added in the test.
    /// </summary>
    private static readonly string Json = $$"""
        {
          'cx_definitions': {
            'clip': { 'cx_name': { 'value': 'Clip angle', 'type': 'string' }, 'cx_framing_condition': { 'value': 'BM_COL', 'type': 'string' } },
            'bct': { 'cx_name': { 'value': 'Site welded Tube to Tube', 'type': 'string' } }
          },
          'cx_attribute_groups': {
            'bolts': { 'connection_parameters': { 'BoltsDiameter': { 'value': 0.02, 'type': 'double' }, 'ChangeSide': { 'value': 1, 'type': 'integer' } } }
          },
          'connections': {
            '{{ClipKey}}': { 'primary_member_guid': '{{ColumnA}}', 'secondary_member_guid': '{{Beam}}',
                             'cx_definition_id_hash': 'clip', 'cx_attribute_group_id_hash': 'bolts', 'cx_status': 'Kept' },
            '{{WeldedKey}}': { 'primary_member_guid': '{{ColumnB}}', 'secondary_member_guid': '{{Tube}}',
                               'cx_definition_id_hash': 'bct', 'cx_status': 'Unverified' }
          }
        }
        """;

    [Fact]
    public async Task A_dataset_validates_applies_and_is_removed_again_through_the_handlers()
    {
        var doc = new Document();
        // Connection types are named exactly as the cx_name values, and the site-welded one is
        // added as custom.
        doc.AddConnectionType("Clip angle");
        doc.AddConnectionType("Site welded Tube to Tube", isCustom: true);
        Member(RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5), ColumnA);
        Member(RevitModel.AddBeam(doc, new XYZ(0, 0, 10), new XYZ(20, 0, 10)), Beam);
        Member(RevitModel.AddTubeColumn(doc, new XYZ(40, 0, 0), 10, 0.5), ColumnB);
        Member(RevitModel.AddBeam(doc, new XYZ(40.4, 0, 10), new XYZ(50, 0, 10)), Tube);
        // The handlers below take no document; constructing a UIApplication over doc, with the
        // instance discarded, is the only link this test gives them.
        _ = new UIApplication(doc);
        var dataSet = RevitModel.DataSet(Json);
        // CreateConnections and RemoveConnections take JSON text, so this copy has real double
        // quotes; the validators take the parsed dataSet instead.
        var rawJson = Json.Replace('\'', '"');
        var handler = new ConnectionHandler();
        // Starts null, so Assert.False also fails if FoundNoElements is never called, not only if
        // it reports true.
        bool? membersMissing = null;

        // Verify reports through the callback; false means every member GUID in the dataset was
        // found among the elements.
        await new SteelElementsHandler { FoundNoElements = missing => membersMissing = missing }.Verify(dataSet);
        Assert.False(membersMissing);
        // Before anything is created, both validators find nothing to report.
        Assert.Empty(await handler.ValidateConnections(dataSet));
        Assert.Empty(await handler.ValidateConnectedMembers(dataSet));

        Assert.True(await handler.CreateConnections(rawJson));

        // ToDictionary throws on a repeated key, so two handlers carrying one IFC GUID would fail
        // here. Expanding with UncompressGuid and ToString gives the D form used by ClipKey and
        // WeldedKey.
        var connections = new FilteredElementCollector(doc).OfClass(typeof(StructuralConnectionHandler)).Cast<StructuralConnectionHandler>()
            .ToDictionary(c => GuidHelper.UncompressGuid(RevitModel.IfcGuid(c)).ToString());
        // Both sides are ordered so the check ignores collector order.
        Assert.Equal(new[] { ClipKey, WeldedKey }.Order(), connections.Keys.Order());
        // The value is the welded connection's cx_status, read from the shared parameter looked up
        // by name.
        Assert.Equal("Unverified", connections[WeldedKey].get_Parameter(SharedParameterHelper.GetParameterGuidByName("ObneTix_Status"))!.AsString());
        // The attribute group went into the connection's Advance Steel object.
        var filer = (UserAutoConstructionObject)ConnectionsService.GetFilerObject(doc, new Reference(connections[ClipKey]));
        // 0.02 is the BoltsDiameter from the bolts group, found under its parameter name on the
        // filer object.
        Assert.Equal(0.02, filer.Items["BoltsDiameter"]);
        // Run again after creation, the same check now returns 2, one for each member pair that
        // already carries a connection.
        Assert.Equal(2, (await handler.ValidateConnectedMembers(dataSet)).Count);

        // RemoveConnections returns how many connections it removed: both keys from the JSON.
        Assert.Equal(2, await handler.RemoveConnections(rawJson));
        // WhereElementIsNotElementType leaves out the connection types, so only placed connections
        // are counted.
        Assert.Empty(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructConnections).WhereElementIsNotElementType());
    }

    [Fact]
    public async Task A_connection_on_one_member_is_passed_over_when_looking_for_already_connected_pairs()
    {
        var doc = new Document();
        var basePlate = doc.AddConnectionType("Base plate");
        var column = RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5);
        Member(column, ColumnA);
        Member(RevitModel.AddBeam(doc, new XYZ(0, 0, 10), new XYZ(20, 0, 10)), Beam);
        // StructuralConnectionHandler.Create changes the document, so it runs inside a started and
        // committed transaction.
        using (var transaction = new Transaction(doc, "Base plate"))
        {
            transaction.Start();
            StructuralConnectionHandler.Create(doc, new List<ElementId> { column.Id }, basePlate.Id);
            transaction.Commit();
        }
        _ = new UIApplication(doc);

        // The base plate joins only the column, so it does not count as a connection between
        // ColumnA and Beam, and nothing is reported.
        Assert.Empty(await new ConnectionHandler().ValidateConnectedMembers(RevitModel.DataSet(Json)));
    }

    [Fact]
    public async Task Status_parameters_bind_the_framing_condition_beside_an_earlier_status_binding_and_reapply_marks_unpredicted_ones()
    {
        var unpredictedKey = "5f1c2e7a-9b3d-4c8e-a1f0-6d2b7c9e0a14";
        // Converted to double quotes here because this text goes straight to CreateConnections.
        // The unpredicted connection has no cx_definition_id_hash, and the clip definition gives
        // its framing condition through cx_framing_condition_category.
        var json = $$"""
            {
              'cx_definitions': {
                'clip': { 'cx_name': { 'value': 'Clip angle', 'type': 'string' }, 'cx_framing_condition_category': { 'value': 'Shear', 'type': 'string' } }
              },
              'cx_attribute_groups': {},
              'connections': {
                '{{ClipKey}}': { 'primary_member_guid': '{{ColumnA}}', 'secondary_member_guid': '{{Beam}}', 'cx_definition_id_hash': 'clip', 'cx_status': 'Kept' },
                '{{unpredictedKey}}': { 'primary_member_guid': '{{ColumnB}}', 'secondary_member_guid': '{{Tube}}', 'cx_status': 'New' }
              }
            }
            """.Replace('\'', '"');
        var doc = new Document();
        doc.AddConnectionType("Clip angle");
        doc.AddConnectionType("Generic Connection");
        Member(RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5), ColumnA);
        Member(RevitModel.AddBeam(doc, new XYZ(0, 0, 10), new XYZ(20, 0, 10)), Beam);
        Member(RevitModel.AddTubeColumn(doc, new XYZ(40, 0, 0), 10, 0.5), ColumnB);
        Member(RevitModel.AddBeam(doc, new XYZ(40, 0, 10), new XYZ(50, 0, 10)), Tube);
        // Binds only ObneTix_Status to structural connections before the handler first runs.
        BindStatusParameterOnly(doc);
        _ = new UIApplication(doc);
        var handler = new ConnectionHandler();

        await handler.CreateConnections(json);
        // Built after the first run, so it already holds the unpredicted connection; the second
        // run must update that same element for the TBD check below.
        var connections = new FilteredElementCollector(doc).OfClass(typeof(StructuralConnectionHandler))
            .ToDictionary(c => GuidHelper.UncompressGuid(RevitModel.IfcGuid(c)).ToString());
        // Yields null when the parameter is not bound to the connection, so a missing binding
        // fails the equality check rather than throwing.
        string? FramingCondition(string key) =>
            connections[key].get_Parameter(SharedParameterHelper.GetParameterGuidByName("ObneTix_FramingCondition"))?.AsString();
        // Shear comes from cx_framing_condition_category, so the framing condition parameter was
        // bound although a status binding already existed.
        Assert.Equal("Shear", FramingCondition(ClipKey));

        // Running the same JSON again meets the existing connections; the one without a definition
        // then gets TBD as its framing condition.
        await handler.CreateConnections(json);
        Assert.Equal("TBD", FramingCondition(unpredictedKey));
    }

    [Fact]
    public void The_frame_map_by_shared_guid_passes_over_blank_and_repeated_values()
    {
        var doc = new Document();
        var guid = SharedParameterHelper.GetParameterGuidByName("Guid");
        var pile = doc.AddFamilySymbol(BuiltInCategory.OST_StructuralFoundation, "Pile");
        // A null value adds no parameter at all, unlike an empty string, which adds a blank one.
        Element Placed(Element element, string? value)
        {
            if (value != null) element.AddParameter(guid, value);
            return element;
        }

        // The first beam claims F1. The second beam and the pile that also hold F1 are passed over
        // as repeats, and the blank and parameterless beams are skipped. The P1 pile shows that
        // foundations are included.
        var first = Placed(RevitModel.AddBeam(doc, XYZ.Zero, new XYZ(10, 0, 0)), "F1");
        Placed(RevitModel.AddBeam(doc, XYZ.Zero, new XYZ(0, 10, 0)), "F1");
        Placed(RevitModel.AddBeam(doc, XYZ.Zero, new XYZ(-10, 0, 0)), "");
        Placed(RevitModel.AddBeam(doc, XYZ.Zero, new XYZ(0, -10, 0)), null);
        Placed(doc.AddFamilyInstance(pile, XYZ.Zero, new XYZ(0, 0, -20)), "F1");
        var second = Placed(doc.AddFamilyInstance(pile, new XYZ(10, 0, 0), new XYZ(10, 0, -20)), "P1");

        Assert.Equal(new Dictionary<string, ElementId?> { ["F1"] = first.Id, ["P1"] = second.Id }, RevitHelper.GetFrameElements(doc));
    }

    /// <summary>
    /// Compresses an expanded GUID and stores it as the element's IFC GUID; CompressGuid throws
    /// FormatException on text that is already compressed.
    /// </summary>
    private static void Member(Element element, string guid) => RevitModel.SetIfcGuid(element, GuidHelper.CompressGuid(guid));

    /// <summary>A model from before the framing condition parameter: only ObneTix_Status is bound to connections.</summary>
    private static void BindStatusParameterOnly(Document doc)
    {
        var application = doc.Application;
        // A fresh file name per call keeps repeated runs from sharing definitions.
        application.SharedParametersFilename = Path.Combine(Path.GetTempPath(), $"status-only-{Guid.NewGuid():N}.txt");
        // The file is created empty so OpenSharedParameterFile has a file to open.
        File.WriteAllText(application.SharedParametersFilename, string.Empty);
        // The definition takes the same GUID the helper gives ObneTix_Status, so the handler finds
        // it as its status parameter.
        var status = application.OpenSharedParameterFile()!.Groups.Create("ObneTix").Definitions.Create(
            new ExternalDefinitionCreationOptions("ObneTix_Status", SpecTypeId.String.Text) { GUID = SharedParameterHelper.GetParameterGuidByName("ObneTix_Status") });
        var categories = application.Create.NewCategorySet();
        categories.Insert(Category.GetCategory(doc, BuiltInCategory.OST_StructConnections));
        // Inserting a binding changes the document and needs a transaction.
        using var transaction = new Transaction(doc, "Earlier status binding");
        transaction.Start();
        doc.ParameterBindings.Insert(status, application.Create.NewInstanceBinding(categories), GroupTypeId.Structural);
        transaction.Commit();
    }
}
