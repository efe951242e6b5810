namespace WELROVO.BIM.Core.Core;

/// <summary>
/// How much of the host model an IFC export takes.
/// </summary>
public class IfcExportOptions
{
    public IfcExportTypeEnum ExportType { get; set; }
}

/// <summary>
/// EXISTING exports the whole model through a clean temporary view; AllModel exports what the
/// active view shows.
/// </summary>
public enum IfcExportTypeEnum
{
    AllModel,
    EXISTING
}
