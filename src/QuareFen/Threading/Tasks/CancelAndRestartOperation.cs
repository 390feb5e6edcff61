/*
 * Keeps at most one live cancellation source: BeginOperation cancels the current one and installs
 * a new one, and EndOperation clears it only while still current, then disposes it.
 */
namespace QuareFen.Threading.Tasks;

/// <summary>
/// Keeps one running operation: beginning a new one cancels the one before.
/// </summary>
public class CancelAndRestartOperation
{
    private readonly object sync = new();
    private CancellationTokenSource current;

    public CancellationTokenSource BeginOperation()
    {
        var tokenSource = new CancellationTokenSource();
        lock (sync)
        {
            current?.Cancel();
            current = tokenSource;
        }

        return tokenSource;
    }

    public void EndOperation(CancellationTokenSource tokenSource)
    {
        lock (sync)
        {
            // A later BeginOperation may have replaced it, and clearing then would drop the newer
            // source.
            if (current == tokenSource)
            {
                current = null;
            }
        }

        tokenSource.Dispose();
    }
}
