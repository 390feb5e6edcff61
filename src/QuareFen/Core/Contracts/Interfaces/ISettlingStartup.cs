namespace QuareFen.Core.Contracts.Interfaces;

/// <summary>
/// A startup step whose work others can wait for.
/// </summary>
public interface ISettlingStartup
{
    Task WhenSettledAsync(CancellationToken cancellation);
}
