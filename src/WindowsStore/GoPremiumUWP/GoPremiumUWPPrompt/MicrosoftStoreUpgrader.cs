using System.Diagnostics;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect;
using QuareFen.MSConnect.Features;
using QuareFen.Telemetry;
using QuareFen.UetAnalytics;
using MiraLor.WindowsStore.Campaign;
using OfficeSuite.MSConnect.Contracts;
using OfficeSuite.MSConnect.Data;
using OfficeSuite.MSConnect.Exceptions;

namespace MiraLor.WindowsStore.GoPremiumUWP.GoPremiumUWPPrompt;

/// <summary>
/// Drives an add-on purchase through the Store: find the product, show the purchase window, and on
/// success record the payment with the account service and refresh unlocked features. Failures come
/// back as a result, not as exceptions.
/// </summary>
public class MicrosoftStoreUpgrader : IMicrosoftStoreUpgrader
{
    private readonly IMSConnectService msConnectService;
    private readonly WindowsStoreConnect storeConnect;
    private readonly IMicrosoftStore store;
    private readonly ITelemetry telemetry;
    private readonly ILogger logger;
    private readonly IUetTracker uetTracker;
    private readonly IOwnerWindowHandle ownerWindow;
    private readonly IStoreProductNotFoundNotice productNotFound;
    private readonly IEnumerable<string> productFeatures;

    public MicrosoftStoreUpgrader(IMSConnectService msConnectService,
                                  WindowsStoreConnect storeConnect,
                                  IMicrosoftStore store,
                                  IProductRelevantFeatures productFeatures,
                                  ITelemetry telemetry,
                                  ILogger logger,
                                  IUetTracker uetTracker,
                                  IOwnerWindowHandle ownerWindow,
                                  IStoreProductNotFoundNotice productNotFound)
    {
        this.msConnectService = msConnectService;
        this.storeConnect = storeConnect;
        this.store = store;
        this.telemetry = telemetry;
        this.logger = logger;
        this.uetTracker = uetTracker;
        this.ownerWindow = ownerWindow;
        this.productNotFound = productNotFound;

        // The feature list is read once here, so later changes to the source are not picked up by
        // this instance.
        this.productFeatures = productFeatures.Features;
    }

    public Task<MicrosoftStoreUpgradeResult> Upgrade(string inAppId, string clickedBy)
    {
        // An empty promotion name means no promotion and is passed on to the saved payment as is.
        return UpgradeCore(inAppId: inAppId, promotionName: string.Empty, clickedBy: clickedBy);
    }

    public Task<MicrosoftStoreUpgradeResult> Upgrade(string inAppId, string promotionName, string clickedBy)
    {
        return UpgradeCore(inAppId: inAppId, promotionName: promotionName, clickedBy: clickedBy);
    }

    /// <summary>
    /// Returns null both when the Store does not offer the add-on and when the lookup throws, so
    /// callers cannot tell the two apart.
    /// </summary>
    public async Task<Windows.Services.Store.StoreProduct> FindAsync(string inAppId)
    {
        try
        {
            var handle = ownerWindow.Get();

            return await FindCoreAsync(handle, inAppId);
        }
        catch (ServerUnavailableException exc)
        {
            logger.LogInfo("Finding the in app failed: ", exc);
        }
        catch (Exception exc)
        {
            telemetry.SendException("Finding the in app failed: ", exc);
            logger.LogError("Finding the in app failed: ", exc);
        }

        return null;
    }

    public async Task<MicrosoftStoreUpgradeResult> Upgrade(Windows.Services.Store.StoreProduct product, string clickedBy)
    {
        // Only this overload rejects a null product, because the others look the product up
        // themselves.
        ArgumentNullException.ThrowIfNull(product);

        try
        {
            var handle = ownerWindow.Get();

            return await PurchaseAsync(product, string.Empty, clickedBy, handle);
        }
        catch (ServerUnavailableException exc)
        {
            logger.LogInfo("Upgrade failed for in app: ", exc);
        }
        catch (Exception exc)
        {
            telemetry.SendException("Upgrade failed for in app: ", exc);
            logger.LogError("Upgrade failed for in app: ", exc);
        }

        // Any caught failure is reported as ServerError with IsProductFound true. Only
        // ProductNotFoundResult sets it false.
        return new MicrosoftStoreUpgradeResult(paymentData: null, storePurchaseStatus: Windows.Services.Store.StorePurchaseStatus.ServerError, storeProduct: null);
    }

