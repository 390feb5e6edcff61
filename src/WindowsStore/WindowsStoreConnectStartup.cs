/*
 * Initializes WindowsStoreConnect in the background once the host has started, and exposes a
 * settled task that completes when that attempt ends, whether it succeeds or fails, or completes
 * right away when disabled.
 */
namespace MiraLor.WindowsStore;

using System;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Threading.Tasks;

public sealed class WindowsStoreConnectStartup(
    Func<WindowsStoreConnect> connect,
    bool isEnabled,
    ILogger logger) : IHostStartupParticipant, ISettlingStartup
{
    private readonly Func<WindowsStoreConnect> connect = connect ?? throw new ArgumentNullException(nameof(connect));
    private readonly bool isEnabled = isEnabled;
    private readonly ILogger logger = logger ?? throw new ArgumentNullException(nameof(logger));
    /// <summary>
    /// Continuations run asynchronously, so code waiting on WhenSettledAsync does not run inline on
    /// the thread that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource settled =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void OnStarted()
    {
        if (!this.isEnabled)
        {
            this.settled.TrySetResult();
            return;
        }

        this.StartAsync().Forget(this.logger);
    }

    public Task WhenSettledAsync(CancellationToken cancellation)
    {
        return this.settled.Task.WaitAsync(cancellation);
    }

    private async Task StartAsync()
    {
        try
        {
            // Yields first so OnStarted returns before the factory and Init run.
            await Task.Yield();
            var windowsStoreConnect = this.connect();
            await windowsStoreConnect.Init();
        }
        finally
        {
            // Settles even when the factory or Init throws, so WhenSettledAsync never waits
            // forever.
            this.settled.TrySetResult();
        }
    }
}
