/*
 * Immutable outcome of a Microsoft Store upgrade attempt, pairing the Store purchase status and
 * product with the saved payment data and a found flag. The four-argument constructor sets every
 * value, the three-argument one always marks the product as found, and ProductNotFoundResult
 * builds the not-found case.
 */
using OfficeSuite.MSConnect.Contracts;

namespace MiraLor.WindowsStore.GoPremiumUWP.GoPremiumUWPPrompt;

public class MicrosoftStoreUpgradeResult
{
    public MicrosoftStoreUpgradeResult(SavePaymentData paymentData, Windows.Services.Store.StorePurchaseStatus storePurchaseStatus, Windows.Services.Store.StoreProduct storeProduct)
        : this(isProductFound: true, paymentData: paymentData, purchaseStatus: storePurchaseStatus, storeProduct: storeProduct)
    {
    }

    public MicrosoftStoreUpgradeResult(bool isProductFound, SavePaymentData paymentData, Windows.Services.Store.StorePurchaseStatus purchaseStatus, Windows.Services.Store.StoreProduct storeProduct)
    {
        IsProductFound = isProductFound;
        PaymentData = paymentData;
        StorePurchaseStatus = purchaseStatus;
        StoreProduct = storeProduct;
    }

    public SavePaymentData PaymentData { get; }
    public Windows.Services.Store.StorePurchaseStatus StorePurchaseStatus { get; }
    public bool IsProductFound { get; }
    public Windows.Services.Store.StoreProduct StoreProduct { get; }

    /// <summary>
    /// This method generates a result where the product is not found.
    /// This also guarantees the handling logic will not react as found
    /// </summary>
    public static MicrosoftStoreUpgradeResult ProductNotFoundResult()
    {
        // Pairs not-found with ServerError and null payment data and product, the same status the
        // upgrader returns when it catches an exception.
        return new MicrosoftStoreUpgradeResult(isProductFound: false, paymentData: null, purchaseStatus: Windows.Services.Store.StorePurchaseStatus.ServerError, storeProduct: null);
    }
}
