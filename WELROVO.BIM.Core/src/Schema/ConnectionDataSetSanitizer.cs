/*
 * Removes every array-valued property from each object inside cx_attribute_groups and returns the
 * JSON re-serialized with indentation.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WELROVO.BIM.Core.Schema
{
  public static class ConnectionDataSetSanitizer
  {
    public static string RemoveArrayEntries(string json)
    {
      try
      {
        var jObject = JObject.Parse(json);

        if (jObject["cx_attribute_groups"] is not JObject cxAttributeGroups)
          return jObject.ToString(Formatting.Indented);

        foreach (var group in cxAttributeGroups.Properties())
        {
          if (group.Value is not JObject groupObject)
            continue;

          // Keys are collected into a list first, because removing properties while enumerating
          // them would break the enumeration.
          var arrayKeys = groupObject.Properties()
            .Where(p => p.Value.Type == JTokenType.Array)
            .Select(p => p.Name)
            .ToList();

          foreach (var key in arrayKeys)
            groupObject.Remove(key);
        }

        return jObject.ToString(Formatting.Indented);
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        // Malformed input yields an empty string, not an exception.
        return string.Empty;
      }
    }
  }
}
