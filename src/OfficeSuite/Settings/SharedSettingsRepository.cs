/*
 * Load reads the file, or the cached copy, and copies each known key's JSON into a Settings
 * object. Store and LoadAndStoreAtomic reread the file under the lock file, merge in the object's
 * values, write through a temporary file, diff against the last announced document, and notify
 * only after the lock is released. FileChanged runs the same diff for writes made elsewhere. When
 * this repository writes, its own watcher event then finds nothing new, which is how each change
 * is reported once. Settings objects must derive from the Settings base class, or the casts throw
 * InvalidCastException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.LocalStorage;

namespace OfficeSuite.Settings;

/// <summary>
/// Shared settings in one JSON file, an object of categories holding their keys' values. Writers
/// take a lock file, so an atomic load-modify-store holds across processes. The file is watched, so
/// the subscribers hear once of each change to the keys of their category, whoever wrote it: this
/// repository, another one over the same file, or another process.
/// </summary>
public class SharedSettingsRepository : ISharedSettingsRepository
{
    private readonly string path;
    private readonly object sync = new();
    private readonly List<Subscription> subscriptions = new();
    private readonly FileSystemWatcher watcher;
    private JsonObject cache;
    /// <summary>
    /// The document as of the last diff. It starts as the file content at construction, so values
    /// already present then are never reported.
    /// </summary>
    private JsonObject told;

    public SharedSettingsRepository(string path)
    {
        this.path = path;
        // GetFullPath gives a bare file name a folder; GetDirectoryName would otherwise return an
        // empty string, which CreateDirectory rejects.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(folder);
        told = Read();
        watcher = new FileSystemWatcher(folder, Path.GetFileName(path));
        watcher.Changed += FileChanged;
        watcher.Created += FileChanged;
        watcher.Renamed += FileChanged;
        // Watcher events arrive on other threads and can overlap with Store; the lock file
        // serializes their diffs.
        watcher.EnableRaisingEvents = true;
    }

    public T Load<T>(ISettingsFactory<T> factory) where T : ISettings
    {
        return Load(factory, DataLoadingMode.FromStorage);
    }

    public T Load<T>(ISettingsFactory<T> factory, DataLoadingMode dataLoadingMode) where T : ISettings
    {
        // FromCache reads the file only while nothing has been read yet. The cache also holds what
        // FileChanged last read, so it can contain another process's write.
        var document = dataLoadingMode == DataLoadingMode.FromCache && cache != null ? cache : Read();
        return Fill(factory.CreateSettings(), document);
    }

    public void Store<T>(T settings, ISettingsFactory<T> factory) where T : ISettings
    {
        Dictionary<string, List<string>> changes;
        // Rereading under the lock keeps keys and categories that other writers stored; only keys
        // present in this object's values are overwritten.
        using (Lock())
        {
            var document = Read();
            Apply(settings, document);
            Write(document);
            changes = Tell(document);
        }

        // Outside the lock, so a callback run without a context can store again; inside it, Lock
        // would retry forever against this thread's own handle.
        Notify(changes);
    }

    public void LoadAndStore<T>(Action<T> action, ISettingsFactory<T> factory) where T : ISettings
    {
        LoadAndStore(action, factory, DataLoadingMode.FromStorage);
    }

    /// <summary>
    /// Not atomic. If process A loads X=1, B stores X=2, and A's action changes only Y, A's Store
    /// writes X=1 back and B's change is lost.
    /// </summary>
    public void LoadAndStore<T>(Action<T> action, ISettingsFactory<T> factory, DataLoadingMode dataLoadingMode) where T : ISettings
    {
        var settings = Load(factory, dataLoadingMode);
        action(settings);
        Store(settings, factory);
    }

    public void LoadAndStoreAtomic<T>(Action<T> action, ISettingsFactory<T> factory) where T : ISettings
    {
        Dictionary<string, List<string>> changes;
        using (Lock())
        {
            var document = Read();
            var settings = Fill(factory.CreateSettings(), document);
            action(settings);
            Apply(settings, document);
            Write(document);
            changes = Tell(document);
        }

        Notify(changes);
    }

    /// <summary>
    /// The callback fires only for diffs that touch this category.
    /// </summary>
    public IDisposable SubscribeForValueChanges(string category, Action<IEnumerable<string>> onChanged, SynchronizationContext synchronizationContext)
    {
        var subscription = new Subscription(this, category, onChanged, synchronizationContext);
        lock (sync)
        {
            subscriptions.Add(subscription);
        }

        return subscription;
    }

    private static T Fill<T>(T settings, JsonObject document) where T : ISettings
    {
        var values = (QuareFen.Configuration.LocalStorageSettings.Settings)(object)settings;
        foreach (var key in values.Keys)
        {
            // A missing category or key leaves the value unset, so GetProperty falls back to its
            // default; a key stored as JSON null is kept as null.
            if ((document[key.Category] as JsonObject)?.TryGetPropertyValue(key.Name, out var value) == true)
            {
                // Cloned because a JsonNode can belong to only one parent; sharing it would tie
                // the settings value to this document.
                values.Values[key] = value?.DeepClone();
            }
        }

        return settings;
    }

    private static void Apply<T>(T settings, JsonObject document) where T : ISettings
    {
        foreach (var (key, value) in ((QuareFen.Configuration.LocalStorageSettings.Settings)(object)settings).Values)
        {
            // Values set through SetProperty are still plain objects and are serialized with
            // default options.
            var node = value is JsonNode json ? json.DeepClone() : JsonSerializer.SerializeToNode(value);
            if (document[key.Category] is not JsonObject category)
            {
                // A category that is absent, or not an object, is replaced by a new object.
                document[key.Category] = category = new JsonObject();
            }

            category[key.Name] = node;
        }
    }

    /// <summary>
    /// Answers the key names, by category, in which the document differs from the one last told,
    /// and keeps it as told. Called under the lock file, so each change is told once.
    /// </summary>
    private Dictionary<string, List<string>> Tell(JsonObject document)
    {
        var changes = new Dictionary<string, List<string>>();
        // The union also reports categories that vanished, with each of their former keys.
        foreach (var name in document.Select(category => category.Key).Union(told.Select(category => category.Key)))
        {
            var now = document[name] as JsonObject ?? new JsonObject();
            var before = told[name] as JsonObject ?? new JsonObject();
            // A missing key and one set to JSON null both read as null, so changing one into the
            // other is not reported.
            var keys = now.Select(key => key.Key).Union(before.Select(key => key.Key)).Where(key => !JsonNode.DeepEquals(now[key], before[key])).ToList();
            if (keys.Count > 0)
            {
                changes[name] = keys;
            }
        }

        // Cloned, so later edits to the document cannot alter what counts as already told.
        told = (JsonObject)document.DeepClone();
        return changes;
    }

    private void FileChanged(object sender, FileSystemEventArgs e)
    {
        Dictionary<string, List<string>> changes;
        try
        {
            using (Lock())
            {
                changes = Tell(Read());
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            // A writer that writes the file in place is still at it; its last change event follows.
            return;
        }

        Notify(changes);
    }

    private JsonObject Read()
    {
        // A missing file, or a root that is not an object, reads as empty; invalid JSON throws
        // JsonException.
        var document = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
        cache = (JsonObject)document.DeepClone();
        return document;
    }

    private void Write(JsonObject document)
    {
        var temporary = path + ".tmp";
        // Replacing the file in a single move means readers see either the old content or the new
        // content, never a partial write.
        File.WriteAllText(temporary, document.ToJsonString());
        File.Move(temporary, path, overwrite: true);
        cache = (JsonObject)document.DeepClone();
    }

    /// <summary>
    /// Holds the lock file open with no sharing; other writers, here or in another process, wait.
    /// </summary>
    private FileStream Lock()
    {
        while (true)
        {
            try
            {
                // FileShare.None also refuses a second open from this process, so it serializes
                // threads here as well. The lock file is left in place.
                return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                // Retries every 10 ms with no limit.
                Thread.Sleep(10);
            }
        }
    }

    private void Notify(Dictionary<string, List<string>> changes)
    {
        List<Subscription> current;
        lock (sync)
        {
            // A snapshot, so callbacks can subscribe or dispose while notification runs.
            current = subscriptions.ToList();
        }

        foreach (var subscription in current)
        {
            if (changes.TryGetValue(subscription.Category, out var names))
            {
                subscription.Post(names);
            }
        }
    }

    private sealed class Subscription(SharedSettingsRepository repository, string category, Action<IEnumerable<string>> onChanged, SynchronizationContext context) : IDisposable
    {
        public string Category { get; } = category;

        public void Post(List<string> names)
        {
            if (context == null)
            {
                onChanged(names);
            }
            else
            {
                // Without a context the callback runs on the writer's thread or the watcher's
                // thread.
                context.Post(_ => onChanged(names), null);
            }
        }

        public void Dispose()
        {
            lock (repository.sync)
            {
                // Disposing twice does nothing more, since Remove then finds nothing.
                repository.subscriptions.Remove(this);
            }
        }
    }
}
