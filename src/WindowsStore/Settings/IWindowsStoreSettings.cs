/*
 * Persists store purchases keyed by ID together with the last refresh time, and offers an event
 * carrying a DateTime. It also tracks which purchase IDs are occupied for anonymous use or for
 * accounts.
 */
using QuareFen.MSConnect.Data;

namespace MiraLor.WindowsStore.Settings;

public interface IWindowsStoreSettings
{
    event EventHandler<DateTime> PurchasesRefreshed;

    Dictionary<string, PurchaseInfoModel> StoredPurchases { get; }

    DateTime LastFeaturesRefreshUtc { get; }

    /// <summary>
    /// Saves purchases and the refresh time together in one call.
    /// </summary>
    void Save(Dictionary<string, PurchaseInfoModel> purchases, DateTime lastRefreshUtc);

    void OccupyPurchaseForAccount(string id);

    void OccupyPurchaseForAnonymous(string id);

    bool IsPurchaseOccupiedForAnonymous(string id);

    bool IsPurchaseOccupiedForAccount(string id);

    /// <summary>
    /// Takes only an ID, with no anonymous or account choice.
    /// </summary>
    void ReleasePurchase(string id);

    void Clear();
}
