namespace QuareFen.Configuration.LocalStorageSettings;

/// <summary>
/// Marks a settings interface whose typed repository extension methods are generated under the
/// given name.
/// </summary>
[AttributeUsage(AttributeTargets.Interface)]
public sealed class GenerateSettingsRepositoryExtensionMethodsAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
