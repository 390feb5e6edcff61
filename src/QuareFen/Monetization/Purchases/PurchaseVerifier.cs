using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect.Data;

namespace QuareFen.Monetization.Purchases;

/// <summary>
/// Premium while the purchase has not expired (UTC) and enables at least one feature.
/// </summary>
public class PurchaseVerifier(IDateTimeProvider dateTimeProvider) : IPurchaseVerifier
{
    public const string Enabled = "yes";

    public bool IsPremium(IPurchaseInfo purchase)
    {
        return purchase != null
            && purchase.Expires > dateTimeProvider.UtcNow
            && purchase.Features != null
            && purchase.Features.Values.Any(value => value == Enabled);
    }
}
