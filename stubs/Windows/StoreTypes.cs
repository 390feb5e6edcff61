// Stand-ins for the Microsoft Store's data types (Windows.Services.Store), which need Windows: plain
// values that the in-process StoreContext fills.
namespace Windows.Services.Store;

public enum StoreDurationUnit
{
    Minute,
    Hour,
    Day,
    Week,
    Month,
    Year,
}

public enum StorePurchaseStatus
{
    Succeeded,
    AlreadyPurchased,
    NotPurchased,
    NetworkError,
    ServerError,
}

public sealed class StoreProduct
{
    private readonly List<StoreSku> skus;
    /// <summary>
    /// The Store marks the bought SKU itself as in the user's collection. Here the catalogue SKUs
    /// keep IsInUserCollection false, and only this separate copy, which carries the
    /// CollectionData, is in the collection.
    /// </summary>
    private StoreSku owned;

    public StoreProduct(string storeId, string inAppOfferToken, string productKind, params StoreSku[] skus)
    {
        StoreId = storeId;
        InAppOfferToken = inAppOfferToken;
        ProductKind = productKind;
        this.skus = skus.ToList();
        foreach (var sku in skus)
        {
            sku.Product = this;
        }
    }

    public string StoreId { get; }
    public string InAppOfferToken { get; }
    public string ProductKind { get; }
    public StorePrice Price => skus.First().Price;

    /// <summary>The catalogue SKUs, followed by the owned one once it is bought.</summary>
    public IReadOnlyList<StoreSku> Skus => owned == null ? skus.ToList() : skus.Append(owned).ToList();

    internal StoreContext Context { get; set; }
    internal StoreSku OwnedSku => owned;

    internal void SetOwned(StoreSku sku)
    {
        sku.Product = this;
        owned = sku;
    }

    /// <summary>Buys the first catalogue SKU.</summary>
    public Task<StorePurchaseResult> RequestPurchaseAsync() => skus.First().RequestPurchaseAsync();
}

public sealed class StoreSku
{
    public StoreSku(string storeId, StorePrice price, StoreSubscriptionInfo subscriptionInfo = null)
    {
        StoreId = storeId;
        Price = price;
        SubscriptionInfo = subscriptionInfo;
    }

    public string StoreId { get; }
    public StorePrice Price { get; }
    public StoreSubscriptionInfo SubscriptionInfo { get; }
    public bool IsSubscription => SubscriptionInfo != null;
    public StoreCollectionData CollectionData { get; internal set; }
    public bool IsInUserCollection => CollectionData != null;
    internal StoreProduct Product { get; set; }

    /// <summary>
    /// Unlike the Store's SKUs, this throws a NullReferenceException unless the product was passed
    /// to a StoreContext through SetAppProduct or AddProduct, which set Product.Context.
    /// </summary>
    public Task<StorePurchaseResult> RequestPurchaseAsync() => Task.FromResult(Product.Context.Purchase(this));
}

public sealed class StorePrice(string currencyCode, string formattedBasePrice, string formattedPrice = null)
{
    public string CurrencyCode { get; } = currencyCode;
    public string FormattedBasePrice { get; } = formattedBasePrice;
    public string FormattedPrice { get; } = formattedPrice ?? formattedBasePrice;
}

public sealed class StoreSubscriptionInfo(uint billingPeriod, StoreDurationUnit billingPeriodUnit, uint trialPeriod = 0, StoreDurationUnit trialPeriodUnit = StoreDurationUnit.Day)
{
    public uint BillingPeriod { get; } = billingPeriod;
    public StoreDurationUnit BillingPeriodUnit { get; } = billingPeriodUnit;
    public bool HasTrialPeriod => TrialPeriod > 0;
    public uint TrialPeriod { get; } = trialPeriod;
    public StoreDurationUnit TrialPeriodUnit { get; } = trialPeriodUnit;
}

public sealed class StoreCollectionData(DateTimeOffset acquiredDate, DateTimeOffset endDate, string campaignId, string extendedJsonData, bool isTrial)
{
    public DateTimeOffset AcquiredDate { get; } = acquiredDate;
    public DateTimeOffset EndDate { get; } = endDate;
    public string CampaignId { get; } = campaignId;
    public string ExtendedJsonData { get; } = extendedJsonData;
    public bool IsTrial { get; } = isTrial;
}

public sealed class StoreLicense(string skuStoreId, string inAppOfferToken, DateTimeOffset expirationDate)
{
    public string SkuStoreId { get; } = skuStoreId;
    public string InAppOfferToken { get; } = inAppOfferToken;
    public DateTimeOffset ExpirationDate { get; } = expirationDate;
    public bool IsActive => ExpirationDate > DateTimeOffset.UtcNow;
}

public sealed class StoreAppLicense(string skuStoreId, bool isActive, DateTimeOffset expirationDate, string extendedJsonData, IReadOnlyDictionary<string, StoreLicense> addOnLicenses)
{
    public string SkuStoreId { get; } = skuStoreId;
    public bool IsActive { get; } = isActive;
    public DateTimeOffset ExpirationDate { get; } = expirationDate;
    public string ExtendedJsonData { get; } = extendedJsonData;
    public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; } = addOnLicenses;
}

public sealed class StorePurchaseResult(StorePurchaseStatus status, Exception extendedError = null)
{
    public StorePurchaseStatus Status { get; } = status;
    public Exception ExtendedError { get; } = extendedError;
}

public sealed class StoreProductResult(StoreProduct product, Exception extendedError)
{
    public StoreProduct Product { get; } = product;
    public Exception ExtendedError { get; } = extendedError;
}

public sealed class StoreProductQueryResult(IReadOnlyDictionary<string, StoreProduct> products, Exception extendedError)
{
    public IReadOnlyDictionary<string, StoreProduct> Products { get; } = products;
    public Exception ExtendedError { get; } = extendedError;
}
