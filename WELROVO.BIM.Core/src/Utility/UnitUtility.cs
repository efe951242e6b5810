using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Utility;
public static class UnitUtility
{
    /// <summary>
    /// "3/4" gives 0.75 and "2.5" gives 2.5. Null, unparsable or multi-slash input gives 0, and
    /// "1/0" gives infinity. Parsing follows the current culture.
    /// </summary>
    public static double FractionToDouble(string? input)
    {
        if (input != null && input.Contains('/'))
        {
            var parts = input.Split('/');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], out var num) &&
                double.TryParse(parts[1], out var denom))
            {
                return num / denom;
            }
        }
        else if (double.TryParse(input, out var value))
        {
            return value;
        }

        return 0;
    }
}
