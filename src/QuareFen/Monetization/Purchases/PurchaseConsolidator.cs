using QuareFen.MSConnect.Data;

namespace QuareFen.Monetization.Purchases;

/// <summary>
/// Turns several purchases into the one that decides the premium state.
/// </summary>
public class PurchaseConsolidator(IPurchaseVerifier purchaseVerifier)
{
    /// <summary>
    /// The premium purchases merged: the latest expiry, every feature any of them enables, and the
    /// highest storage tier with its size and title. With none premium, the latest-expiring one.
    /// </summary>
    public IPurchaseInfo Consolidate(IEnumerable<IPurchaseInfo> purchases)
    {
        var all = purchases.Where(purchase => purchase != null).ToList();
        var premium = all.Where(purchaseVerifier.IsPremium).ToList();
        if (premium.Count == 0)
        {
            return all.OrderByDescending(purchase => purchase.Expires).FirstOrDefault();
        }

        var latest = premium.OrderByDescending(purchase => purchase.Expires).First();
        var storage = premium.OrderByDescending(purchase => purchase.StorageTier).First();
        var features = new Dictionary<string, string>();
        var available = new Dictionary<string, string>();
        foreach (var purchase in premium)
        {
            Merge(features, purchase.Features);
            Merge(available, purchase.Available);
        }

        return new PurchaseInfoModel(latest.Status, latest.PlanName, latest.Expires, features, available,
            storage.StorageSize, storage.StorageTier, storage.StorageTitle,
            premium.SelectMany(p => p.ExpiringSubscriptions ?? []).ToArray(),
            premium.SelectMany(p => p.ExpiredSubscriptions ?? []).ToArray(),
            premium.SelectMany(p => p.FullSlotsSubscriptions ?? []).ToArray());
    }

    private static void Merge(Dictionary<string, string> into, IReadOnlyDictionary<string, string> features)
    {
        foreach (var (name, value) in features ?? new Dictionary<string, string>())
        {
            if (value == PurchaseVerifier.Enabled || !into.ContainsKey(name))
            {
                into[name] = value;
            }
        }
    }
}
