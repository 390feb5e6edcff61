/*
 * Wraps the Windows Store API so the app can look up add-ons, check whether trials are available,
 * read the app license and its active add-on subscriptions, start purchases and fetch customer IDs
 * and the campaign ID. Each public call gets a fresh default StoreContext, and passes it the owner
 * window when a handle is given. Queries for sellable add-ons all go through
 * SearchForSellableAddOnsByInAppId, which matches Store results to the requested in-app IDs by
 * offer token and drops IDs that are missing or unsupported. The in-app ID settings are read once
 * in the constructor and reused by every later call.
 */
using QuareFen.Core.Contracts.Interfaces;
using MiraLor.WindowsStore.InApps;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Services.Store;
using WinRT.Interop;

namespace MiraLor.WindowsStore
{
    public class MicrosoftStore : IMicrosoftStore
    {
        private const string PublisherUserId = "OfficeSuite";
        private const int MaxRequestsNumber = 1;
        private const string SubscriptionKind = "Durable";
        private const string DeveloperManagedConsumableKind = "UnmanagedConsumable";
        /// <summary>
        /// Product-kind strings must match the ProductKind values the Store reports, because
        /// IsConsumable compares them exactly.
        /// </summary>
        private const string StoreManagedConsumableKind = "Consumable"; // a.k.a: Managed consumable


        private readonly string[] subscriptionKinds = new[] { SubscriptionKind };
        private readonly string[] consumableKinds = new[] { DeveloperManagedConsumableKind, StoreManagedConsumableKind };

        private readonly IMicrosoftStoreInAppIdsProvider inAppIds;
        private readonly QuareFen.Telemetry.ITelemetry telemetry;
        private readonly ILogger logger;

        /// <summary>
        /// Copied from the provider at construction, so later changes in the provider are not seen
        /// here.
        /// </summary>
        private string oneOffApplicationId;
        private string oneOffInAppId;

        /// <summary>
        /// Allow-list of in-app offer tokens; when it is empty, skipCheckForSupportedId makes every
        /// token pass.
        /// </summary>
        private HashSet<string> supportedProducts;
        private bool skipCheckForSupportedId;

        public MicrosoftStore(IMicrosoftStoreInAppIdsProvider inAppIds, QuareFen.Telemetry.ITelemetry telemetry, ILogger logger)
        {
            this.inAppIds = inAppIds;
            this.telemetry = telemetry;
            this.logger = logger;

            oneOffApplicationId = inAppIds.OneOffStoreProductId;
            oneOffInAppId = inAppIds.OneOffInAppId;

            // For example, if the provider lists no supported IDs, the set is empty,
            // skipCheckForSupportedId becomes true, and every found add-on counts as supported.
            supportedProducts = inAppIds.SupportedInAppIds.ToHashSet();
            skipCheckForSupportedId = supportedProducts.Count == 0;
        }
        /// <summary>
        /// Keys are offer tokens taken from the products the Store returns, so unknown or
        /// unsupported IDs are simply left out of the map; duplicate IDs in the input would give
        /// duplicate keys and make ToDictionary throw.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, bool>> IsTrialAvailableAsync(IEnumerable<string> productStoreIds)
        {
            IEnumerable<StoreProduct> sellableProducts = await GetSellableProductsAsync(productStoreIds);
            return sellableProducts.ToDictionary(product => product.InAppOfferToken, product => IsTrialAvailableCore(product));
        }

        public async Task<LicenseCheckResult> CheckLicensesAsync(IntPtr windowHandle)
        {
            StoreContext context;
            // A zero handle means no owner window, so the context is not tied to any window.
            if (windowHandle != IntPtr.Zero)
            {
                context = GetContext(windowHandle);
            }
            else
            {
                context = GetContext();
            }
            StoreAppLicense appLicense = await context.GetAppLicenseAsync();
            // The one-off result and the subscription list both come from the same license
            // snapshot.
            AppLicenseCheckResult appLicenseCheckResult = CheckAppLicense(appLicense);
            IEnumerable<StoreLicense> subscriptionLicenses = GetSubscriptionLicenses(appLicense);
            LicenseCheckResult licensesCheckResult = new LicenseCheckResult(appLicenseCheckResult, subscriptionLicenses);

            return licensesCheckResult;
        }

        /// <summary>
        /// Only Durable products are requested; the result is null when the ID is not found, is not
        /// supported or the query reports an error.
        /// </summary>
        public async Task<StoreProduct> GetSellableProductAsync(IntPtr ownerWindowHandle, string inAppId)
        {
            StoreContext context = GetContext(ownerWindowHandle);
            return await GetSellableProductCoreAsync(context, inAppId, subscriptionKinds);
        }
        public async Task<StoreProduct> GetSellableProductAsync(string inAppId)
        {
            StoreContext context = GetContext();
            return await GetSellableProductCoreAsync(context, inAppId, subscriptionKinds);
        }

        public async Task<IEnumerable<StoreProduct>> GetSellableProductsAsync(IEnumerable<string> inAppsIds)
        {
            StoreContext context = GetContext();
            return await GetSellableProductsCoreAsync(context, inAppsIds, subscriptionKinds);
        }
      
