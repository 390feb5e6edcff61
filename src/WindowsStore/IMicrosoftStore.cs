/*
 * Wraps Windows.Services.Store access: license checks, product lookup by in-app or store ID,
 * purchase prompts, customer IDs from an Azure access token, the campaign ID and trial
 * availability.
 */
using Windows.Services.Store;

namespace MiraLor.WindowsStore;

public interface IMicrosoftStore
{
    public Task<LicenseCheckResult> CheckLicensesAsync(IntPtr windowHandle);

    /// <summary>
    /// Overload that takes an owner window handle, unlike the overload below.
    /// </summary>
    public Task<StoreProduct> GetSellableProductAsync(IntPtr ownerWindowHandle, string inAppId);

    public Task<StoreProduct> GetSellableProductAsync(string inAppId);

    public Task<IEnumerable<StoreProduct>> GetSellableProductsAsync(IEnumerable<string> inAppsIds);

    public Task<StoreProduct> GetProductAppInfoAsync();

    public Task<StorePurchaseResult> PromptUserToPurchaseAsync(StoreProduct subscriptionStoreProduct);

    public Task<string> GetCustomerPurchaseStoreId(string azureAccessToken);

    public Task<string> GetCustomerCollectionsId(string azureAccessToken);

    public Task<string> GetCampaignId();

    public Task<StoreProduct> GetStoreProductAsync(string productStoreId);

    public Task<StoreProduct> GetPurchasedProductAsync(string inAppId);

    /// <summary>
    /// Maps each queried product store ID to whether a trial is available.
    /// </summary>
    public Task<IReadOnlyDictionary<string, bool>> IsTrialAvailableAsync(IEnumerable<string> productStoreIds);

    public Task<StorePurchaseResult> PromptUserToPurchaseAsync(StoreSku storeSku);
}

/// <summary>
/// Outcome of a refresh: refreshed, skipped or failed. It has no access modifier, so it is internal
/// to its assembly.
/// </summary>
enum RefreshStatus
{
    Reffreshed,
    Skipped,
    Failed
}