    private async Task<MicrosoftStoreUpgradeResult> UpgradeCore(string inAppId, string promotionName, string clickedBy)
    {
        try
        {
            var handle = ownerWindow.Get();

            var product = await FindCoreAsync(handle, inAppId);
            if (product == null)
            {
                // The notice is awaited before returning, so the caller gets its result only after
                // the user has seen it.
                await productNotFound.ShowAsync();

                return MicrosoftStoreUpgradeResult.ProductNotFoundResult();
            }

            return await PurchaseAsync(product, promotionName, clickedBy, handle);
        }
        catch (ServerUnavailableException exc)
        {
            logger.LogInfo("Upgrade failed for in app: ", exc);
        }
        catch (Exception exc)
        {
            telemetry.SendException("Upgrade failed for in app: ", exc);
            logger.LogError("Upgrade failed for in app: ", exc);
        }

        return new MicrosoftStoreUpgradeResult(paymentData: null, storePurchaseStatus: Windows.Services.Store.StorePurchaseStatus.ServerError, storeProduct: null);
    }

    /// <summary>
    /// Get the offer in the context of the current app. The offer must have either a
    /// consumable SKU or a durable with TreatAsUnmanagedEntitlement set to True in the
    /// in-app offer metadata.
    /// 
    /// More information about in-app offer metadata: https://docs.microsoft.com/windows/uwp/monetize/view-app-price-and-listing-information
    /// From the service:
    /// 
    /// "Allows the app to treat an unmanaged durable add-on entitlement as though it is
    /// managed by the Microsoft Store, enabling a trial-to-full-unlock functionality.
    /// This property can only be enabled for add-ons with the
    /// Durable or Subscription type, and only for those whose LicensingType is
    /// AssociatedWithAppAccount or
    /// AssociatedWithDeviceId.
    /// When this property is set to true, the app will receive an app license that
    /// includes this add-on entitlement, even if the entitlement is Active, Cancelled,
    /// or Expired.
    /// 
    /// Important  Make sure to set this property only for add-ons you fully expect
    /// the app to be able to manage. If this property is set for add-ons that cannot
    /// be managed, the app will receive incorrect entitlements for the add-ons.
    /// 
    /// When this property is set to true for Add-On Licensing Type AppAccount,
    /// Microsoft Store no longer restricts purchase of consumable product for same App User"
    /// </summary>
    public async Task<MicrosoftStoreUpgradeResult> Extend(string inAppId, string clickedBy)
    {
        try
        {
            var handle = ownerWindow.Get();

            // This goes straight to the Store, without the timing log or the not-found notice that
            // FindCoreAsync and UpgradeCore add.
            var product = await store.GetSellableProductAsync(handle, inAppId);

            if (product == null)
            {
                return MicrosoftStoreUpgradeResult.ProductNotFoundResult();
            }

            // Buys the last SKU of the product. This throws when Skus is empty, and the catch
            // below turns that into a ServerError result.
            var sku = product.Skus.Last();

            var purchaseResult = await store.PromptUserToPurchaseAsync(sku);

            return await HandleStorePurchase(purchaseResult, product, string.Empty, clickedBy, handle);
        }
        catch (ServerUnavailableException exc)
        {
            logger.LogInfo("Upgrade failed for in app: ", exc);
        }
        catch (Exception exc)
        {
            telemetry.SendException("Upgrade failed for in app: ", exc);
            logger.LogError("Upgrade failed for in app: ", exc);
        }

        return new MicrosoftStoreUpgradeResult(paymentData: null, storePurchaseStatus: Windows.Services.Store.StorePurchaseStatus.ServerError, storeProduct: null);
    }

    /// <summary>
    /// Searches the Store in the context of the current app. The offer must have
    /// either a consumable SKU or a durable with TreatAsUnmanagedEntitlement set to True
    /// in the in-app offer metadata.
    /// </summary>
    /// <param name="ownerWindowHandle"> ownerWindowHandle The handle of the window </param>
    /// <returns> the sellable product, or null when the Store does not offer it. </returns>
    private async Task<Windows.Services.Store.StoreProduct> FindCoreAsync(IntPtr ownerWindowHandle, string inAppId)
    {
        // The elapsed time also covers the Store's answer when the add-on is missing, which the
        // log line marks.
        var stopwatch = Stopwatch.StartNew();

        var product = await store.GetSellableProductAsync(ownerWindowHandle, inAppId);

        logger.LogInfo($"[MicrosoftStoreUpgrader] The Store answered for {inAppId} in {stopwatch.ElapsedMilliseconds} ms{(product == null ? ", without the add-on" : string.Empty)}.");

        return product;
    }

