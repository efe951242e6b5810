/*
 * Checks GuidHelper conversion between 36-character GUID text and the 22-character IFC form, both
 * ways, on known pairs, random GUIDs, malformed text and null or empty input.
 */
using WELROVO.BIM.Revit.Helpers;
using Xunit;

namespace WELROVO.BIM.Tests.Revit;

public class GuidHelperTests
{
    /// <summary>
    /// 0x40 is 64, which is 1·64 + 0, so only the last two base-64 digits change, to 1 and 0. 128
    /// bits fill 21 six-bit digits plus two bits, so the first digit is at most 3, as with all bits
    /// set; a leading 4 is rejected further down.
    /// </summary>
    [Theory]
    [InlineData("00000000-0000-0000-0000-000000000000", "0000000000000000000000")]
    [InlineData("00000000-0000-0000-0000-000000000040", "0000000000000000000010")]
    [InlineData("ffffffff-ffff-ffff-ffff-ffffffffffff", "3$$$$$$$$$$$$$$$$$$$$$")]
    [InlineData("3f2504e0-4f89-11d3-9a0c-0305e82c3301", "0$9GJWJuaHqveC0mNeB3C1")]
    [InlineData("6f0f0731-66d6-4712-b800-bf1526b656e6", "1l3mSnPjP74hW0lnKcjbRc")]
    public void Known_guids_compress_and_expand_both_ways(string guid, string compressed)
    {
        Assert.Equal(compressed, GuidHelper.CompressGuid(guid));
        // The 32-digit uppercase form without hyphens compresses to the same text.
        Assert.Equal(compressed, GuidHelper.CompressGuid(guid.ToUpperInvariant().Replace("-", "")));
        // ToString gives the lowercase "D" form that connection data keys use.
        Assert.Equal(guid, GuidHelper.UncompressGuid(compressed).ToString());
    }

    [Fact]
    public void Any_guid_survives_the_round_trip()
    {
        for (var i = 0; i < 200; i++)
        {
            var guid = Guid.NewGuid();
            var compressed = GuidHelper.CompressGuid(guid.ToString());
            Assert.Equal(22, compressed.Length);
            Assert.Equal(guid, GuidHelper.UncompressGuid(compressed));
        }
    }

    [Theory]
    [InlineData("4$$$$$$$$$$$$$$$$$$$$$")] // more than 128 bits
    [InlineData("0$9GJWJuaHqveC0mNeB3C")] // 21 characters
    [InlineData("0$9GJWJuaHqveC0mNeB3-1")] // not a base-64 digit
    [InlineData("3f2504e0-4f89-11d3-9a0c-0305e82c3301")] // already expanded
    public void Text_that_is_no_ifc_guid_is_rejected(string text)
    {
        Assert.Throws<FormatException>(() => GuidHelper.UncompressGuid(text));
    }

    [Fact]
    public void A_missing_ifc_guid_expands_to_empty_and_a_compressed_one_does_not_compress_again()
    {
        // Null and empty give Guid.Empty rather than throwing, while already compressed text
        // passed to CompressGuid throws.
        Assert.Equal(Guid.Empty, GuidHelper.UncompressGuid(null));
        Assert.Equal(Guid.Empty, GuidHelper.UncompressGuid(""));
        Assert.Throws<FormatException>(() => GuidHelper.CompressGuid("0$9GJWJuaHqveC0mNeB3C1"));
    }
}
