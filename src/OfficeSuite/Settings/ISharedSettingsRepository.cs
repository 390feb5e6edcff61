using QuareFen.Configuration.LocalStorageSettings;

namespace OfficeSuite.Settings;

/// <summary>
/// The settings that the program's processes share.
/// </summary>
public interface ISharedSettingsRepository : ISettingsRepository
{
}
