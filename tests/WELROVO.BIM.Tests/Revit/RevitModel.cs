using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure.StructuralSections;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Core.Utility;

namespace WELROVO.BIM.Tests.Revit;

/// <summary>Lays out stand-in Revit models for the tests; lengths in feet, Revit's internal unit.</summary>
internal static class RevitModel
{
    /// <summary>A square tube column placed at its base point, as Revit places a vertical column, with its section and a box body.</summary>
    public static FamilyInstance AddTubeColumn(Document doc, XYZ basePoint, double height, double size)
    {
        var section = new StructuralSectionRectangularHSS { OuterFillet = size / 10 };
        var symbol = doc.AddFamilySymbol(BuiltInCategory.OST_StructuralColumns, "HSS column", section);
        symbol.AddParameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, size);
        symbol.AddParameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, size);
        var top = basePoint + new XYZ(0, 0, height);
        var half = new XYZ(size / 2, size / 2, 0);
        return doc.AddFamilyInstance(symbol, basePoint, Solid.CreateBox(basePoint - half, top + half));
    }

    public static FamilyInstance AddBeam(Document doc, XYZ start, XYZ end) =>
        doc.AddFamilyInstance(doc.AddFamilySymbol(BuiltInCategory.OST_StructuralFraming, "HSS beam"), start, end);

    /// <summary>
    /// A 20 ft joist along +X with its location line 10 ft above the origin: chords, a web and (optionally) a seat
    /// on top of each end, as family geometry placed at the origin.
    /// </summary>
    public static FamilyInstance AddJoist(Document doc, XYZ origin, bool withSeats = true)
    {
        var solids = new List<GeometryObject>
        {
            Box(0.5, 19.5, 0.15, 9.6, 9.8), // top chord
            Box(1.0, 19.0, 0.15, 8.0, 8.2), // bottom chord
            Box(9.9, 10.1, 0.05, 8.2, 9.6), // web
        };
        if (withSeats)
        {
            solids.Add(Box(0, 1.5, 0.25, 9.8, 10));
            solids.Add(Box(18.5, 20, 0.25, 9.8, 10));
        }

        var symbol = doc.AddFamilySymbol(BuiltInCategory.OST_StructuralFraming, "20K5");
        return doc.AddFamilyInstance(symbol, origin + new XYZ(0, 0, 10), origin + new XYZ(20, 0, 10),
            new GeometryInstance(solids, Transform.CreateTranslation(origin)));
    }

    public static string IfcGuid(Element element) => element.get_Parameter(BuiltInParameter.IFC_GUID)!.AsString()!;

    public static void SetIfcGuid(Element element, string compressed) => element.AddParameter(BuiltInParameter.IFC_GUID, compressed);

    /// <summary>Connection data as the service publishes it; single quotes stand for double ones.</summary>
    public static ConnectionDataSet DataSet(string json) => JsonUtility.Deserialize<ConnectionDataSet>(json.Replace('\'', '"'));

    private static Solid Box(double x0, double x1, double halfWidth, double z0, double z1) =>
        Solid.CreateBox(new XYZ(x0, -halfWidth, z0), new XYZ(x1, halfWidth, z1));
}
