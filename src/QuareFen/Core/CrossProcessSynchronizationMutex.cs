namespace QuareFen.Core;

/// <summary>
/// A named mutex shared by the processes of this machine. CreatedNew tells whether this instance
/// created it; it is never owned, so it can be disposed on any thread, also after an await.
/// </summary>
public sealed class CrossProcessSynchronizationMutex : IDisposable
{
    private readonly Mutex mutex;

    public CrossProcessSynchronizationMutex(string name)
    {
        mutex = new Mutex(false, name, out bool createdNew);
        CreatedNew = createdNew;
    }

    public bool CreatedNew { get; }

    public void Dispose()
    {
        mutex.Dispose();
    }
}
