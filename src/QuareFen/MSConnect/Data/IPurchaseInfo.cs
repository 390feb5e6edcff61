namespace QuareFen.MSConnect.Data;

/// <summary>
/// A plan: its features ("yes" where enabled) until it expires, and its storage.
/// </summary>
public interface IPurchaseInfo
{
    PurchaseInfoStatus Status { get; }
    string PlanName { get; }
    DateTime Expires { get; }
    IReadOnlyDictionary<string, string> Features { get; }
    IReadOnlyDictionary<string, string> Available { get; }
    long StorageSize { get; }
    int StorageTier { get; }
    string StorageTitle { get; }
    IReadOnlyList<ExpiringSubscriptionData> ExpiringSubscriptions { get; }
    IReadOnlyList<ExpiredSubscriptionData> ExpiredSubscriptions { get; }
    IReadOnlyList<FullSlotsSubscriptionData> FullSlotsSubscriptions { get; }
}
