using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Base {
  /// <summary>A decoded JSON object.</summary>
  public class JDictionary : Dictionary<object, object> {
    /// <summary>The object's JSON on one line.</summary>
    public string ToOneLine() {
      return JsonSerializer.Serialize(this);
    }
  }

  /// <summary>A decoded JSON array.</summary>
  public class JList : List<object> {
  }

  public static class JSON {
    /// <summary>
    /// Decodes JSON text to JDictionary, JList, string, long or double, bool or null.
    /// Throws JsonException on text that is not JSON.
    /// </summary>
    public static object JsonDecode(string json) {
      using (var doc = JsonDocument.Parse(json)) {
        return _Convert(doc.RootElement);
      }
    }

    private static object _Convert(JsonElement e) {
      switch (e.ValueKind) {
        case JsonValueKind.Object:
          var dict = new JDictionary();
          foreach (var p in e.EnumerateObject()) {
            dict[p.Name] = _Convert(p.Value);
          }
          return dict;
        case JsonValueKind.Array:
          var list = new JList();
          foreach (var v in e.EnumerateArray()) {
            list.Add(_Convert(v));
          }
          return list;
        case JsonValueKind.String:
          return e.GetString();
        case JsonValueKind.Number:
          return e.TryGetInt64(out var l) ? (object)l : e.GetDouble();
        case JsonValueKind.True:
          return true;
        case JsonValueKind.False:
          return false;
        default:
          return null;
      }
    }
  }
}
