/*
 * Holds one account purchase whose values never change after construction. Both constructors only
 * store their arguments. The short constructor fills the extra data with empty collections, zero
 * storage and a null storage title. PurchaseConsolidator builds its merged purchase through the
 * long constructor.
 */
namespace QuareFen.MSConnect.Data;

public class PurchaseInfoModel : IPurchaseInfo
{
    /// <summary>
    /// The storage tier is 0 here, so when PurchaseConsolidator orders by tier, this purchase loses
    /// to any premium purchase with a positive tier.
    /// </summary>
    public PurchaseInfoModel(PurchaseInfoStatus status, string planName, DateTime expires, IReadOnlyDictionary<string, string> features)
        : this(status, planName, expires, features, new Dictionary<string, string>(), 0, 0, null,
            Array.Empty<ExpiringSubscriptionData>(), Array.Empty<ExpiredSubscriptionData>(), Array.Empty<FullSlotsSubscriptionData>())
    {
    }

    /// <summary>
    /// No argument is checked or copied. The model keeps the caller's collections, so later changes
    /// to them show through these properties.
    /// </summary>
    public PurchaseInfoModel(PurchaseInfoStatus status, string planName, DateTime expires,
        IReadOnlyDictionary<string, string> features, IReadOnlyDictionary<string, string> available,
        long storageSize, int storageTier, string storageTitle,
        IReadOnlyList<ExpiringSubscriptionData> expiringSubscriptions,
        IReadOnlyList<ExpiredSubscriptionData> expiredSubscriptions,
        IReadOnlyList<FullSlotsSubscriptionData> fullSlotsSubscriptions)
    {
        Status = status;
        PlanName = planName;
        Expires = expires;
        Features = features;
        Available = available;
        StorageSize = storageSize;
        StorageTier = storageTier;
        StorageTitle = storageTitle;
        ExpiringSubscriptions = expiringSubscriptions;
        ExpiredSubscriptions = expiredSubscriptions;
        FullSlotsSubscriptions = fullSlotsSubscriptions;
    }

    public PurchaseInfoStatus Status { get; }
    public string PlanName { get; }
    public DateTime Expires { get; }
    public IReadOnlyDictionary<string, string> Features { get; }
    public IReadOnlyDictionary<string, string> Available { get; }
    public long StorageSize { get; }
    public int StorageTier { get; }
    public string StorageTitle { get; }
    public IReadOnlyList<ExpiringSubscriptionData> ExpiringSubscriptions { get; }
    public IReadOnlyList<ExpiredSubscriptionData> ExpiredSubscriptions { get; }
    public IReadOnlyList<FullSlotsSubscriptionData> FullSlotsSubscriptions { get; }
}
