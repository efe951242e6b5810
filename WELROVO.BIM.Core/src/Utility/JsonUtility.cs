using CsvHelper.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace WELROVO.BIM.Core.Utility;
public static class JsonUtility
{
    private static ILogger Log => LogProvider.GetLogger(typeof(JsonUtility));

    // --------------------------------------------
    // Serialize to string
    // --------------------------------------------
    public static string Serialize<T>(T obj, bool indented = true)
    {
        var settings = new JsonSerializerSettings
        {
            Formatting = indented ? Formatting.Indented : Formatting.None
        };

        Log.Information("Serializing object of type " + typeof(T).Name + "...");
        return JsonConvert.SerializeObject(obj, settings);
    }

    // --------------------------------------------
    // Deserialize from string
    // --------------------------------------------
    public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json)!;

    /// <summary>
    /// Serializes an object to a file.
    /// </summary>
    public static void SerializeToFile<T>(T obj, string filePath, bool indented = true)
    {
        // Serialization runs outside the try, so its errors reach the caller. Only write failures
        // are logged and swallowed, and the caller gets no signal of them.
        string json = Serialize(obj, indented);
        try
        {
            File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
            Log.Information("JSON has been successfully written to: " + filePath);
        }
        catch (Exception ex)
        {
            Log.Error("Error writing JSON to file " + filePath + ": " + ex.Message);
        }

    }

    // --------------------------------------------
    // Deserialize from file
    // --------------------------------------------
    public static T? DeserializeFromFile<T>(string filePath)
    {
        // Returns default, which is null for reference types, when reading or parsing fails. A
        // file containing JSON null also yields null.
        try
        {
            string json = File.ReadAllText(filePath);
            Log.Information("Deserializing JSON from file: " + filePath + "...");
            return Deserialize<T>(json);
        }
        catch (Exception ex)
        {
            Log.Error("Error reading or deserializing JSON from file " + filePath + ": " + ex.Message);
            return default;
        }
    }

    // --------------------------------------------
    // Convert CSV to JSON
    // --------------------------------------------
    public static string ConvertCsvToJson<T, TMap>(string csvFilePath, bool jsonIndented = true)
        where TMap : ClassMap<T>, new()
    {
        // An empty or whitespace path is also reported as ArgumentNullException.
        if (string.IsNullOrWhiteSpace(csvFilePath))
        {
            Log.Error("CSV file path must be provided.");
            throw new ArgumentNullException(nameof(csvFilePath), "CSV file path must be provided.");
        }

        Log.Information($"Converting CSV to JSON from file: {csvFilePath}...");

        // Invariant culture makes number parsing independent of the machine locale. Null
        // MissingFieldFound and HeaderValidated let absent columns map to defaults instead of
        // throwing. Headers are trimmed before they are matched to the map.
        var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            HeaderValidated = null,
            IgnoreBlankLines = true,
            PrepareHeaderForMatch = args => args.Header.Trim()
        };

        using var reader = new StreamReader(csvFilePath);
        using var csv = new CsvHelper.CsvReader(reader, config);
        csv.Context.RegisterClassMap<TMap>();

        // GetRecords is lazy, so the list reads every row while the reader is still open.
        var records = new List<T>(csv.GetRecords<T>());
        return Serialize(records, jsonIndented);
    }

    /// <summary>
    /// Reads and writes a value wrapped as {"value": ..., "type": ...}. On read, "type" is ignored.
    /// </summary>
    public class ValueExtractorConverter<T> : JsonConverter<T>
    {
        public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var jobj = JObject.Load(reader);
            // The incoming object must have a "value" property.
            return jobj["value"]!.ToObject<T>();
        }

        public override void WriteJson(JsonWriter writer, T? value, JsonSerializer serializer)
        {
            if(value is null) return;
            var jobj = new JObject
            {
                ["value"] = JToken.FromObject(value!),
                ["type"] = GetTypeString(typeof(T))
            };
            jobj.WriteTo(writer);
        }

        /// <summary>
        /// A Nullable type reports its underlying type, so int? gives "integer". Other types use
        /// the lowercased type name, so DateTime gives "datetime".
        /// </summary>
        private static string GetTypeString(Type type)
        {
            if (type != null && Nullable.GetUnderlyingType(type) != null)
            {
                type = Nullable.GetUnderlyingType(type)!; // Handle nullable types
            }
            return type switch
            {
                Type t when t == typeof(int) => "integer",
                Type t when t == typeof(string) => "string",
                Type t when t == typeof(double) => "double",
                Type t when t == typeof(bool) => "boolean",
                _ => type!.Name.ToLowerInvariant()
            };
        }
    }
}
