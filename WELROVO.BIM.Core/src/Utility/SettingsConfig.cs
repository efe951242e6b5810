using Newtonsoft.Json.Linq;

namespace WELROVO.BIM.Core.Utility;

/// <summary>
/// Reads the flat settings.json shipped beside the core assembly.
/// </summary>
public static class SettingsConfig
{
    public const string FileName = "settings.json";

    private static readonly Lazy<JObject> Settings = new(() =>
        JObject.Parse(File.ReadAllText(Path.Combine(
            Path.GetDirectoryName(typeof(SettingsConfig).Assembly.Location)!, FileName))));

    /// <summary>
    /// The value as text, or null when the key is absent.
    /// </summary>
    public static string? GetValue(string key) => Settings.Value[key]?.ToString();
}
