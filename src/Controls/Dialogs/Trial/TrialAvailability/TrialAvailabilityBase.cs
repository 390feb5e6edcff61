/*
 * Derived classes fill the in-app-to-trial map with SetTrialProperties and announce it with
 * OnInitialized. IsTrialAvailable only reads that map.
 */
using QuareFen.Core.Contracts.Interfaces;

namespace MiraLor.Controls.Dialogs.Trial.TrialAvailability;

/// <summary>
/// Which in-apps can be tried for free; empty until initialized.
/// </summary>
public abstract class TrialAvailabilityBase
{
    protected readonly ILogger logger;
    protected IReadOnlyDictionary<string, bool> trialAvailabilitiesCache = new Dictionary<string, bool>();

    protected TrialAvailabilityBase(ILogger logger)
    {
        this.logger = logger;
    }

    public event EventHandler Initialized;

    public bool IsInitialized { get; protected set; }

    public abstract Task Init();

    public abstract Task Refresh();

    public bool IsTrialAvailable(string inAppId)
    {
        // An unknown in-app and one mapped to false both answer false.
        return trialAvailabilitiesCache.TryGetValue(inAppId, out var isAvailable) && isAvailable;
    }

    protected void OnInitialized()
    {
        Initialized?.Invoke(this, EventArgs.Empty);
    }

    protected void SetTrialProperties(IReadOnlyDictionary<string, bool> trialAvailabilities)
    {
        trialAvailabilitiesCache = trialAvailabilities;
    }
}
