/*
 * Recognizes a site-welded tube-to-tube connection definition by its connection name or framing
 * condition code, ignoring case, and re-exposes the core detector's weld size parameter names.
 */
namespace WELROVO.BIM.Revit.CustomConnections;

public static class BctConnection
{
    public const string CxNameValue = "Site welded Tube to Tube";

    public const string FramingConditionCode = "BCT_MM";

    public static bool IsSiteWeldedTubeToTube(Core.Schema.DefinitionEntry? definition)
    {
        string? cxName = definition?.CxName?.Value?.ToString();
        string? framing = definition?.CxFramingCondition?.Value?.ToString();

        // Either match is enough; a null definition or value gives null, which matches neither
        // constant, so the result is false.
        return string.Equals(cxName, CxNameValue, StringComparison.OrdinalIgnoreCase)
            || string.Equals(framing, FramingConditionCode, StringComparison.OrdinalIgnoreCase);
    }

    public static readonly string[] WeldSizeParameterNames = Core.Schema.BctConnectionDetector.WeldSizeParameterNames;
}
