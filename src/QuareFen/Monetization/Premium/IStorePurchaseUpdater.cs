/*
 * Declares one operation that applies a store purchase, given whether a user is logged in.
 */
using QuareFen.MSConnect.Data;

namespace QuareFen.Monetization.Premium;

public interface IStorePurchaseUpdater
{
    void UpdateStorePurchase(IPurchaseInfo purchase, bool isUserLogged);
}
