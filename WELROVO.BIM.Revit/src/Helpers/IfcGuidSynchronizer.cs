using System.Globalization;
using System.Text;
using WELROVO.BIM.Core;
using Serilog;

namespace WELROVO.BIM.Revit.Helpers;

/// <summary>
/// Keeps the IFC GUID parameter of structural elements equal to the GlobalId they carry in the exported IFC file,
/// so connection data made from that file finds its members in the model. Both methods change the document and
/// must run inside a transaction.
/// </summary>
public static class IfcGuidSynchronizer
{
    private static ILogger Log => LogProvider.GetLogger(typeof(IfcGuidSynchronizer));

    private static readonly BuiltInCategory[] StructuralCategories =
    {
        BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_StructuralFoundation,
    };

    /// <summary>
    /// Spatial entities put LongName where building elements put Tag, so their eighth attribute is no element id.
    /// </summary>
    private static readonly HashSet<string> SpatialEntities = new(StringComparer.OrdinalIgnoreCase)
    {
        "IFCPROJECT", "IFCSITE", "IFCBUILDING", "IFCBUILDINGSTOREY", "IFCSPACE",
    };

    /// <summary>
    /// Gives each structural element with an empty IFC GUID a new one, so the exporter writes it rather than one
    /// of its own. Returns how many were given one.
    /// </summary>
    public static int PreAssignIfcGuids(Document doc)
    {
        var assigned = 0;
        foreach (var category in StructuralCategories)
        {
            var elements = new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType();
            foreach (var element in elements)
            {
                var parameter = element.get_Parameter(BuiltInParameter.IFC_GUID);
                if (parameter is null || !string.IsNullOrEmpty(parameter.AsString()))
                {
                    continue;
                }

                parameter.Set(GuidHelper.CompressGuid(Guid.NewGuid()));
                assigned++;
            }
        }

        Log.Information("Pre-assigned IFC GUIDs to {Count} structural elements", assigned);
        return assigned;
    }

    /// <summary>
    /// Reads every building element of the IFC file (ISO-10303-21) whose Tag is the id of an element in the
    /// document, and stores the element's GlobalId in its IFC GUID parameter where it differs. Returns how many
    /// elements were changed.
    /// </summary>
    public static int SyncIfcGuidsFromFile(Document doc, string ifcPath)
    {
        var changed = 0;
        foreach (var (entityName, arguments) in ReadEntities(File.ReadAllText(ifcPath)))
        {
            // GlobalId is the first attribute of every rooted entity; Tag is the eighth of a building element.
            if (SpatialEntities.Contains(entityName) || arguments.Count < 8 ||
                ReadString(arguments[0]) is not { Length: 22 } globalId ||
                !long.TryParse(ReadString(arguments[7]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var elementId))
            {
                continue;
            }

            var parameter = doc.GetElement(new ElementId(elementId))?.get_Parameter(BuiltInParameter.IFC_GUID);
            if (parameter is null || parameter.AsString() == globalId)
            {
                continue;
            }

            parameter.Set(globalId);
            changed++;
        }

        Log.Information("Synchronised {Count} IFC GUIDs from {Path}", changed, ifcPath);
        return changed;
    }

    /// <summary>
    /// The entities of the DATA section as their type name and top-level attributes. Instances end at a ';'
    /// outside a string; strings are quoted with ' and double it to escape it.
    /// </summary>
    private static IEnumerable<(string EntityName, List<string> Arguments)> ReadEntities(string stepText)
    {
        var instance = new StringBuilder();
        var inString = false;
        foreach (var character in stepText)
        {
            if (character == '\'')
            {
                inString = !inString;
            }

            if (character != ';' || inString)
            {
                instance.Append(character);
                continue;
            }

            var text = instance.ToString().Trim();
            instance.Clear();
            var equals = text.IndexOf('=');
            var open = text.IndexOf('(');
            if (!text.StartsWith('#') || equals < 0 || open < equals || !text.EndsWith(')'))
            {
                continue;
            }

            yield return (text[(equals + 1)..open].Trim(), SplitArguments(text[(open + 1)..^1]));
        }
    }

    private static List<string> SplitArguments(string text)
    {
        var arguments = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        var inString = false;
        foreach (var character in text)
        {
            if (character == '\'')
            {
                inString = !inString;
            }
            else if (!inString && character == '(')
            {
                depth++;
            }
            else if (!inString && character == ')')
            {
                depth--;
            }
            else if (!inString && depth == 0 && character == ',')
            {
                arguments.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(character);
        }

        arguments.Add(current.ToString().Trim());
        return arguments;
    }

    /// <summary>The text of a quoted STEP string; null for any other attribute ($, a reference, a list).</summary>
    private static string? ReadString(string argument)
    {
        return argument.Length >= 2 && argument[0] == '\'' && argument[^1] == '\''
            ? argument[1..^1].Replace("''", "'")
            : null;
    }
}
