// Stand-in for the JsonFx library (not served by the package registry): only the JsonWriter.Write
// and JsonReader.Read calls the project makes, handed on to System.Text.Json. Objects are read back
// as ExpandoObject, arrays as object[], numbers as int, long or double.
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;

namespace JsonFx.Json
{
    public class JsonWriter
    {
        public string Write(object value)
        {
            return JsonSerializer.Serialize(value);
        }
    }

    public class JsonReader
    {
        public object Read(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            using (var document = JsonDocument.Parse(json))
                return ToObject(document.RootElement);
        }

        private static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    IDictionary<string, object> expando = new ExpandoObject();
                    foreach (var property in element.EnumerateObject())
                        expando[property.Name] = ToObject(property.Value);
                    return expando;
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(ToObject).ToArray();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    if (element.TryGetInt32(out var i)) return i;
                    if (element.TryGetInt64(out var l)) return l;
                    return element.GetDouble();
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
