/*
 * Converts between the account service's plan record and the purchase model that ApplicationMode's
 * verifier judges. ToPurchaseInfo builds a fresh model with no subscription lists.
 * ToPurchaseInfoModel makes sure a caller holds a PurchaseInfoModel.
 */
using OfficeSuite.MSConnect.Data;

namespace QuareFen.MSConnect.Data.Extensions;

public static class PurchaseInfoExtensions
{
    /// <summary>
    /// The account service's plan as a purchase; a status it names that is unknown here is None.
    /// </summary>
    public static IPurchaseInfo ToPurchaseInfo(this FeaturesResult features)
    {
        // The parse result is ignored, so a null or unknown status leaves the enum's default
        // value; numeric text still parses.
        Enum.TryParse(features.Status, ignoreCase: true, out PurchaseInfoStatus status);
        // Null Features or Available become empty maps, and the three subscription lists are
        // always empty.
        return new PurchaseInfoModel(
            status,
            features.PlanName,
            features.Expires,
            features.Features ?? new Dictionary<string, string>(),
            features.Available ?? new Dictionary<string, string>(),
            features.StorageSize,
            features.StorageTier,
            features.StorageTitle,
            Array.Empty<ExpiringSubscriptionData>(),
            Array.Empty<ExpiredSubscriptionData>(),
            Array.Empty<FullSlotsSubscriptionData>());
    }

    public static PurchaseInfoModel ToPurchaseInfoModel(this IPurchaseInfo purchase)
    {
        // A PurchaseInfoModel comes back as the same instance, not a copy.
        return purchase as PurchaseInfoModel ?? new PurchaseInfoModel(
            purchase.Status,
            purchase.PlanName,
            purchase.Expires,
            purchase.Features,
            purchase.Available,
            purchase.StorageSize,
            purchase.StorageTier,
            purchase.StorageTitle,
            purchase.ExpiringSubscriptions,
            purchase.ExpiredSubscriptions,
            purchase.FullSlotsSubscriptions);
    }
}
