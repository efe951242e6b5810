/*
 * Tests the schema side of connection and parts data. It covers CSV parts converted to JSON rows
 * by JsonUtility with a class map, and the sanitizer that strips arrays from attribute groups. It
 * also covers grouping predicted connections by their definition and attribute group hashes,
 * status names read from JSON, and two checks used when counting connections. Each test builds its
 * input inline or in a temp file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Core.Utility;
using Xunit;

namespace WELROVO.BIM.Tests.Core;

public class SchemaTests
{
    [Fact]
    public void Csv_of_steel_frame_parts_converts_to_json_rows()
    {
        var csv = Path.Combine(Path.GetTempPath(), $"parts-{Guid.NewGuid():N}.csv");
        // The header has spaces around name and the rows have a blank line between them; the map
        // must still match the columns and skip the empty row.
        File.WriteAllText(csv,
            "part_guid, name ,profile,start_x,start_y,start_z,end_x,end_y,end_z,at_depth_os\n" +
            "g-1,BEAM,W10X12,0,0,3000.5,6000,0,3000.5,12.5\n" +
            "\n" +
            "g-2,COLUMN,HSS4X4X1/4,0,0,0,0,0,3000,0\n");

        var json = JsonUtility.ConvertCsvToJson<SteelFrameModel, SteelFrameModelMap>(csv);
        var parts = JsonConvert.DeserializeObject<List<SteelFrameModel>>(json)!;

        Assert.Equal(new[] { "g-1", "g-2" }, parts.Select(p => p.PartGuid));
        Assert.Equal("BEAM", parts[0].Name);
        Assert.Equal(3000.5, parts[0].StartZ);
        Assert.Equal(12.5, parts[0].AtDepthOffset);
        // Material has no column in the file, yet it comes back as an empty string, not null.
        Assert.Equal(string.Empty, parts[1].Material);
        // A blank path is refused with ArgumentNullException rather than read as a missing file.
        Assert.Throws<ArgumentNullException>(() => JsonUtility.ConvertCsvToJson<SteelFrameModel, SteelFrameModelMap>(" "));
    }

    [Fact]
    public void Sanitizer_drops_array_values_of_attribute_groups_only()
    {
        // Arrays appear both under connections and inside an attribute group; only the group's
        // array is dropped.
        var raw = @"{ ""connections"": { ""c"": { ""list"": [1] } },
                      ""cx_attribute_groups"": { ""a1"": { ""connection_parameters"": { ""p"": { ""value"": 1, ""type"": ""integer"" } }, ""bad"": [1, 2] } } }";

        var clean = JObject.Parse(DataUtility.GetJsonString(raw)!);

        Assert.Null(clean["cx_attribute_groups"]!["a1"]!["bad"]);
        Assert.NotNull(clean["cx_attribute_groups"]!["a1"]!["connection_parameters"]);
        Assert.NotNull(clean["connections"]!["c"]!["list"]);
        // Text that does not parse gives an empty string, and GetJsonString returns null for a
        // null input.
        Assert.Equal(string.Empty, ConnectionDataSetSanitizer.RemoveArrayEntries("{ not json"));
        Assert.Null(DataUtility.GetJsonString(null!));
    }

    [Fact]
    public void Predicted_dataset_groups_connections_by_definition_and_attribute_group()
    {
        // k1 and k2 share d1 and a1 and form one group, k3 names a missing attribute group and
        // forms a group with no AttributeGroup, and k4 names an unknown definition and gets no
        // group of its own, so two groups are expected.
        var json = @"{
          ""cx_definitions"": { ""d1"": { ""cx_name"": { ""value"": ""Shear plate"", ""type"": ""string"" } } },
          ""cx_attribute_groups"": { ""a1"": { ""connection_guid"": { ""value"": ""x"", ""type"": ""string"" } } },
          ""connections"": {
            ""k1"": { ""cx_definition_id_hash"": ""d1"", ""cx_attribute_group_id_hash"": ""a1"", ""cx_status"": ""Kept"" },
            ""k2"": { ""cx_definition_id_hash"": ""d1"", ""cx_attribute_group_id_hash"": ""a1"", ""cx_status"": ""Unverified"" },
            ""k3"": { ""cx_definition_id_hash"": ""d1"", ""cx_attribute_group_id_hash"": ""missing"" },
            ""k4"": { ""cx_definition_id_hash"": ""unknown"", ""cx_attribute_group_id_hash"": ""a1"" } } }";

        var groups = JsonConvert.DeserializeObject<PredictedConnectionDataset>(json)!.GroupedConnectionDataset!.Groups;

        Assert.Equal(2, groups.Count);
        Assert.Equal(2, groups[0].Connections.Count);
        // Order within a group follows the JSON, so k2 is second, and its Unverified status comes
        // from the wire name.
        Assert.Equal(ObneTixStatusEnum.Unverified, groups[0].Connections[1].CxStatus);
        Assert.Equal("Shear plate", groups[0].Definition!.Name!.Value!.ToString());
        Assert.Null(groups[1].AttributeGroup);
        // An empty object still gives a grouped dataset, with an empty group list rather than
        // null.
        Assert.Empty(JsonConvert.DeserializeObject<PredictedConnectionDataset>("{}")!.GroupedConnectionDataset!.Groups);
    }

    [Fact]
    public void Status_wire_names_and_site_welded_detection()
    {
        // Wire names such as Source and New map straight to the enum values.
        var entry = JsonConvert.DeserializeObject<ConnectionEntry>(@"{ ""cx_status"": ""Source"" }")!;
        Assert.Equal(ObneTixStatusEnum.Source, entry.CxStatus);
        Assert.Equal(ObneTixStatusEnum.New, JsonConvert.DeserializeObject<ConnectionEntry>(@"{ ""cx_status"": ""New"" }")!.CxStatus);

        // The framing condition code alone marks a definition as site-welded tube to tube; a
        // definition with only a plain name, or a null one, does not qualify.
        var byCode = new ConnectionDefinition { FramingCondition = new JsonValue { Value = "bct_mm" } };
        Assert.True(BctConnectionDetector.IsSiteWeldedTubeToTube(byCode));
        Assert.False(BctConnectionDetector.IsSiteWeldedTubeToTube(new ConnectionDefinition { Name = new JsonValue { Value = "Shear plate" } }));
        Assert.False(BctConnectionDetector.IsSiteWeldedTubeToTube(null));
    }

    [Fact]
    public void Framing_condition_only_needs_a_category_and_no_specific_definition_number()
    {
        var category = new JsonValue { Value = "Beam to column" };

        // A category with no definition number, or with number 0, counts as framing condition
        // only; a real number, a non-numeric value or a null category does not.
        Assert.True(ConnectionStatisticsHelper.IsFramingConditionOnly(null, category));
        Assert.True(ConnectionStatisticsHelper.IsFramingConditionOnly(new JsonValue { Value = 0 }, category));
        Assert.False(ConnectionStatisticsHelper.IsFramingConditionOnly(new JsonValue { Value = 12 }, category));
        Assert.False(ConnectionStatisticsHelper.IsFramingConditionOnly(new JsonValue { Value = "abc" }, category));
        Assert.False(ConnectionStatisticsHelper.IsFramingConditionOnly(null, new JsonValue { Value = JValue.CreateNull() }));
    }
}
