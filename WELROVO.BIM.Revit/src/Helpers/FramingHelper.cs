namespace WELROVO.BIM.Revit.Helpers;

public static class FramingHelper
{
    /// <summary>
    /// Structural framing and columns by IFC GUID, each under every form connection data may name it by: the
    /// compressed 22-character IFC GUID as stored on the element, and its uncompressed GUID in lower case (the
    /// "D" form datasets use) and upper case. Elements without an IFC GUID are left out; when two elements share
    /// one, the first keeps it.
    /// </summary>
    public static Dictionary<string, ElementId> GetFrameElementsByIfcGuid(Document doc)
    {
        var frameElements = new Dictionary<string, ElementId>();
        var members = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType()
            .Concat(new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType());

        foreach (var member in members)
        {
            var ifcGuid = member.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
            if (string.IsNullOrEmpty(ifcGuid))
            {
                continue;
            }

            frameElements.TryAdd(ifcGuid, member.Id);

            // An IFC GUID Revit did not write (edited by hand, say) keeps only its stored form.
            try
            {
                var uncompressed = GuidHelper.UncompressGuid(ifcGuid).ToString();
                frameElements.TryAdd(uncompressed, member.Id);
                frameElements.TryAdd(uncompressed.ToUpperInvariant(), member.Id);
            }
            catch (FormatException)
            {
            }
        }

        return frameElements;
    }
}
