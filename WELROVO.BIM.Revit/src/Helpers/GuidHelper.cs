using System.Globalization;

namespace WELROVO.BIM.Revit.Helpers;

/// <summary>
/// The IFC form of a GUID: its 128 bits, read in the order the hex digits are written, as 22 base-64 characters
/// (the first carries the top 2 bits, so it is 0 to 3). For example 00000000-0000-0000-0000-000000000040 is
/// "0000000000000000000010".
/// </summary>
public static class GuidHelper
{
    private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
    private const int CompressedLength = 22;

    /// <summary>
    /// Compresses a GUID in any form Guid.Parse reads ("D", "N", braces, either case). Throws FormatException for
    /// anything else, including a GUID that is already compressed.
    /// </summary>
    public static string CompressGuid(string guid)
    {
        return CompressGuid(Guid.Parse(guid));
    }

    public static string CompressGuid(Guid guid)
    {
        var value = UInt128.Parse(guid.ToString("N"), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var text = new char[CompressedLength];
        for (var index = CompressedLength - 1; index >= 0; index--)
        {
            text[index] = Digits[(int)(value & 63)];
            value >>= 6;
        }

        return new string(text);
    }

    /// <summary>
    /// Expands a 22-character IFC GUID. Its ToString() is the lowercase "D" form that connection data uses as keys.
    /// A null or empty value, as an element without an IFC GUID gives, expands to Guid.Empty; any other text that
    /// is not an IFC GUID throws FormatException.
    /// </summary>
    public static Guid UncompressGuid(string? compressedGuid)
    {
        if (string.IsNullOrEmpty(compressedGuid))
        {
            return Guid.Empty;
        }

        if (compressedGuid.Length != CompressedLength || Digits.IndexOf(compressedGuid[0]) > 3)
        {
            throw new FormatException($"'{compressedGuid}' is not a 22-character IFC GUID.");
        }

        UInt128 value = 0;
        foreach (var character in compressedGuid)
        {
            var digit = Digits.IndexOf(character);
            if (digit < 0)
            {
                throw new FormatException($"'{compressedGuid}' is not a 22-character IFC GUID.");
            }

            value = (value << 6) | (uint)digit;
        }

        return Guid.ParseExact(value.ToString("x32", CultureInfo.InvariantCulture), "N");
    }
}
