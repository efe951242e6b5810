using WELROVO.BIM.Core.Api;

namespace WELROVO.BIM.Core.Utility;

public sealed class UpdateConfig
{
    public const string VersionFileName = "version.txt";

    private const string DevBaseUrl = "https://updates-dev.example/integrations/";
    private const string StgBaseUrl = "https://updates-stg.example/integrations/";
    private const string ProdBaseUrl = "https://downloads.example/integrations/";

    public UpdateEnvironment Environment { get; }
    public string BaseUrl { get; }
    /// <summary>
    /// The base URLs end with a slash, so file names are appended directly.
    /// </summary>
    public string VersionFileUrl => BaseUrl + VersionFileName;

    private UpdateConfig(UpdateEnvironment environment, string baseUrl)
    {
        Environment = environment;
        BaseUrl = baseUrl;
    }

    /// <summary>
    /// Matching is by substring, and "dev" is checked before "stg", so a URL containing both maps
    /// to Dev. A null or unmatched URL maps to Prod.
    /// </summary>
    public static UpdateConfig FromApiBaseUrl(string apiBaseUrl)
    {
        var url = apiBaseUrl ?? string.Empty;
        if (url.IndexOf("dev", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return new UpdateConfig(UpdateEnvironment.Dev, DevBaseUrl);
        }
        if (url.IndexOf("stg", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return new UpdateConfig(UpdateEnvironment.Stg, StgBaseUrl);
        }
        return new UpdateConfig(UpdateEnvironment.Prod, ProdBaseUrl);
    }

    public static UpdateConfig Current() => FromApiBaseUrl(new ApiConfiguration().BaseUrl);

    /// <summary>
    /// The host enum value is written as text into the installer name.
    /// </summary>
    public static string InstallerFileName(PluginHost host) => $"ObneTix-{host}.msi";

    public string InstallerUrl(PluginHost host) => BaseUrl + InstallerFileName(host);
}
