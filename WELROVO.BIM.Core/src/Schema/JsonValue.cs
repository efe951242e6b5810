/*
 * Pairs a raw JSON value token with a type string that defaults to empty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WELROVO.BIM.Core.Schema;

public class JsonValue
  {
    [JsonProperty("value")]
    public JToken? Value { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; } = string.Empty;
  }
