/*
 * Helpers that read and write a Revit model for structural steel: they index framing, foundation
 * and connection elements by their shared "Guid" parameter value, pick levels, map connection
 * definition names, and create framing instances, steel connections and materials. Every method
 * works statelessly on the document it is given, and the only shared piece is the logger. The
 * create methods change the document, so under the Revit API they must run inside the caller's
 * open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using WELROVO.BIM.Core;
using Serilog;

namespace WELROVO.BIM.Revit.Helpers;

public static class RevitHelper
{
    /// <summary>
    /// Resolved through LogProvider on each access rather than stored in a field.
    /// </summary>
    private static ILogger Log => LogProvider.GetLogger(typeof(RevitHelper));
    public static Dictionary<string, ElementId?> GetFrameElements(Document document)
    {
        // Elements with no "Guid" value are left out; of two framing elements with the same value
        // the first is kept.
        Dictionary<string, ElementId?> framingDictionary = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().GroupBy(element=> element.get_Parameter(SharedParameterHelper.GetParameterGuidByName("Guid"))?.AsString()).Where(group => !string.IsNullOrEmpty(group.Key)).ToDictionary(group => group.Key!, group => (ElementId?)group.First().Id);

        Dictionary<string, ElementId?> pilesDictionary = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType().GroupBy(element => element.get_Parameter(SharedParameterHelper.GetParameterGuidByName("Guid"))?.AsString()).Where(group => !string.IsNullOrEmpty(group.Key)).ToDictionary(group => group.Key!, group => (ElementId?)group.First().Id);
        // Framing and foundation keys share one key space; a "Guid" value present in both sets
        // keeps the framing element.
        return framingDictionary.Concat(pilesDictionary).DistinctBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }
    public static (string startElemGuid, string endElemGuid) GetConnectedElements(Document doc, StructuralConnectionHandler? connection)
    {
        // A null connection gives a null list, which the Count pattern below does not match.
        IList<ElementId>? connectedElementIds = connection?.GetConnectedElementIds();
        // Fewer than two connected elements gives a pair of empty strings. Beyond two, only the
        // first two ids are read.
        if (connectedElementIds is { Count: < 2 })
        {
            return (string.Empty, string.Empty);
        }

        Element? startElement = doc?.GetElement(connectedElementIds?[0]);
        Element? endElement = doc?.GetElement(connectedElementIds?[1]);

        // The values come from the OmniClass code parameter, not from the shared "Guid" parameter.
        // An element that cannot be resolved yields null in its slot.
        string startElemGuid = startElement?.GetParameter(ParameterUtils.GetParameterTypeId(BuiltInParameter.OMNICLASS_CODE)).AsString();
        string endElemGuid = endElement?.GetParameter(ParameterUtils.GetParameterTypeId(BuiltInParameter.OMNICLASS_CODE)).AsString();
        return (startElemGuid, endElemGuid);
    }

    public static Dictionary<string, StructuralConnectionHandler?> GetConnections(Document doc)
    {
        using FilteredElementCollector collector = new(doc);
        // ToDictionary needs each handler's "Guid" value to be distinct and non-null; a repeated
        // value raises ArgumentException.
        return collector.OfClass(typeof(StructuralConnectionHandler)).WhereElementIsNotElementType().Cast<StructuralConnectionHandler>().ToDictionary<StructuralConnectionHandler?, string, StructuralConnectionHandler?>(conn => conn.get_Parameter(SharedParameterHelper.GetParameterGuidByName("Guid")).AsString(), conn => conn);
    }

    public static bool IsVertical(XYZ start, XYZ end)
    {
        // Only X and Y are compared, within 0.0001 internal units; Z is ignored. For example,
        // (0,0,0) to (0.00005,0,10) counts as vertical, and so do two identical points.
        return Math.Abs(start.X - end.X) <= 0.0001 && Math.Abs(start.Y - end.Y) <= 0.0001;
    }

    public static string GetConnectionName(string definitionName)
    {
        // Both splice definitions collapse to "Splice joint". Any unlisted name, including the
        // null fallback, is returned unchanged.
        string safeName = definitionName ?? "Generic Connection";
        return safeName switch
        {
            "Base Plate" => "Moment end plate",
            "Beam Splice" => "Splice joint",
            "Column Splice" => "Splice joint",
            "Stiffened End Plate" => "Platform plate",
            _ => safeName
        };
    }

    public static Level? GetNearestLevel(Document revitDocument, double zFeet)
    {
        using FilteredElementCollector collector = new(revitDocument);
        // Picks the level with the smallest elevation difference. With levels at 0 and 12 and
        // zFeet = 7, the differences are 7 and 5, so the level at 12 wins. Ties keep collector
        // order, and with no levels the result is null.
        return collector.OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => Math.Abs(l.Elevation - zFeet))
            .FirstOrDefault();
    }

    public static Level? GetLevel(Document revitDocument)
    {
        using FilteredElementCollector collector = new(revitDocument);
        // Returns whichever level the collector yields first, with no ordering by elevation.
        return collector.OfCategory(BuiltInCategory.OST_Levels).WhereElementIsNotElementType().FirstElement()as Level;
    }

    public static Element? CreateStructuralElement(Document doc, FamilySymbol? symbol, Level level, XYZ start, XYZ end, StructuralType type)
    {
        if (symbol == null)
        {
            Log.Error("CreateStructuralElement failed: FamilySymbol is null.");
            return null;
        }

        using Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(start, end);
        // The bound line from start to end sets the placement of the new instance on the given
        // level.
        return doc.Create.NewFamilyInstance(line, symbol, level, type);
    }

    public static StructuralConnectionHandler? CreateSteelConnection(
        Document doc,
        List<ElementId> elements,
        string connectionTypeName)
    {
        using FilteredElementCollector collector = new(doc);
        // Matching ignores case and spaces, so "Base Plate" matches a type named "BASEPLATE". The
        // first match in collector order is used.
        Element? steelConnType = collector
            .OfCategory(BuiltInCategory.OST_StructConnections)
            .WhereElementIsElementType()
            .FirstOrDefault(x =>
                x.Name?.ToUpperInvariant()?.Replace(" ", string.Empty) ==
                connectionTypeName?.ToUpperInvariant().Replace(" ", ""));

        if (steelConnType is null)
        {
            Log.Error("Unable to find connection type '" + connectionTypeName + "'.");
            return null;
        }

        StructuralConnectionHandler connHandler =  StructuralConnectionHandler.Create(doc, elements, steelConnType.Id);
        // Allow Revit to adjust connection types to the actual framing dimensions; otherwise
        // it can create an incompatible connection (e.g., W14X500) when family defaults don't match.
        connHandler.OverrideTypeParams = true;
        return connHandler;
    }

    public static StructuralConnectionHandler? CreateSteelConnectionByType(
        Document doc,
        List<ElementId> elements,
        ElementId connectionTypeId)
    {
        // Unlike CreateSteelConnection, this does no name lookup and leaves OverrideTypeParams
        // unset.
        return StructuralConnectionHandler.Create(doc, elements, connectionTypeId);
    }

    public static Dictionary<string, ElementId?> CreateMaterialDictionary(Document doc, System.Collections.ObjectModel.Collection<string> materialNames)
    {
        ArgumentNullException.ThrowIfNull(materialNames);
        using FilteredElementCollector collector = new(doc);
        // This snapshot is taken once, so materials created in the loop are not seen when later
        // names are matched.
        IList<Element> materials = collector
            .OfCategory(BuiltInCategory.OST_Materials)
            .ToElements();

        Dictionary<string, ElementId?> materialDictionary = new();

        foreach (string name in materialNames)
        {
            // This is a substring match: "Steel" maps to the first material whose name contains
            // it, such as "Structural Steel".
            Element? material = materials.FirstOrDefault(m => m.Name.Contains(name));
            // A repeated input name skips this branch and falls to the creation path, where
            // IsNameUnique stops a second material.
            if (material != null && !materialDictionary.ContainsKey(name))
            {
                materialDictionary[name] = material.Id;
                continue;
            }

            // Enforce uniqueness using Revit's API
            try
            {
                if (!Material.IsNameUnique(doc, name))
                {
                    // Name already exists, skip creation
                    continue;
                }
                // Reached when no existing material name contains this name.
                ElementId newMaterialId = Material.Create(doc, name);
                if (newMaterialId is null)
                {
                    continue;
                }
                materialDictionary[name] = newMaterialId;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                Log.Error("Failed to create material '" + name + "': " + ex.Message);
            }
        }

        return materialDictionary;
    }

    public static void LogAvailableProfiles(Document? doc)
    {
        using FilteredElementCollector collector = new(doc);
        var profileNames = collector
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .Cast<FamilySymbol>()
            .Select(s => s.Name)
            .Distinct()
            .OrderBy(name => name);

        // Lists the distinct framing type names in sorted order as one line.
        Log.Information("Available profiles: " + string.Join(", ", profileNames));
    }
}
