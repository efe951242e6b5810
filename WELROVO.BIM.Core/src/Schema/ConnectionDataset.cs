/*
 * Models the connection dataset JSON as Newtonsoft-bound classes in two shapes over the same keys.
 * PredictedConnectionDataset holds definitions, attribute groups and connections in dictionaries
 * keyed by hash strings. After deserialization it groups the connections that share a definition
 * hash and an attribute-group hash into GroupedConnectionSet entries, each carrying the looked-up
 * definition and attribute group. ConnectionDataSet, with DefinitionEntry, CxAttributeGroup and
 * ConnectionEntry, is the parallel shape: one additional_parameters object per group, a default
 * schema_version and a non-null connections map.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Schema
{
    /// <summary>
    /// Each property maps one cx_ key, and a key absent from the JSON leaves its property null.
    /// </summary>
    public class ConnectionDefinition
    {
        [JsonProperty("cx_number")]
        public JsonValue? Number { get; set; }

        [JsonProperty("cx_name")]
        public JsonValue? Name { get; set; }

        [JsonProperty("cx_class")]
        public JsonValue? Class { get; set; }

        [JsonProperty("cx_code")]
        public JsonValue? Code { get; set; }

        [JsonProperty("cx_attributes_file")]
        public JsonValue? AttributesFile { get; set; }

        [JsonProperty("cx_framing_condition")]
        public JsonValue? FramingCondition { get; set; }

        [JsonProperty("cx_framing_condition_category")]
        public JsonValue? FramingConditionCategory { get; set; }
    }

    public class AttributeGroup
    {
        [JsonProperty("connection_guid")]
        public JsonValue? ConnectionGuid { get; set; }

        [JsonProperty("connection_parameters")]
        public Dictionary<string, JsonValue>? Parameters { get; set; }

        [JsonProperty("additional_parameters")]
        public Dictionary<string, AdditionalParameters>? AdditionalParameters { get; set; }

        [JsonProperty("qa_check_log")]
        public Dictionary<string, object>? QaCheckLog { get; set; }
    }

    /// <summary>
    /// DefinitionId and AttributeGroupId are hash keys into PredictedConnectionDataset.Definitions
    /// and AttributeGroups, and BuildGroupedDataset groups on the pair.
    /// </summary>
    public class Connection
    {
        [JsonProperty("primary_member_guid")]
        public string? PrimaryGuid { get; set; }

        [JsonProperty("secondary_member_guid")]
        public string? SecondaryGuid { get; set; }

        [JsonProperty("cx_definition_id_hash")]
        public string? DefinitionId { get; set; }

        [JsonProperty("cx_attribute_group_id_hash")]
        public string? AttributeGroupId { get; set; }

        [JsonProperty("cx_status")]
        public ObneTixStatusEnum? CxStatus { get; set; }
    }

    /// <summary>
    /// Holds one distinct pair of definition hash and attribute-group hash. Definition comes from a
    /// lookup that succeeded, while AttributeGroup stays null when its lookup misses.
    /// </summary>
    public class GroupedConnectionSet
    {
        public string? DefinitionHash { get; set; }
        public string? AttributeGroupHash { get; set; }
        public ConnectionDefinition? Definition { get; set; }
        public AttributeGroup? AttributeGroup { get; set; }

        public List<Connection> Connections { get; set; } = new List<Connection>();
    }


    public class GroupedConnectionDataset
    {
        public List<GroupedConnectionSet> Groups { get; set; } = new List<GroupedConnectionSet>();
    }

    public class PredictedConnectionDataset
    {

        [JsonProperty("cx_definitions")]
        public Dictionary<string, ConnectionDefinition>? Definitions { get; set; }

        [JsonProperty("cx_attribute_groups")]
        public Dictionary<string, AttributeGroup>? AttributeGroups { get; set; }

        [JsonProperty("connections")]
        public Dictionary<string, Connection>? Connections { get; set; }

        /// <summary>
        /// Not serialized and set only by BuildGroupedDataset, so an instance built in code rather
        /// than deserialized keeps this null.
        /// </summary>
        [JsonIgnore]
        public GroupedConnectionDataset? GroupedConnectionDataset { get; private set; }

        /// <summary>
        /// Newtonsoft calls this after the properties are populated, so the grouping sees the final
        /// dictionaries.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            BuildGroupedDataset();
        }

        private void BuildGroupedDataset()
        {
            var result = new GroupedConnectionDataset();

            // If any of the three sections is missing, the result is an empty grouped dataset,
            // never null.
            if (Connections == null || Definitions == null || AttributeGroups == null)
            {
                GroupedConnectionDataset = result;
                return;
            }

            // The anonymous key compares by value, so connections with the same two hashes share a
            // group. Example: (D1,A1), (D1,A1), (D1,A2) give two groups, one of 2 connections and
            // one of 1.
            var grouped = Connections.Values
                .GroupBy(c => new { c.DefinitionId, c.AttributeGroupId });

            foreach (var g in grouped)
            {
                // A group with no definition hash, or with one absent from Definitions, is dropped
                // along with all its connections.
                if (g.Key.DefinitionId == null ||
                    !Definitions.TryGetValue(g.Key.DefinitionId, out var def))
                    continue;

                // When this lookup misses, group stays null and the set is still added.
                AttributeGroups.TryGetValue(g.Key?.AttributeGroupId ?? "", out var group);

                result.Groups.Add(new GroupedConnectionSet
                {
                    DefinitionHash = g.Key.DefinitionId,
                    AttributeGroupHash = g.Key.AttributeGroupId,
                    Definition = def,
                    AttributeGroup = group,
                    Connections = g.ToList()
                });
            }

            GroupedConnectionDataset = result;
        }

    }

    /// <summary>
    /// Unlike AttributeGroup, additional_parameters binds here as a single object, not a dictionary
    /// keyed by name.
    /// </summary>
    public class CxAttributeGroup
    {
        [JsonProperty("connection_parameters")]
        public Dictionary<string, JsonValue>? ConnectionParameters { get; set; }

        [JsonProperty("additional_parameters")]
        public AdditionalParameters? AdditionalParameters { get; set; }
    }

    /// <summary>
    /// Connections starts as an empty dictionary and SchemaVersion as 1.0.0, so JSON without
    /// schema_version reads back as 1.0.0.
    /// </summary>
    public class ConnectionDataSet
    {
        [JsonProperty("cx_definitions")]
        public Dictionary<string, DefinitionEntry>? CxDefinitions { get; set; }

        [JsonProperty("cx_attribute_groups")]
        public Dictionary<string, CxAttributeGroup>? CxAttributeGroups { get; set; }

        [JsonProperty("connections")]
        public Dictionary<string, ConnectionEntry> Connections { get; set; } = new Dictionary<string, ConnectionEntry>();

        [JsonProperty("schema_version")]
        public string SchemaVersion { get; set; } = "1.0.0";
    }

    public class ConnectionEntry
    {
        [JsonProperty("primary_member_guid")]
        public string? PrimaryMemberGuid { get; set; }

        [JsonProperty("secondary_member_guid")]
        public string? SecondaryMemberGuid { get; set; }

        [JsonProperty("cx_definition_id_hash")]
        public string? CxDefinitionIdHash { get; set; }

        [JsonProperty("cx_status")]
        public ObneTixStatusEnum? CxStatus { get; set; }

        /// <summary>
        /// Defaults to empty rather than null, unlike the nullable AttributeGroupId on Connection.
        /// </summary>
        [JsonProperty("cx_attribute_group_id_hash")]
        public string CxAttributeGroupIdHash { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries the same keys as ConnectionDefinition except cx_class and cx_code.
    /// </summary>
    public class DefinitionEntry
    {
        [JsonProperty("cx_number")]
        public JsonValue? CxNumber { get; set; }

        [JsonProperty("cx_name")]
        public JsonValue? CxName { get; set; }

        [JsonProperty("cx_attributes_file")]
        public JsonValue? CxAttributesFile { get; set; }

        [JsonProperty("cx_framing_condition")]
        public JsonValue? CxFramingCondition { get; set; }

        [JsonProperty("cx_framing_condition_category")]
        public JsonValue? CxFramingConditionCategory { get; set; }
    }
}
