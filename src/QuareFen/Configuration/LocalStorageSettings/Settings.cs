using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuareFen.Configuration.LocalStorageSettings;

/// <summary>
/// Base of a settings category: values are kept by key, read back as the property's type, and
/// fall back to the category's defaults while unset.
/// </summary>
public abstract class Settings : ISettings
{
    internal Dictionary<Key, object> Values { get; } = new();

    internal IReadOnlyCollection<Key> Keys => GetKeys();

    protected T GetProperty<T>(string propertyName)
    {
        if (Values.TryGetValue(GetKey(propertyName), out var value))
        {
            // Values read from storage stay JSON until asked for as a type.
            return value is JsonNode node ? node.Deserialize<T>() : (T)value;
        }

        return GetDefaultValue<T>(propertyName);
    }

    protected void SetProperty<T>(T value, string propertyName)
    {
        Values[GetKey(propertyName)] = value;
    }

    protected abstract T GetDefaultValue<T>(string propertyName);

    protected abstract IReadOnlyCollection<Key> GetKeys();

    protected abstract Key GetKey(string propertyName);
}
