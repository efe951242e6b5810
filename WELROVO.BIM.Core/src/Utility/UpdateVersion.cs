namespace WELROVO.BIM.Core.Utility;

public static class UpdateVersion
{
    /// <summary>
    /// True when candidate is a later release than installed. Missing build and revision parts
    /// count as zero, so 1.2 and 1.2.0.0 are the same release.
    /// </summary>
    public static bool IsNewer(Version installed, Version candidate) =>
        Normalize(candidate) > Normalize(installed);

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
