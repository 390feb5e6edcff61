/*
 * Declares store upgrades that run either by in-app ID or by a product already found, each with a
 * clickedBy value.
 */
using Windows.Services.Store;

namespace MiraLor.WindowsStore.GoPremiumUWP.GoPremiumUWPPrompt;

public interface IMicrosoftStoreUpgrader
{
    Task<MicrosoftStoreUpgradeResult> Upgrade(string inAppId, string clickedBy);

    Task<StoreProduct> FindAsync(string inAppId);

    Task<MicrosoftStoreUpgradeResult> Upgrade(StoreProduct product, string clickedBy);
}
