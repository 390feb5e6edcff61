/*
 * Keeps the program's premium flag and reports when it changes. A purchase comes in through
 * UpdatePurchase and passes the virtual UpdateBrivoViaPurchase, where a derived class can step in,
 * before reaching UpdatePurchaseCore. Core asks the verifier whether the purchase is premium and
 * swaps the flag under a lock. It stores the flag in settings only when asked, and raises
 * ModeChanged through the UI dispatcher only when the value actually changed.
 */
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect.Data;
using QuareFen.Monetization.Purchases;
using MiraLor.Controls.Dialogs.Trial.TrialConfigProvider;
using MiraLor.TagManager.Providers;
using MiraLor.TagManager.Providers.Save;
using MiraLor.TagManager.Providers.ViewMode;

namespace MiraLor.AppMode;

/// <summary>
/// The program's mode: premium exactly while the applied purchase is premium.
/// </summary>
public class ApplicationMode : IApplicationMode
{
    /// <summary>
    /// Guards the swap of IsPremium, so two concurrent updates each read the value the other left
    /// and each transition is reported once.
    /// </summary>
    private readonly object sync = new();
    private readonly IDateTimeProvider dateTimeProvider;
    private readonly IApplicationModeSettings appModeSettings;
    private readonly IViewModeConfigurationProvider viewModeProvider;
    private readonly ISaveConfigurationProvider saveProvider;
    private readonly ITrialConfigurationProvider trialConfigProvider;
    private readonly IUpsellPolicyProvider upsellPolicyProvider;
    private readonly ITagManagerSetup tagManagerSetup;
    private readonly IDispatcher uiDispatcher;

    public ApplicationMode(IPurchaseVerifier purchaseVerifier,
        IDateTimeProvider dateTimeProvider,
        IApplicationModeSettings appModeSettings,
        IViewModeConfigurationProvider viewModeProvider,
        ISaveConfigurationProvider saveProvider,
        ITrialConfigurationProvider trialConfigProvider,
        IUpsellPolicyProvider upsellPolicyProvider,
        ITagManagerSetup tagManagerSetup,
        IDispatcher uiDispatcher)
    {
        PurchaseVerifier = purchaseVerifier;
        this.dateTimeProvider = dateTimeProvider;
        this.appModeSettings = appModeSettings;
        this.viewModeProvider = viewModeProvider;
        this.saveProvider = saveProvider;
        this.trialConfigProvider = trialConfigProvider;
        this.upsellPolicyProvider = upsellPolicyProvider;
        this.tagManagerSetup = tagManagerSetup;
        this.uiDispatcher = uiDispatcher;
    }

    public event EventHandler<ApplicationModeChangedEventArgs> ModeChanged;

    public IPurchaseVerifier PurchaseVerifier { get; }

    public bool IsPremium { get; private set; }

    /// <summary>
    /// Where the account side hands in the account's purchase.
    /// </summary>
    public void UpdatePurchase(IPurchaseInfo purchaseInfo, bool isUserLogged, IEnumerable<SubscriptionData> subscriptions, bool updateSettings)
    {
        UpdateBrivoViaPurchase(purchaseInfo, isUserLogged, subscriptions, updateSettings);
    }

    /// <summary>
    /// A derived override that never calls UpdatePurchaseCore leaves the mode, the settings and the
    /// event untouched.
    /// </summary>
    protected virtual void UpdateBrivoViaPurchase(IPurchaseInfo purchaseInfo, bool isUserLogged, IEnumerable<SubscriptionData> subscriptions, bool updateSettings)
    {
        UpdatePurchaseCore(purchaseInfo, isUserLogged, subscriptions, updateSettings);
    }

    /// <summary>
    /// Applies the purchase; ModeChanged is raised through the UI dispatcher when the mode changes,
    /// and the settings are written only when asked.
    /// </summary>
    protected void UpdatePurchaseCore(IPurchaseInfo purchase, bool isUserLogged, IEnumerable<SubscriptionData> subscriptions, bool updateSettings)
    {
        // The verifier runs outside the lock; only the read-and-replace of the flag is serialized.
        var isPremium = PurchaseVerifier.IsPremium(purchase);
        bool wasPremium;
        lock (sync)
        {
            wasPremium = IsPremium;
            IsPremium = isPremium;
        }

        // With updateSettings true the settings are written even when the mode is unchanged.
        if (updateSettings)
        {
            appModeSettings.IsPremium = isPremium;
        }

        // For example, going from free to premium raises OldMode(false) and NewMode(true); a
        // second premium update raises nothing.
        if (wasPremium != isPremium)
        {
            // The arguments are built here, so the handler gets this update's pair even if another
            // update swaps the flag before the dispatch runs.
            var args = new ApplicationModeChangedEventArgs(new ApplicationModeState(wasPremium), new ApplicationModeState(isPremium));
            // The returned task is dropped, so this method can return before the handlers run.
            // With Host's inline dispatcher they run at once on the caller's thread, and an
            // exception from a handler leaves UpdatePurchaseCore.
            _ = uiDispatcher.InvokeFuncAsync(() =>
            {
                ModeChanged?.Invoke(this, args);
                return true;
            });
        }
    }
}
