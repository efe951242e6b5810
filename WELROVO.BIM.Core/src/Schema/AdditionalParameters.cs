/*
 * Holds two optional string settings, each read from its JSON key through JsonUtility's
 * value-extractor converter.
 */
using WELROVO.BIM.Core.Utility;
using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Schema
{
  public class AdditionalParameters
  {
    [JsonProperty("plate_material"), JsonConverter(typeof(JsonUtility.ValueExtractorConverter<string>))]
    public string? PlateMaterial { get; set; }

    [JsonProperty("weld_type"), JsonConverter(typeof(JsonUtility.ValueExtractorConverter<string>))]
    public string? WeldType { get; set; }
  }
}
