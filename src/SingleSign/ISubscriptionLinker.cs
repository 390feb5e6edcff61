using MiraLor.WindowsStore;
using OfficeSuite.MSConnect.Data.SavePayment;

namespace MiraLor.SingleSign;

/// <summary>
/// Links the purchases made on this device to the signed-in account.
/// </summary>
public interface ISubscriptionLinker
{
    event EventHandler<PurchaseAssociatedEventArgs> PurchasesAssociatedToAccount;

    bool ShouldLink();

    Task<SavePaymentResult> Link(string account, string token, string clickedBy);

    bool HasNotAssociatedToAccountPurchase();
}
