namespace QuareFen.LocalStorage;

public enum DataLoadingMode
{
    /// <summary>Reads the storage.</summary>
    FromStorage,
    /// <summary>Takes what this repository last read or wrote, reading the storage only the first time.</summary>
    FromCache
}
