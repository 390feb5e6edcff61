/*
 * Decides whether a purchase counts as premium; PurchaseVerifier implements it.
 */
using QuareFen.MSConnect.Data;

namespace QuareFen.Monetization.Purchases;

public interface IPurchaseVerifier
{
    bool IsPremium(IPurchaseInfo purchase);
}
