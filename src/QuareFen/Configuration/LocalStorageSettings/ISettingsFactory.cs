/*
 * Makes an empty settings object for a repository to fill from storage.
 */
namespace QuareFen.Configuration.LocalStorageSettings;

public interface ISettingsFactory<T> where T : ISettings
{
    T CreateSettings();
}
