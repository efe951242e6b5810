using WELROVO.BIM.Core.Schema;

namespace WELROVO.BIM.Core.Utility;
/// <summary>
/// Null input returns null without calling the sanitizer. Any other string is passed to
/// ConnectionDataSetSanitizer.RemoveArrayEntries as is.
/// </summary>
public static class DataUtility
{

    /// <summary>
    /// Takes a 'rawJson' string that has been deserialized and serialized, removing any "null" entries.
    /// Generally, this is used to remove 'null' arrays, as they are not valid arrays.
    /// </summary>
    /// <param name="rawJson">Raw connection data in JSON object format</param>
    /// <returns>Connection JSON that has been cleaned of empty arrays</returns>
    public static string? GetJsonString(string rawJson) => rawJson is null ? null : ConnectionDataSetSanitizer.RemoveArrayEntries(rawJson);
}
