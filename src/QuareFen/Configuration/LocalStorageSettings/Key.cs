namespace QuareFen.Configuration.LocalStorageSettings;

/// <summary>
/// Where a setting is stored: its name within its category.
/// </summary>
public record Key(string Name, string Category);
