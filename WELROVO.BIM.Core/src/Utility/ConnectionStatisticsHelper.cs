using WELROVO.BIM.Core.Schema;
using Newtonsoft.Json.Linq;

namespace WELROVO.BIM.Core.Utility{
public static class ConnectionStatisticsHelper
{
    /// <summary>
    /// Returns true only when a non-blank framing condition category is saved and the definition
    /// number is missing, JSON null or zero.
    /// </summary>
    public static bool IsFramingConditionOnly(
        JsonValue? definitionNumber,
        JsonValue? framingConditionCategory)
    {
        var savedTokenRaw = framingConditionCategory?.Value;
        string savedToken = savedTokenRaw is null || savedTokenRaw.Type == JTokenType.Null
            ? string.Empty
            : savedTokenRaw.ToString();
        if (string.IsNullOrWhiteSpace(savedToken)) return false;
        return IsGenericOrUnpredicted(definitionNumber);
    }

    private static bool IsGenericOrUnpredicted(JsonValue? definitionNumber)
    {
        var raw = definitionNumber?.Value;
        if (raw is null || raw.Type == JTokenType.Null) return true;
        try
        {
            return raw.Value<int>() == 0;
        }
        catch (Exception)
        {
            // A definition number that cannot be read as an int counts as specific, so the result
            // is false.
            return false;
        }
    }
}
}
