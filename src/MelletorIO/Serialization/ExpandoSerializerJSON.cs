/*
 * Converts a list to JSON text with JsonFx's JsonWriter, and reads JSON back by copying each
 * element of what JsonReader returns into a new list, which stays empty when the reader returns
 * null.
 */
using JsonFx.Json;
using System.Collections.Generic;
using System.Dynamic;

namespace Melletor.IO.Serialization
{
    public class ExpandoSerializerJSON
    {
        public static string Serialize(List<object> data) 
        {
            return new JsonWriter().Write(data);
        }

        public static List<object> Deserialize(string json)
        {
            List<object> result = new List<object>();
            dynamic data = new JsonReader().Read(json);

            if (data != null)
            {
                foreach (var element in data)
                {
                    result.Add(element);
                }
            }

            return result;
        }
    }
}
