// Stand-in for Windows.Data.Json (WinRT JSON), which needs Windows: hands on to System.Text.Json.
using System.Text.Json;

namespace Windows.Data.Json;

public sealed class JsonObject
{
    private readonly JsonElement element;

    private JsonObject(JsonElement element)
    {
        this.element = element;
    }

    /// <summary>
    /// Any JSON root passes here, while Windows' JsonObject.Parse rejects text that is not an
    /// object.
    /// </summary>
    public static JsonObject Parse(string input)
    {
        using var document = JsonDocument.Parse(input);
        return new JsonObject(document.RootElement.Clone());
    }

    public bool ContainsKey(string key) => element.TryGetProperty(key, out _);

    public JsonValue this[string key] => new JsonValue(element.GetProperty(key));
}

public sealed class JsonValue
{
    private readonly JsonElement element;

    internal JsonValue(JsonElement element)
    {
        this.element = element;
    }

    public string GetString() => element.GetString();
}
