namespace QuareFen.Configuration.LocalStorageSettings;

/// <summary>
/// A category of settings that a settings repository loads and stores.
/// </summary>
public interface ISettings
{
}
