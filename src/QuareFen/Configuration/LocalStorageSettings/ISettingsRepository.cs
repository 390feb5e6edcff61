using QuareFen.LocalStorage;

namespace QuareFen.Configuration.LocalStorageSettings;

public interface ISettingsRepository
{
    T Load<T>(ISettingsFactory<T> factory) where T : ISettings;

    T Load<T>(ISettingsFactory<T> factory, DataLoadingMode dataLoadingMode) where T : ISettings;

    void Store<T>(T settings, ISettingsFactory<T> factory) where T : ISettings;

    void LoadAndStore<T>(Action<T> action, ISettingsFactory<T> factory) where T : ISettings;

    void LoadAndStore<T>(Action<T> action, ISettingsFactory<T> factory, DataLoadingMode dataLoadingMode) where T : ISettings;

    /// <summary>
    /// Loads, changes and stores with no other writer in between, in this process or another.
    /// </summary>
    void LoadAndStoreAtomic<T>(Action<T> action, ISettingsFactory<T> factory) where T : ISettings;

    /// <summary>
    /// Calls back once with the names of the keys of the category that each change to the stored
    /// settings changed, whoever made it, posted to the given context when there is one.
    /// </summary>
    IDisposable SubscribeForValueChanges(string category, Action<IEnumerable<string>> onChanged, SynchronizationContext synchronizationContext);
}