    private async Task<MicrosoftStoreUpgradeResult> PurchaseAsync(Windows.Services.Store.StoreProduct product, string promotionName, string clickedBy, IntPtr windowHandle)
    {
        logger.LogInfo($"[MicrosoftStoreUpgrader] Asking for the Store's purchase window for {product.InAppOfferToken}.");

        var stopwatch = Stopwatch.StartNew();

        var purchaseResult = await store.PromptUserToPurchaseAsync(product);

        // This log is written for every status, including cancellation, before any payment
        // handling happens.
        logger.LogInfo($"[MicrosoftStoreUpgrader] The Store's purchase window answered {purchaseResult.Status} after {stopwatch.ElapsedMilliseconds} ms.");

        return await HandleStorePurchase(purchaseResult, product, promotionName, clickedBy, windowHandle);
    }

    private async Task<MicrosoftStoreUpgradeResult> HandleStorePurchase(Windows.Services.Store.StorePurchaseResult purchaseResult, Windows.Services.Store.StoreProduct storeProduct, string promotion, string clickedBy, IntPtr windowHandle)
    {
        SavePaymentData paymentData = null;
        var purchaseStatus = purchaseResult.Status;

        // Payment data is saved only for Succeeded. Every other status returns with null payment
        // data and the Store's own status.
        if (purchaseStatus == Windows.Services.Store.StorePurchaseStatus.Succeeded)
        {
            // A success with no licence is treated as an error. The exception reaches the caller's
            // catch and the purchase is reported as ServerError.
            var license = await storeConnect.RefreshFromContext(storeProduct.InAppOfferToken, windowHandle) ?? throw new InvalidOperationException("The Store reported the purchase, but no licence for it.");

            // Logged-in users have the payment saved against their account and token. Otherwise
            // the payment is saved without an account.
            if (msConnectService.User.IsLogged)
            {
                var account = msConnectService.User.Account;
                var token = msConnectService.User.Token;

                paymentData = await storeConnect.SavePayment(account, token, license, promotion, clickedBy);

                // Features are refreshed only when the service answers "ok". Any other status
                // still returns the payment data to the caller.
                if (paymentData.SavePaymentResult.Status == "ok")
                {
                    var extendedFeaturesResult = await msConnectService.Api.GetExtendedFeatures(account, token, productFeatures, CancellationToken.None);

                    await msConnectService.HandlePurchaseData(extendedFeaturesResult, Enumerable.Empty<ChannelProductActivation>());
                }
            }
            else
            {
                paymentData = await storeConnect.SavePayment(license, promotion, clickedBy);

                if (paymentData.SavePaymentResult.Status == "ok")
                {
                    var extendedFeaturesResult = await msConnectService.Api.GetExtendedFeatures(productFeatures, CancellationToken.None);

                    await msConnectService.HandlePurchaseData(extendedFeaturesResult, Enumerable.Empty<ChannelProductActivation>());
                }
            }

            // The conversion is reported after every successful Store purchase, even when saving
            // the payment did not return "ok".
            TrackUetConversion(storeProduct, paymentData);
        }

        var result = new MicrosoftStoreUpgradeResult(paymentData, purchaseStatus, storeProduct);

        logger.LogInfo($"Store purchase status: {purchaseStatus}");
        // SavePaymentResult is checked for null here, though the branches above read its Status
        // without that check.
        if (paymentData != null && paymentData.SavePaymentResult != null)
        {
            logger.LogInfo($"Save payment result status: {paymentData.SavePaymentResult.Status}");
        }

        return result;
    }

    private void TrackUetConversion(Windows.Services.Store.StoreProduct storeProduct, SavePaymentData savePaymentData)
    {
        try
        {
            var payload = savePaymentData?.Payment?.Payload;
            // Missing payload fields fall back to false for trial, 0 for price and null for the
            // product and currency.
            var conversion = UetConversionFactory.Create(storeProduct.IsSubscription(), payload?.IsTrial ?? false, payload?.PurchaseProduct, storeProduct.InAppOfferToken, payload?.PriceMicros ?? 0, payload?.CurrencyCode);
            uetTracker.TrackConversion(conversion);
        }
        catch (Exception exc)
        {
            logger.LogError("UET conversion tracking failed: ", exc);
        }
    }
}
