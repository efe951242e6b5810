using WELROVO.BIM.Core.Utility;

namespace WELROVO.BIM.Core.Api;

/// <summary>
/// Address of the ObneTix service, read from the settings file beside the assembly.
/// </summary>
public class ApiConfiguration
{
    public string BaseUrl { get; } = SettingsConfig.GetValue("BaseUrl") ?? string.Empty;
}
