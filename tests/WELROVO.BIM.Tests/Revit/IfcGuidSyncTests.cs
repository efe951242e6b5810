/*
 * Tests how IFC GlobalIds and the Revit IFC GUID parameter stay in step. ExportHandler writes each
 * beam and column with the IFC GUID it holds or receives. IfcGuidSynchronizer.SyncIfcGuidsFromFile
 * copies GlobalIds from a file back onto the elements whose ids appear as entity tags.
 * PreAssignIfcGuids gives a GUID only to elements lacking one, and since both write parameters,
 * the tests wrap them in a transaction.
 */
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Revit.Handlers;
using WELROVO.BIM.Revit.Helpers;
using Xunit;

namespace WELROVO.BIM.Tests.Revit;

/// <summary>Runs in the "Revit" collection: the stand-in session (UIApplication) is one per process.</summary>
[Collection("Revit")]
public class IfcGuidSyncTests
{
    [Fact]
    public async Task Export_gives_each_structural_element_the_global_id_it_has_in_the_file()
    {
        var doc = new Document("Tower");
        var column = RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5);
        var beam = RevitModel.AddBeam(doc, new XYZ(0, 0, 10), new XYZ(20, 0, 10));
        // Only the beam has an IFC GUID beforehand; the column must get one during export.
        RevitModel.SetIfcGuid(beam, "0$9GJWJuaHqveC0mNeB3C1");
        _ = new UIApplication(doc);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var progress = new List<int>();

        // ExportProgress receives progress values, which are kept to check that 100 is reached.
        var exported = await new ExportHandler { ExportProgress = progress.Add }
            .ExportIfc(Path.Combine(folder, "Tower.ifc"), new IfcExportOptions { ExportType = IfcExportTypeEnum.EXISTING });

        Assert.True(exported);
        Assert.Contains(100, progress);
        // Captures the 22-character GlobalId and, after six more comma-ended attributes, the
        // quoted Tag, which here holds the element id.
        var globalIdsByTag = Regex.Matches(File.ReadAllText(Path.Combine(folder, "Tower.ifc")), @"=IFC(?:BEAM|COLUMN)\('([^']{22})',(?:[^,]*,){6}'(\d+)'")
            .ToDictionary(m => m.Groups[2].Value, m => m.Groups[1].Value);
        Assert.Equal(2, globalIdsByTag.Count);
        // The column's parameter now matches the GlobalId in the file.
        Assert.Equal(RevitModel.IfcGuid(column), globalIdsByTag[column.Id.ToString()]);
        Assert.Equal("0$9GJWJuaHqveC0mNeB3C1", globalIdsByTag[beam.Id.ToString()]);
        // The temporary export view is gone again.
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(View3D)));
    }

    [Fact]
    public void Sync_stores_the_global_id_of_the_element_a_tag_names_and_skips_other_entities()
    {
        var doc = new Document();
        var column = RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5);
        var beam = RevitModel.AddBeam(doc, new XYZ(0, 0, 10), new XYZ(20, 0, 10));
        RevitModel.SetIfcGuid(beam, "1l3mSnPjP74hW0lnKcjbRc");
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "edited.ifc");
        // The storey's tag names the beam, but a storey is no beam or column, so it is skipped.
        // The column entry spans two lines, and its name holds a semicolon and doubled quotes. The
        // beam's GlobalId equals the one it already has.
        File.WriteAllText(path, $"""
            ISO-10303-21;
            HEADER;FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');ENDSEC;
            DATA;
            #5=IFCBUILDINGSTOREY('2Hh0w8_Ab6XvL7EgONTDm1',$,'Level 1',$,$,#6,$,'{beam.Id}',.ELEMENT.,0.);
            #9=IFCCOLUMN('3cUkl32yn9qRSPvBJVyWYp',$,'HSS; ''6x6''',$,$,#10,
              #11,'{column.Id}',.COLUMN.);
            #12=IFCBEAM('1l3mSnPjP74hW0lnKcjbRc',$,'HSS beam',$,$,#13,#14,'{beam.Id}',.BEAM.);
            ENDSEC;
            END-ISO-10303-21;
            """);

        using var transaction = new Transaction(doc, "Sync");
        transaction.Start();
        var changed = IfcGuidSynchronizer.SyncIfcGuidsFromFile(doc, path);
        transaction.Commit();

        // Only the column's value changed, so the count is 1; the unchanged beam is not counted.
        Assert.Equal(1, changed);
        Assert.Equal("3cUkl32yn9qRSPvBJVyWYp", RevitModel.IfcGuid(column));
        Assert.Equal("1l3mSnPjP74hW0lnKcjbRc", RevitModel.IfcGuid(beam));
    }

    [Fact]
    public void Pre_assigning_gives_only_elements_without_an_ifc_guid_a_new_one()
    {
        var doc = new Document();
        var first = RevitModel.AddTubeColumn(doc, XYZ.Zero, 10, 0.5);
        var second = RevitModel.AddTubeColumn(doc, new XYZ(20, 0, 0), 10, 0.5);
        RevitModel.SetIfcGuid(second, "0$9GJWJuaHqveC0mNeB3C1");

        using var transaction = new Transaction(doc, "Pre-assign");
        transaction.Start();
        // Returns the number of elements given a new GUID; only first had none.
        Assert.Equal(1, IfcGuidSynchronizer.PreAssignIfcGuids(doc));
        transaction.Commit();

        Assert.Equal(22, RevitModel.IfcGuid(first).Length);
        Assert.NotEqual(Guid.Empty, GuidHelper.UncompressGuid(RevitModel.IfcGuid(first)));
        Assert.Equal("0$9GJWJuaHqveC0mNeB3C1", RevitModel.IfcGuid(second));
    }
}
