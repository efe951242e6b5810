namespace WELROVO.BIM.Core.Api;

/// <summary>
/// The host application the plugin runs in; its name is sent to the service and written into the
/// installer file name.
/// </summary>
public enum PluginHost
{
    Revit,
    Tekla
}