        #region Microsoft store helpers
        /// <summary>
        /// Returns null when the Store query finds no product for the running app.
        /// </summary>
        public async Task<StoreProduct> GetProductAppInfoAsync()
        {
            StoreContext context = GetContext();

            // "My current app"
            // more details :
            // https://docs.microsoft.com/en-us/uwp/api/windows.services.store.storecontext.GetStoreProductForCurrentAppAsync
            StoreProductResult product = await context.GetStoreProductForCurrentAppAsync();

            return product.Product;
        }

        /// <summary>
        /// The Store shows its own purchase dialog; for a desktop app the product must come from a
        /// context that was given an owner window.
        /// </summary>
        public async Task<StorePurchaseResult> PromptUserToPurchaseAsync(StoreProduct subscriptionStoreProduct)
        {
            return await subscriptionStoreProduct.RequestPurchaseAsync();
        }

        public async Task<StorePurchaseResult> PromptUserToPurchaseAsync(StoreSku storeSku)
        {
            return await storeSku.RequestPurchaseAsync();
        }

        /// <summary>
        /// Both customer-ID calls send the same fixed publisher user ID with the caller's access
        /// token.
        /// </summary>
        public async Task<string> GetCustomerPurchaseStoreId(string azureAccessToken)
        {
            return await GetContext().GetCustomerPurchaseIdAsync(azureAccessToken, PublisherUserId);
        }

        public async Task<string> GetCustomerCollectionsId(string azureAccessToken)
        {
            return await GetContext().GetCustomerCollectionsIdAsync(azureAccessToken, PublisherUserId);
        }

        public async Task<string> GetCampaignId()
        {
            var context = GetContext();

            //There are 2 ways to get the campaign id in order:
            //1. Using StoreProduct
            var product = await context.GetStoreProductForCurrentAppAsync();
            // The SKU the user owns is checked first; if the app has no product or no owned SKU,
            // the code falls back to the license.
            if (product.Product != null)
            {
                var sku = product.Product.Skus.FirstOrDefault(s => s.IsInUserCollection);
                if (sku != null)
                {
                    return sku.CollectionData.CampaignId;
                }
            }

            // 2. License
            var license = await context.GetAppLicenseAsync();
            // The license's extended JSON data is read as a JSON object; the campaign ID is taken
            // from the customPolicyField1 key, and the result is an empty string when that key is
            // missing.
            var data = JsonObject.Parse(license.ExtendedJsonData);
            if (data.ContainsKey("customPolicyField1"))
            {
                return data["customPolicyField1"].GetString();
            }

            return string.Empty;
        }

        public async Task<StoreProduct> GetStoreProductAsync(string productStoreId)
        {
            StoreContext context = GetContext();
            // This looks the product up by its Store ID, unlike the sellable queries, which match
            // on the offer token.
            StoreProductQueryResult storeProductsQueryResult = await context.GetStoreProductsAsync(subscriptionKinds, new[] { productStoreId });
            return SearchForProduct(productStoreId, storeProductsQueryResult);
        }

        public async Task<StoreProduct> GetPurchasedProductAsync(string inAppId)
        {
            StoreContext context = GetContext();
            // get user collection
            StoreProductQueryResult userCollection = await context.GetUserCollectionAsync(new[] { SubscriptionKind });
            // Returns the first owned Durable product whose offer token equals inAppId, or null if
            // there is none.
            return userCollection.Products.Values.FirstOrDefault(p => p.InAppOfferToken.Equals(inAppId));
        }

        #endregion
        #region Privates methods

        private StoreContext GetContext()
        {
            StoreContext context = StoreContext.GetDefault();
            return context;
        }

        /// <summary>
        /// Binding the context to an owner window lets Store dialogs opened from it appear over
        /// that window in a desktop (Win32) app.
        /// </summary>
        private StoreContext GetContext(IntPtr ownerHandle)
        {
            StoreContext context = StoreContext.GetDefault();
            SetWindowOwner(ownerHandle, context);
            return context;
        }

        private void SetWindowOwner(IntPtr ownerWindowHanle, StoreContext context)
        {
            InitializeWithWindow.Initialize(context, ownerWindowHanle);
        }

