using Serilog;

namespace WELROVO.BIM.Core.Utility;

public static class UpdateCache
{
    private static readonly ILogger Logger = LogProvider.GetLogger(typeof(UpdateCache));

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObneTix",
        "Updates");

    public static string InstallerPath(Version version, string installerFileName) =>
        Path.Combine(Root, version.ToString(), installerFileName);

    public static void Cleanup(Version installed) => Cleanup(Root, installed);

    /// <summary>
    /// Keeps only folders whose name parses as a Version and passes
    /// UpdateVersion.IsNewer(installed, version). Every other subfolder is deleted, including
    /// folders with non-version names.
    /// </summary>
    internal static void Cleanup(string root, Version installed)
    {
        if (!Directory.Exists(root)) return;
        foreach (var directory in Directory.GetDirectories(root))
        {
            var name = Path.GetFileName(directory);
            if (Version.TryParse(name, out var version) && UpdateVersion.IsNewer(installed, version))
            {
                continue;
            }
            try
            {
                Directory.Delete(directory, recursive: true);
                Logger.Information("Removed stale update folder {Path}", directory);
            }
            catch (Exception ex)
            {
                // A folder that cannot be deleted is logged and skipped so the remaining folders
                // are still cleaned.
                Logger.Warning(ex, "Could not remove stale update folder {Path}", directory);
            }
        }
    }
}
