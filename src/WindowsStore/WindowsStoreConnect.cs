/*
 * Reads the Microsoft Store app license and subscription add-on licenses, resolves each in-app id
 * to a feature plan through MsConnect, consolidates the plans into one purchase, and hands it to
 * the store purchase updater before persisting the per-in-app plans in settings. It also posts
 * Store licenses to MsConnect as payments, either for a logged-in account or anonymously, and
 * records in settings which in-app ids are occupied so they are not linked again. Init must run
 * before the rest: it refreshes, lets only the first process save a pending payment, then raises
 * InitFinished. The settings PurchasesRefreshed event, subscribed in the constructor, recomputes
 * the purchase from stored data, and lastRefreshDateTime is shared between saving and that handler
 * so this instance's own saves are recognised.
 */
using QuareFen;
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Monetization.Premium;
using QuareFen.Constants.AppInfo;
using QuareFen.MSConnect;
using QuareFen.MSConnect.Data;
using QuareFen.MSConnect.Data.Extensions;
using QuareFen.MSConnect.Login;
using QuareFen.Monetization.Purchases;
using QuareFen.Telemetry;
using MiraLor.SingleSign;
using MiraLor.WindowsStore.Settings;
using MiraLor.WindowsStore.SubscriptionFeaturesProvider;
using MiraLor.TagManager.Providers.ABTests;
using OfficeSuite.MSConnect.Contracts;
using OfficeSuite.MSConnect.Data;
using OfficeSuite.MSConnect.Data.SavePayment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace MiraLor.WindowsStore
{
    /// <summary>
    /// Acts as the subscription linker: ShouldLink reports whether a premium stored purchase still
    /// needs linking to an account, and Link performs it.
    /// </summary>
    public class WindowsStoreConnect : ISubscriptionLinker
    {
        /// <summary>
        /// A SKU store id carries its product id before the first separator; GetProductId relies on
        /// this, e.g. "P1/0010" gives product "P1".
        /// </summary>
        private const char SkuIdSeparator = '/';
        /// <summary>
        /// The clickedBy value attached to every payment saved automatically from Init.
        /// </summary>
        private const string ApplicationStartGoPremiumSource = "Application start";
        /// <summary>
        /// Sent as a warning when MsConnect answers a save-payment call with status
        /// "invalidPayment".
        /// </summary>
        private const string LinkPurchaseFailedMsg = "Linking Microsoft Store purchase failed.";

        private readonly IMicrosoftStore store;
        private readonly IStorePurchaseUpdater storePurchaseUpdater;
        private readonly IMSConnect msConnect;
        private readonly IMSConnectService msConnectService;
        private readonly IWindowsStoreSettings storeSettings;
        private readonly PaymentCreator paymentCreator;
        private readonly IPurchaseVerifier purchaseVerifier;
        private readonly IInAppDefaultFeatures subscriptionFeatures;
        private readonly IABTestGroup abTestGroup;
        private readonly MsConnectAppInfo appInfo;
        private readonly ITelemetry telemetry;
        private readonly ILogger logger;
        /// <summary>
        /// When true, ShouldLink and the subscription branch of Link ignore whether the in-app id
        /// is already occupied for an account; the app-license branch of Link still checks it.
        /// </summary>
        private readonly bool forcePurchaseAssociation;
        /// <summary>
        /// Built from the same verifier that ShouldLink uses, so premium checks and consolidation
        /// agree on their rules.
        /// </summary>
        private readonly PurchaseConsolidator purchaseConsolidator;
        /// <summary>
        /// Stored plans older than this are refetched from MsConnect; the comparison is strict, see
        /// ShouldRefreshFeatures.
        /// </summary>
        private readonly TimeSpan refreshFeaturesInterval = TimeSpan.FromDays(1);
        /// <summary>
        /// Timestamp of the last settings save made or seen by this instance; DateTime.MinValue
        /// after a failed lookup. SettingsPurchasesRefreshed compares against it to ignore
        /// refreshes carrying the same timestamp.
        /// </summary>
        private DateTime lastRefreshDateTime;

        public WindowsStoreConnect(
            IMicrosoftStore store,
            IStorePurchaseUpdater storePurchaseUpdater,
            IMSConnectService msConnectService,
            IWindowsStoreSettings storeSettings,
            PaymentCreator paymentCreator,
            IPurchaseVerifier purchaseVerifier,
            IInAppDefaultFeatures subscriptionFeatures,
            IABTestGroup abTestGroup,
            MsConnectAppInfo appInfo,
            ITelemetry telemetry,
            ILogger logger,
            bool forcePurchaseAssociation = false)
        {
            this.store = store;
            this.storePurchaseUpdater = storePurchaseUpdater;
            this.msConnectService = msConnectService;
            // The API object is captured once here, and every MsConnect call in this class goes
            // through it.
            msConnect = msConnectService.Api;
            this.storeSettings = storeSettings;
            this.paymentCreator = paymentCreator;
            this.purchaseVerifier = purchaseVerifier;
            this.subscriptionFeatures = subscriptionFeatures;
            this.abTestGroup = abTestGroup;
            this.appInfo = appInfo;
            this.telemetry = telemetry;
            this.logger = logger;
            this.forcePurchaseAssociation = forcePurchaseAssociation;
            this.purchaseConsolidator = new PurchaseConsolidator(purchaseVerifier);

            // From here on, every PurchasesRefreshed raised by settings reaches
            // SettingsPurchasesRefreshed for this instance's lifetime.
            this.storeSettings.PurchasesRefreshed += SettingsPurchasesRefreshed;
        }

        public event EventHandler InitFinished;
        public event EventHandler<PurchaseAssociatedEventArgs> PurchasesAssociatedToAccount;

        /// <summary>
        /// The refresh runs without a window handle. An exception from the refresh is not caught
        /// here, so InitFinished is then not raised; failures in the save step are logged and
        /// InitFinished still fires.
        /// </summary>
        public async Task Init()
        {
            var licenseCheckResult = await this.RefreshFromContextCore(IntPtr.Zero);

            try
            {
                var instanceId = appInfo.AppId;
                var mutexName = new SynchronizationPrimitivesNames(instanceId).SavePaymentOnStartupMutexName;
                // The named mutex is shared across processes, so only the process that created it
                // attempts the startup save; it is held until the save completes and released when
                // the try block ends.
                using var mutex = new CrossProcessSynchronizationMutex(mutexName);
                if (mutex.CreatedNew)
                {
                    await this.SavePaymentIfNeeded(licenseCheckResult);
                }
            }
            catch (Exception ex)
            {
                logger.LogInfo($"{nameof(WindowsStoreConnect)}: Save-payment failed with ex: {ex}");
            }
            InitFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only subscription add-on licenses are searched, matched by exact InAppOfferToken; the
        /// app license is never returned, and null means no match.
        /// </summary>
        public async Task<StoreLicense> RefreshFromContext(string inApp, IntPtr windowHandle)
        {
            var licensesCheckResult = await this.RefreshFromContextCore(windowHandle);

            return licensesCheckResult.SubsciptionLicenses.FirstOrDefault(license => license.InAppOfferToken == inApp);
        }

        /// <summary>
        /// Account variant for add-on licenses. The in-app id is released before posting, so if
        /// MsConnect throws or answers with a non-associated status it stays released and
        /// ShouldLink and SavePaymentIfNeeded keep offering it. Only on an associated status is it
        /// occupied for the account and PurchasesAssociatedToAccount raised.
        /// </summary>
        public async Task<SavePaymentData> SavePayment(string account, string token, StoreLicense license, string promotion, string clickedBy)
        {
            if (license == null)
            {
                throw new ArgumentNullException(nameof(license));
            }

            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Save-payment called.");

            storeSettings.ReleasePurchase(license.InAppOfferToken);
            Payment payment = await PrepareAddOnLicensePayment(license, promotion, clickedBy);
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Add on licence payment prepared.");
            // Exceptions from MsConnect are not caught here; callers such as SavePaymentIfNeeded
            // log them.
            SavePaymentResult savePaymentResult = await msConnect.SavePayment(account, token, payment);
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Save-payment succeeded.");
            SendLinkFailedTelemetryIfNeeded(savePaymentResult.Status);

            if (IsPurchaseAssociated(savePaymentResult))
            {
                logger.LogInfo($"{nameof(WindowsStoreConnect)}: Purchase associated.");
                storeSettings.OccupyPurchaseForAccount(license.InAppOfferToken);
                OnPurchasesAssociatedToAccount();
            }

            return new SavePaymentData(savePaymentResult, payment);
        }

        /// <summary>
        /// Anonymous variant: on success the in-app id is occupied for anonymous use only, which
        /// still counts for IsAssocciated but not for ShouldLink, and no
        /// PurchasesAssociatedToAccount event is raised.
        /// </summary>
        public async Task<SavePaymentData> SavePayment(StoreLicense license, string promotion, string clickedBy)
        {
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Save-payment called.");
            storeSettings.ReleasePurchase(license.InAppOfferToken);
            Payment payment = await PrepareAddOnLicensePayment(license, promotion, clickedBy);
            SavePaymentResult savePaymentResult = await msConnect.SavePayment(payment);
            SendLinkFailedTelemetryIfNeeded(savePaymentResult.Status);

            if (IsPurchaseAssociated(savePaymentResult))
            {
                storeSettings.OccupyPurchaseForAnonymous(license.InAppOfferToken);
            }

            return new SavePaymentData(savePaymentResult, payment);
        }

        /// <summary>
        /// True when at least one stored purchase is premium and, unless association is forced, not
        /// yet occupied for an account; anonymous occupancy does not count. A null stored-purchase
        /// dictionary gives false.
        /// </summary>
        public bool ShouldLink()
        {
            var purchases = storeSettings.StoredPurchases;

            if (purchases != null
                && purchases.Any(p => purchaseVerifier.IsPremium(p.Value)
                && (this.forcePurchaseAssociation
                    || !storeSettings.IsPurchaseOccupiedForAccount(p.Key))))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The app license takes precedence when it is not yet occupied for an account, and its
        /// in-app id is passed where the add-on path passes a promotion. Otherwise the first
        /// qualifying subscription license is linked with an empty promotion.
        /// </summary>
        public async Task<SavePaymentResult> Link(string accout, string token, string clickedBy)
        {
            LicenseCheckResult result = await this.store.CheckLicensesAsync(IntPtr.Zero);

            AppLicenseCheckResult appLicenseCheckResult = result.AppLicenseCheckResult;
            if (appLicenseCheckResult.HasAppLicense && !this.storeSettings.IsPurchaseOccupiedForAccount(appLicenseCheckResult.InAppId))
            {
                return await SavePayment(accout,
                token,
                appLicenseCheckResult.StoreAppLicense,
                appLicenseCheckResult.InAppId,
                clickedBy);
            }

            // First throws InvalidOperationException when no subscription license qualifies,
            // including when the Store reported none.
            var license = result.SubsciptionLicenses.First(l => this.forcePurchaseAssociation || !this.storeSettings.IsPurchaseOccupiedForAccount(l.InAppOfferToken));
            var saveSubscriptionResult = await SavePayment(accout,
                token,
                license,
                promotion: string.Empty,
                clickedBy);

            return saveSubscriptionResult.SavePaymentResult;
        }

        /// <summary>
        /// Saves at most one payment per call: the app license when present and not associated in
        /// either sense, otherwise the first subscription license not associated in either sense.
        /// The logged-in user goes down the account path and everyone else down the anonymous path.
        /// Any exception is logged and swallowed, so Init continues.
        /// </summary>
        private async Task SavePaymentIfNeeded(LicenseCheckResult licenseCheckResult)
        {
            try
            {
                var activeUser = this.msConnectService.User;
                AppLicenseCheckResult appLicenseCheckResult = licenseCheckResult.AppLicenseCheckResult;
                if (appLicenseCheckResult.HasAppLicense)
                {
                    if (!this.IsAssocciated(appLicenseCheckResult.InAppId))
                    {
                        if (activeUser.IsLogged)
                        {
                            await this.SavePayment(
                                activeUser.Account,
                                activeUser.Token,
                                appLicenseCheckResult.StoreAppLicense,
                                appLicenseCheckResult.InAppId,
                                clickedBy: ApplicationStartGoPremiumSource);
                        }
                        else
                        {
                            await this.SavePayment(
                                appLicenseCheckResult.StoreAppLicense,
                                appLicenseCheckResult.InAppId,
                                clickedBy: ApplicationStartGoPremiumSource);
                        }
                    }
                }
                else if (licenseCheckResult.SubsciptionLicenses.Any())
                {
                    // Subscriptions are considered only when there is no app license at all, even
                    // if the app license is already associated.
                    var subscriptionLicense = licenseCheckResult.SubsciptionLicenses.FirstOrDefault(l => !IsAssocciated(l.InAppOfferToken));
                    if (subscriptionLicense != null)
                    {
                        if (activeUser.IsLogged)
                        {
                            await this.SavePayment(
                            activeUser.Account,
                            activeUser.Token,
                            subscriptionLicense,
                            promotion: string.Empty,
                            clickedBy: ApplicationStartGoPremiumSource);
                        }
                        else
                        {
                            await this.SavePayment(
                            subscriptionLicense,
                            promotion: string.Empty,
                            clickedBy: ApplicationStartGoPremiumSource);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogInfo($"{nameof(WindowsStoreConnect)}: Save-payment failed with ex: {ex}.");
            }
        }

        /// <summary>
        /// An in-app id counts as associated when it is occupied either for an account or
        /// anonymously.
        /// </summary>
        private bool IsAssocciated(string licenseInApp)
        {
            return this.storeSettings.IsPurchaseOccupiedForAccount(licenseInApp)
                || this.storeSettings.IsPurchaseOccupiedForAnonymous(licenseInApp);
        }

        public bool HasNotAssociatedToAccountPurchase()
        {
            return HasNotAssociatedToAccountPurchaseCore();
        }

        /// <summary>
        /// Picks the stored purchase with the highest StorageTier strictly below the given tier;
        /// e.g. stored tiers 1, 3 and 5 with storageTier 4 yield the tier 3 key. An empty result is
        /// the default pair with a null key, which the IsNullOrEmpty check turns into false.
        /// </summary>
        public bool TryGetInAppToCancel(int storageTier, out string inApp)
        {
            var purchase = storeSettings.StoredPurchases
                .Where(purchase => purchase.Value.StorageTier < storageTier)
                .OrderByDescending(purchase => purchase.Value.StorageTier)
                .FirstOrDefault();

            if (!string.IsNullOrEmpty(purchase.Key))
            {
                inApp = purchase.Key;
                return true;
            }

            inApp = string.Empty;
            return false;
        }

        /// <summary>
        /// Recomputes, after the latest occupation, whether any premium stored purchase is still
        /// not linked to an account, and passes that flag to subscribers.
        /// </summary>
        protected virtual void OnPurchasesAssociatedToAccount()
        {
            var hasNotAssociatedToAccountPurchase = HasNotAssociatedToAccountPurchaseCore();

            PurchasesAssociatedToAccount?.Invoke(this, new PurchaseAssociatedEventArgs(hasNotAssociatedToAccountPurchase));
        }

        /// <summary>
        /// Unlike ShouldLink, this ignores forcePurchaseAssociation and does not guard against a
        /// null dictionary.
        /// </summary>
        private bool HasNotAssociatedToAccountPurchaseCore()
        {
            return storeSettings.StoredPurchases
                .Any(p => purchaseVerifier.IsPremium(p.Value)
                    && !storeSettings.IsPurchaseOccupiedForAccount(p.Key));
        }

        /// <summary>
        /// App-license counterpart of the public account overload: release, post, then occupy for
        /// the account and raise the event only on an associated status.
        /// </summary>
        private async Task<SavePaymentResult> SavePayment(string account, string token, StoreAppLicense appLicense, string inApp, string clickedBy)
        {
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Save-payment called.");
            storeSettings.ReleasePurchase(inApp);

            Payment payment = await PrepareApplicationLicensePayment(appLicense, inApp, clickedBy);
            SavePaymentResult result = await msConnect.SavePayment(account, token, payment);
            SendLinkFailedTelemetryIfNeeded(result.Status);

            if (IsPurchaseAssociated(result))
            {
                storeSettings.OccupyPurchaseForAccount(inApp);
                OnPurchasesAssociatedToAccount();
            }

            return result;
        }

        /// <summary>
        /// Anonymous app-license path; unlike the add-on anonymous path it raises
        /// PurchasesAssociatedToAccount after occupying the id anonymously.
        /// </summary>
        private async Task<SavePaymentResult> SavePayment(StoreAppLicense appLicense, string inApp, string clickedBy)
        {
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Save-payment called.");
            storeSettings.ReleasePurchase(inApp);

            Payment payment = await PrepareApplicationLicensePayment(appLicense, inApp, clickedBy);
            SavePaymentResult result = await msConnect.SavePayment(payment);
            SendLinkFailedTelemetryIfNeeded(result.Status);

            if (IsPurchaseAssociated(result))
            {
                storeSettings.OccupyPurchaseForAnonymous(inApp);
                OnPurchasesAssociatedToAccount();
            }

            return result;
        }

        /// <summary>
        /// All three statuses count as associated, including a payment that already belongs to
        /// another user. The match is case-sensitive, so for example "invalidPayment" or a null
        /// status yields false.
        /// </summary>
        private bool IsPurchaseAssociated(SavePaymentResult savePaymentResult)
        {
            var succeded = new HashSet<string>()
            {
                "ok",
                "paymentAlreadyExistsForThisUser",
                "paymentAlreadyExistsForAnotherUser"
            };

            return succeded.Contains(savePaymentResult.Status);
        }

        /// <summary>
        /// The product is looked up by the id cut from the license SKU, and a null product throws.
        /// If any SKU of the product is a subscription the subscription payment is built; otherwise
        /// the license is treated as a one-off durable.
        /// </summary>
        private async Task<Payment> PrepareAddOnLicensePayment(StoreLicense license, string promotion, string clickedBy)
        {
            var licenseSkuId = license.SkuStoreId;
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: License sku id available.");

            var productId = GetProductId(licenseSkuId);
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Product id available.");

            var productInfo = await store.GetStoreProductAsync(productId)
                ?? throw new InvalidOperationException($"The Store product '{productId}' was not found.");
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Store product info retrieved.");

            Payment payment = null;
            if (productInfo.Skus.Any(sku => sku.IsSubscription))
            {

                payment = await PrepareSubscriptionPayment(licenseSkuId, productInfo, license.InAppOfferToken, license.ExpirationDate, abTestGroup.ABTestGroup, promotion, clickedBy);
            }
            else
            {
                logger.LogInfo($"{nameof(WindowsStoreConnect)}: Prepare one off durable payment called.");
                payment = await PrepareOneOffDurablePayment(licenseSkuId, productInfo, license.InAppOfferToken, license.ExpirationDate, abTestGroup.ABTestGroup, promotion, clickedBy);
            }

            return payment;
        }

        /// <summary>
        /// App licenses use the collections token, take the campaign id from the acquired SKU's
        /// collection data instead of asking the Store, price from the product itself, and send an
        /// empty promotion.
        /// </summary>
        private async Task<Payment> PrepareApplicationLicensePayment(StoreAppLicense appLicense, string inApp, string clickedBy)
        {
            // Audience for the Azure AD token that is exchanged below for the customer's
            // collections id.
            var audienceUriCreateCollections = "https://onestore.microsoft.com/b2b/keys/create/collections";
            String azureADAccessToken = await GetAzureAdAccessToken(audienceUriCreateCollections, CancellationToken.None);
            var customerStoreId = await store.GetCustomerCollectionsId(azureADAccessToken);
            var licenseSkuId = appLicense.SkuStoreId;

            var productInfo = await store.GetProductAppInfoAsync()
                ?? throw new InvalidOperationException($"The application's Store product was not found.");

            // A pricing-plan lookup failure propagates and aborts the payment, unlike the plan
            // lookups during refresh.
            var pricingPlanName = await GetPricingPlanName(inApp);
            var sku = GetAcquiredSku(productInfo, licenseSkuId);

            return paymentCreator.Create(productInfo.StoreId, pricingPlanName, inApp, customerStoreId, sku, sku.CollectionData.CampaignId, appLicense.ExpirationDate, productInfo.Price, this.abTestGroup.ABTestGroup, string.Empty, clickedBy);
        }

        /// <summary>
        /// Subscriptions use the purchase token and customer purchase id. The price always comes
        /// from the paid SKU not in the user's collection, while the subscription info comes from
        /// the unowned trial SKU when the acquired SKU is a trial and from the paid SKU otherwise.
        /// </summary>
        private async Task<Payment> PrepareSubscriptionPayment(string licenseSkuId, StoreProduct productInfo, string inAppId, DateTimeOffset validTo, string abTestGroup, string promotion, string goPremiumSource)
        {
            var audienceUriCreatePurchase = "https://onestore.microsoft.com/b2b/keys/create/purchase";
            String azureADAccessToken = await GetAzureAdAccessToken(audienceUriCreatePurchase, CancellationToken.None);

            var customerStoreId = await store.GetCustomerPurchaseStoreId(azureADAccessToken);

            var currentlyAcquiredSku = GetAcquiredSku(productInfo, licenseSkuId);
            // First throws when the product has no unowned SKU without a trial.
            var paidSubscriptionInfoSku = GetPaidSubscriptionInfoSku(productInfo);

            StoreSku initiallyAcquiredSubscriptionInfoSku;
            if (currentlyAcquiredSku.CollectionData.IsTrial)
            {
                initiallyAcquiredSubscriptionInfoSku = GetTrialSubscriptionInfoSku(productInfo);
            }
            else
            {
                initiallyAcquiredSubscriptionInfoSku = paidSubscriptionInfoSku;
            }

            string campaignId = await store.GetCampaignId();

            var pricingPlanName = await GetPricingPlanName(inAppId);

            return paymentCreator.Create(productInfo.StoreId, pricingPlanName, inAppId, customerStoreId, currentlyAcquiredSku, campaignId, validTo, paidSubscriptionInfoSku.Price, initiallyAcquiredSubscriptionInfoSku.SubscriptionInfo, abTestGroup, promotion, goPremiumSource);
        }

        /// <summary>
        /// Durables use the collections token; price comes from the acquired SKU itself and no
        /// subscription info is passed.
        /// </summary>
        private async Task<Payment> PrepareOneOffDurablePayment(string licenseSkuId, StoreProduct productInfo, string inAppId, DateTimeOffset validTo, string abTestGroup, string promotion, string goPremiumSource)
        {
            var audienceUriCreateCollections = "https://onestore.microsoft.com/b2b/keys/create/collections";
            String azureADAccessToken = await GetAzureAdAccessToken(audienceUriCreateCollections, CancellationToken.None);

            var customerStoreId = await store.GetCustomerCollectionsId(azureADAccessToken);

            var acquiredSku = GetAcquiredSku(productInfo, licenseSkuId);

            string campaignId = await store.GetCampaignId();

            var pricingPlanName = await GetPricingPlanName(inAppId);
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Payment creator info prepared.");

            return paymentCreator.Create(productInfo.StoreId,
                                         pricingPlanName,
                                         inAppId,
                                         customerStoreId,
                                         acquiredSku,
                                         campaignId,
                                         validTo,
                                         acquiredSku.Price,
                                         null,
                                         abTestGroup,
                                         promotion,
                                         goPremiumSource);
        }

        /// <summary>
        /// A SKU id without the separator is returned whole, since Split then yields a single
        /// element.
        /// </summary>
        private string GetProductId(string skuId)
        {
            return skuId.Split(SkuIdSeparator).First();
        }

        /// <summary>
        /// Prefers the owned SKU whose id matches the license; otherwise falls back to the first
        /// owned SKU. First throws when the user owns no SKU of the product.
        /// </summary>
        private StoreSku GetAcquiredSku(StoreProduct productInfo, string licenseSkuId)
        {
            var sku = productInfo.Skus.FirstOrDefault(sku => sku.IsInUserCollection && sku.StoreId == licenseSkuId);

            if (sku == null)
            {
                sku = productInfo.Skus.First(sku => sku.IsInUserCollection);
            }
            return sku;
        }

        /// <summary>
        /// The trial SKU the user does not own, used only for its subscription info; First throws
        /// if none exists.
        /// </summary>
        private StoreSku GetTrialSubscriptionInfoSku(StoreProduct productInfo)
        {
            return productInfo.Skus.First(sku => !sku.IsInUserCollection && sku.HasTrial());
        }

        private StoreSku GetPaidSubscriptionInfoSku(StoreProduct productInfo)
        {
            return productInfo.Skus.First(sku => !sku.IsInUserCollection && !sku.HasTrial());
        }

        /// <summary>
        /// Wraps the audience in the token payload; all callers pass CancellationToken.None.
        /// </summary>
        private Task<string> GetAzureAdAccessToken(String audienceUri, System.Threading.CancellationToken ct)
        {
            var token = new AzureTokenPayload()
            {
                Resource = audienceUri
            };
            return msConnect.GetAzureAdAccessToken(token, ct);
        }

        /// <summary>
        /// Stored purchases and the last-refresh timestamp are read before the Store check, so
        /// every license is judged against the same snapshot. Results are keyed by in-app id, so a
        /// subscription whose token equals the app license's id replaces the app entry. Licenses
        /// are handled one at a time, and the consolidated purchase is pushed before settings are
        /// updated.
        /// </summary>
        private async Task<LicenseCheckResult> RefreshFromContextCore(IntPtr windowHandle)
        {
            var purchases = new Dictionary<string, HandleLicenseResult>();

            var storedPurchases = this.storeSettings.StoredPurchases;
            var lastFeaturesRefreshUtc = this.storeSettings.LastFeaturesRefreshUtc;

            var licensesCheckResult = await store.CheckLicensesAsync(windowHandle);

            if (licensesCheckResult.AppLicenseCheckResult.HasAppLicense)
            {
                var license = licensesCheckResult.AppLicenseCheckResult.StoreAppLicense;
                var inAppId = licensesCheckResult.AppLicenseCheckResult.InAppId;
                var res = await HandleLicense(inAppId, storedPurchases, license.ExpirationDate.UtcDateTime, lastFeaturesRefreshUtc);
                purchases[inAppId] = res;
            }

            if (licensesCheckResult.SubsciptionLicenses.Any())
            {
                foreach (var license in licensesCheckResult.SubsciptionLicenses)
                {
                    await Handle(license);
                }
            }

            // With no licenses at all the updater receives null rather than an empty
            // consolidation.
            IPurchaseInfo purchaseSum = purchases.Any()
            ? this.purchaseConsolidator.Consolidate(
                purchases.Values.Select(handlePurchaseResult => handlePurchaseResult.Purchase).ToArray())
            : null;
            this.storePurchaseUpdater.UpdateStorePurchase(purchaseSum, msConnectService.User.IsLogged);

            this.StorePurchaseToSettingsIfNeeded(purchases);

            return licensesCheckResult;

            // Writes into the captured dictionary; this is only safe because the loop awaits each
            // call before starting the next.
            async Task Handle(StoreLicense license)
            {
                var inAppId = license.InAppOfferToken;
                var res = await HandleLicense(inAppId, storedPurchases, license.ExpirationDate.UtcDateTime, lastFeaturesRefreshUtc);
                purchases[inAppId] = res;
            }
        }

        /// <summary>
        /// Three cases: a stored, still-fresh plan is reused (Skipped); a stored, stale plan is
        /// refetched (Refreshed), falling back to the stored plan on failure while remaining
        /// Skipped; an unknown in-app id is fetched, and on failure gets the default plan with
        /// status Failed. The expiration date is only used to build that default plan.
        /// </summary>
        private async Task<HandleLicenseResult> HandleLicense(string newInAppId, Dictionary<string, PurchaseInfoModel> storedPurchases, DateTime newExpirtionDateUtc, DateTime lastRefreshUtc)
        {
            var refreshStatus = RefreshStatus.Skipped;
            PurchaseInfoModel result;
            if (storedPurchases.TryGetValue(newInAppId, out var storedPurchase))
            {
                if (ShouldRefreshFeatures(lastRefreshUtc))
                {
                    try
                    {
                        result = await GetMsConnectCorespondingPlan(newInAppId);
                        refreshStatus = RefreshStatus.Reffreshed;
                    }
                    catch (Exception ex)
                    {
                        LogFailWhenGetingInAppFeatures(ex, newInAppId);
                        result = storedPurchase;
                    }
                }
                else
                {
                    result = storedPurchase;
                }
            }
            else
            {
                try
                {
                    result = await GetMsConnectCorespondingPlan(newInAppId);
                    refreshStatus = RefreshStatus.Reffreshed;
                }
                catch (Exception ex)
                {
                    LogFailWhenGetingInAppFeatures(ex, newInAppId);
                    refreshStatus = RefreshStatus.Failed;
                    result = GetMsConnectDefaultPlan(newInAppId, newExpirtionDateUtc);
                }
            }

            return new HandleLicenseResult(result, refreshStatus);
        }

        /// <summary>
        /// Strictly greater than one day: a refresh 25 hours ago qualifies, exactly 24 hours does
        /// not, and DateTime.MinValue always does.
        /// </summary>
        private bool ShouldRefreshFeatures(DateTime lastRefreshUtc)
            => DateTime.UtcNow - lastRefreshUtc > this.refreshFeaturesInterval;

        /// <summary>
        /// No licenses clears settings. Any Failed entry saves with DateTime.MinValue so the next
        /// refresh refetches every stored plan. A Refreshed entry or a count change saves with the
        /// current time. When every entry was Skipped and counts match, nothing is written. The
        /// timestamp field is set before Save so a PurchasesRefreshed event carrying it is ignored.
        /// </summary>
        private void StorePurchaseToSettingsIfNeeded(Dictionary<string, HandleLicenseResult> purchases)
        {
            var statuses = purchases.Values
                .Select(handlePurchaseResult => handlePurchaseResult.RefreshStatus)
                .ToHashSet();

            if (purchases.Count == 0)
            {
                this.storeSettings.Clear();
            }
            else if (statuses.Contains(RefreshStatus.Failed))
            {
                this.lastRefreshDateTime = DateTime.MinValue;
                this.storeSettings.Save(purchases.ToDictionary(p => p.Key, p => p.Value.Purchase), lastRefreshDateTime);
            }
            else if (statuses.Contains(RefreshStatus.Reffreshed) || ContainsInvalidPurchase(purchases, this.storeSettings.StoredPurchases))
            {
                this.lastRefreshDateTime = DateTime.UtcNow;
                this.storeSettings.Save(purchases.ToDictionary(p => p.Key, p => p.Value.Purchase), lastRefreshDateTime);
            }
        }

        /// <summary>
        /// True exactly when the counts differ, e.g. two stored plans but one current license;
        /// settings are then rewritten without the vanished entry.
        /// </summary>
        private bool ContainsInvalidPurchase(Dictionary<string, HandleLicenseResult> currentPurchases, Dictionary<string, PurchaseInfoModel> storedPurchases)
        {
            var containsInvalidPurchase = currentPurchases.Count != storedPurchases.Count;

            return containsInvalidPurchase;
        }

        /// <summary>
        /// Reacts only to timestamps different from the last one this instance saved or handled,
        /// then recomputes the purchase from settings and remembers the timestamp.
        /// </summary>
        private void SettingsPurchasesRefreshed(object sender, DateTime refreshDateTimeUtc)
        {
            if (this.lastRefreshDateTime != refreshDateTimeUtc)
            {
                var sum = GetStoredPurchase();
                this.storePurchaseUpdater.UpdateStorePurchase(sum, this.msConnectService.User.IsLogged);
                this.lastRefreshDateTime = refreshDateTimeUtc;
            }
        }

        private void LogFailWhenGetingInAppFeatures(Exception ex, string inappId)
        {
            logger.LogInfo($"{nameof(WindowsStoreConnect)}: Failed to get Features for store Inapp with id '{inappId}'. Exception: {ex}.");
        }

        /// <summary>
        /// A plan with status None named "Free" means MsConnect has no definition for the in-app
        /// id; a warning is sent but the plan is still returned and saved as refreshed.
        /// </summary>
        private async Task<PurchaseInfoModel> GetMsConnectCorespondingPlan(string inappId)
        {
            var result = (await msConnect.GetFeaturesInapp(inappId))
                .ToPurchaseInfo()
                .ToPurchaseInfoModel();

            if (result.Status == PurchaseInfoStatus.None && result.PlanName == "Free")
            {
                var message = $"'{inappId}' InApp is not defined in MsConnect.";
                telemetry.SendMessage(message, severityLevel: SeverityLevel.Warning, isUserProvidedInformation: false);
            }

            return result;
        }

        /// <summary>
        /// The offline fallback grants every default feature with value "yes"; ToDictionary throws
        /// if the feature list contains duplicates.
        /// </summary>
        private PurchaseInfoModel GetMsConnectDefaultPlan(string inAppId, DateTime expirationDateUtc)
        {
            var features = this.subscriptionFeatures.Features
                .ToDictionary(feature => feature, feature => "yes");

            return new PurchaseInfoModel(
                    PurchaseInfoStatus.None,
                    inAppId,
                    expirationDateUtc,
                    features);
        }

        /// <summary>
        /// Returns null when settings hold no purchases, matching what RefreshFromContextCore sends
        /// when no licenses exist.
        /// </summary>
        private IPurchaseInfo GetStoredPurchase()
        {
            var purchases = storeSettings.StoredPurchases;
            if (purchases != null && purchases.Any())
            {
                var storedPurchase = this.purchaseConsolidator.Consolidate(purchases.Values.ToArray());

                return storedPurchase;
            }

            return null;
        }

        /// <summary>
        /// Only the exact status "invalidPayment" triggers the warning; other non-associated
        /// statuses are silent.
        /// </summary>
        private void SendLinkFailedTelemetryIfNeeded(string status)
        {
            if (status == "invalidPayment")
            {
                this.telemetry.SendMessage(LinkPurchaseFailedMsg, SeverityLevel.Warning, isUserProvidedInformation: false);
            }
        }

        /// <summary>
        /// A null MsConnect response gives an empty plan name; exceptions are not caught here.
        /// </summary>
        private async Task<string> GetPricingPlanName(string inAppId)
        {
            var result = await this.msConnect.GetFeaturesInapp(inAppId);
            return result?.PricingPlanName ?? string.Empty;
        }
    }
}