        private StoreProduct SearchForProduct(string productId, StoreProductQueryResult productsQueryResult)
        {
            // A query error is only logged; callers get null, the same result as for a product
            // that is not found.
            if (productsQueryResult.ExtendedError != null)
            {
                logger.LogInfo($"{nameof(MicrosoftStore)}: Something went wrong while getting the user add-ons. ExtendedError: {productsQueryResult.ExtendedError}");
                return null;
            }

            if (productsQueryResult.Products.TryGetValue(productId, out StoreProduct product))
            {
                return product;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the order of the requested IDs: each one is looked up among the returned products
        /// by its offer token, then kept if it is a consumable or is in the allow-list, and
        /// otherwise logged and skipped.
        /// </summary>
        private IEnumerable<StoreProduct> SearchForSellableAddOnsByInAppId(IEnumerable<string> inAppsIds, StoreProductQueryResult storeProductsQueryResult)
        {
            if (storeProductsQueryResult.ExtendedError != null)
            {
                logger.LogInfo($"{nameof(MicrosoftStore)}: Something went wrong while getting Microsoft Store add-ons. ExtendedError:{storeProductsQueryResult.ExtendedError}");
                return Enumerable.Empty<StoreProduct>();
            }

            List<StoreProduct> result = new List<StoreProduct>();
            // The returned products must have distinct offer tokens, because ToDictionary throws
            // on a duplicate key.
            var storeProducts = storeProductsQueryResult.Products.Values.ToDictionary(p => p.InAppOfferToken, p => p);

            foreach (var inAppId in inAppsIds)
            {
                if (storeProducts.TryGetValue(inAppId, out StoreProduct storeProduct))
                {
                    // Consumables skip the allow-list, so they are kept even when
                    // supportedProducts does not name them.
                    if (IsConsumable(storeProduct))
                    {
                        result.Add(storeProduct);
                    }
                    else if (IsInAppSupported(inAppId))
                    {
                        result.Add(storeProduct);
                    }
                    else
                    {
                        logger.LogInfo($"{nameof(MicrosoftStore)}: InApp '{inAppId}' is not supported. Supported subscription ids: '{string.Join(", ", supportedProducts)}'.");
                    }
                }
                else
                {
                    // A missing ID is also sent to telemetry at Error severity, while an
                    // unsupported ID is only logged.
                    string errorMessage = $"InApp '{inAppId}' not found in Microsoft Store.";
                    logger.LogInfo($"{nameof(MicrosoftStore)}: {errorMessage}");
                    telemetry.SendMessage(errorMessage, QuareFen.Telemetry.SeverityLevel.Error, false);
                }
            }

            return result;
        }
        private bool IsTrialAvailableCore(StoreProduct product)
        {
            return product.IsTrial();
        }
        private async Task<StoreProduct> GetSellableProductCoreAsync(StoreContext context, string inAppId, IEnumerable<string> productKinds)
        {
            StoreProductQueryResult storeProductsQueryResult = await context.GetAssociatedStoreProductsAsync(productKinds);
            // Wraps the single ID in an array so it can share the batch filter; FirstOrDefault
            // turns an empty result into null.
            StoreProduct sellableProduct = SearchForSellableAddOnsByInAppId(new[] { inAppId }, storeProductsQueryResult).FirstOrDefault();
            return sellableProduct;
        }
        private async Task<IEnumerable<StoreProduct>> GetSellableProductsCoreAsync(StoreContext context, IEnumerable<string> inAppsIds, IEnumerable<string> productKinds)
        {
            StoreProductQueryResult storeProductsQueryResult = await context.GetAssociatedStoreProductsAsync(productKinds);
            IEnumerable<StoreProduct> sellableProducts = SearchForSellableAddOnsByInAppId(inAppsIds, storeProductsQueryResult);
            return sellableProducts;
        }

        private bool IsInAppSupported(string inAppId)
        {
            return skipCheckForSupportedId || supportedProducts.Contains(inAppId);
        }

        private bool IsSubscriptionLicenseSupported(string inAppId)
        {
            // Gives the same result as IsInAppSupported, since string.Equals and the HashSet's
            // default comparer both compare strings ordinally; the only difference is that this
            // does a linear scan.
            return skipCheckForSupportedId || supportedProducts.Any(supportedId => inAppId.Equals(supportedId));
        }

        /// <summary>
        /// The one-off flag needs a non-blank configured ID, a SkuStoreId that starts with it and
        /// an active license. For example, a SkuStoreId of the form productId/skuId passes when its
        /// productId part is the configured ID.
        /// </summary>
        private AppLicenseCheckResult CheckAppLicense(StoreAppLicense appLicense)
        {
            return new AppLicenseCheckResult(
                !string.IsNullOrWhiteSpace(oneOffApplicationId) && appLicense.SkuStoreId.StartsWith(oneOffApplicationId) && appLicense.IsActive,
                appLicense,
                oneOffInAppId);
        }

        /// <summary>
        /// Add-on licenses are kept only when they are active and their offer token passes the
        /// allow-list; consumables get no exemption here.
        /// </summary>
        private IEnumerable<StoreLicense> GetSubscriptionLicenses(StoreAppLicense appLicense)
        {
            List<StoreLicense> licensesCheckResult = new List<StoreLicense>();
            foreach (var item in appLicense.AddOnLicenses)
            {
                StoreLicense license = item.Value;
                if (IsSubscriptionLicenseSupported(license.InAppOfferToken) && license.IsActive)
                {
                    licensesCheckResult.Add(license);
                }
            }
            return licensesCheckResult;
        }

        /// <summary>
        /// Consumables are either developer-managed ("UnmanagedConsumable") or Store-managed
        /// ("Consumable").
        /// </summary>
        private bool IsConsumable(StoreProduct product)
        {
            return consumableKinds.Contains(product.ProductKind);
        }
        #endregion
    }
}
