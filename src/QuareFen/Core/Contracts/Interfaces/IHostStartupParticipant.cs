namespace QuareFen.Core.Contracts.Interfaces;

/// <summary>
/// Called by the host once the program has started.
/// </summary>
public interface IHostStartupParticipant
{
    void OnStarted();
}
