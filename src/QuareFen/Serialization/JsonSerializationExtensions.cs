/*
 * Extension methods that serialize a value to a JSON string and parse it back with
 * System.Text.Json, driven by a caller-supplied JsonTypeInfo.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace QuareFen.Serialization;

public static class JsonSerializationExtensions
{
    public static string SerializeToJson<T>(this T value, JsonTypeInfo<T> typeInfo)
    {
        return JsonSerializer.Serialize(value, typeInfo);
    }

    public static T DeserializeFromJson<T>(this string json, JsonTypeInfo<T> typeInfo)
    {
        return JsonSerializer.Deserialize(json, typeInfo);
    }
}
