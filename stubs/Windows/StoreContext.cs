// Stand-in for the Microsoft Store (Windows.Services.Store.StoreContext), which needs Windows and a
// Store account. One in-process Store: its catalogue is set by calls on it, nothing is owned and every
// purchase answers NotPurchased until a caller grants a licence or allows the next purchase.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Windows.Services.Store;

public sealed class StoreContext
{
    private const string AppProductKind = "Application";
    private static StoreContext current = new();
    private readonly object sync = new();
    private readonly List<StoreProduct> addOns = new();
    private StoreProduct appProduct;
    private int allowedPurchases;

    public static StoreContext GetDefault() => current;

    /// <summary>Replaces the Store with an empty one and returns it.</summary>
    public static StoreContext Reset() => current = new StoreContext();

    /// <summary>The country recorded with purchases.</summary>
    public string Country { get; set; } = "US";

    /// <summary>The campaign the app was installed from, recorded in licences and purchases.</summary>
    public string InstallCampaignId { get; set; } = string.Empty;

    /// <summary>
    /// While set, the Store fails: product queries answer it as their ExtendedError and the licence
    /// request throws it.
    /// </summary>
    public Exception QueryError { get; set; }

    public void SetAppProduct(StoreProduct product)
    {
        product.Context = this;
        appProduct = product;
    }

    public void AddProduct(StoreProduct product)
    {
        product.Context = this;
        lock (sync)
        {
            addOns.Add(product);
        }
    }

    /// <summary>Lets the next purchase request succeed.</summary>
    public void AllowNextPurchase()
    {
        lock (sync)
        {
            allowedPurchases++;
        }
    }

    /// <summary>Makes the SKU owned, as a purchase made earlier would have.</summary>
    public void GrantLicense(StoreSku sku) => Acquire(sku);

    public Task<StoreAppLicense> GetAppLicenseAsync()
    {
        if (QueryError != null)
        {
            return Task.FromException<StoreAppLicense>(QueryError);
        }

        var json = string.IsNullOrEmpty(InstallCampaignId)
            ? "{}"
            : JsonSerializer.Serialize(new Dictionary<string, string> { ["customPolicyField1"] = InstallCampaignId });
        var addOnLicenses = new Dictionary<string, StoreLicense>();
        foreach (var product in Snapshot())
        {
            var owned = product.OwnedSku;
            if (owned != null)
            {
                addOnLicenses[product.StoreId] = new StoreLicense(owned.StoreId, product.InAppOfferToken, owned.CollectionData.EndDate);
            }
        }

        var app = appProduct?.OwnedSku;
        return Task.FromResult(app == null
            ? new StoreAppLicense(appProduct?.Skus.FirstOrDefault()?.StoreId ?? string.Empty, false, DateTimeOffset.MinValue, json, addOnLicenses)
            : new StoreAppLicense(app.StoreId, app.CollectionData.EndDate > DateTimeOffset.UtcNow, app.CollectionData.EndDate, json, addOnLicenses));
    }

    public Task<StoreProductResult> GetStoreProductForCurrentAppAsync()
        => Task.FromResult(new StoreProductResult(QueryError == null ? appProduct : null, QueryError));

    public Task<StoreProductQueryResult> GetStoreProductsAsync(IEnumerable<string> productKinds, IEnumerable<string> storeIds)
        => Query(p => productKinds.Contains(p.ProductKind) && storeIds.Contains(p.StoreId));

    public Task<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds)
        => Query(p => productKinds.Contains(p.ProductKind));

    public Task<StoreProductQueryResult> GetUserCollectionAsync(IEnumerable<string> productKinds)
        => Query(p => productKinds.Contains(p.ProductKind) && p.OwnedSku != null);

    public Task<string> GetCustomerPurchaseIdAsync(string serviceTicket, string publisherUserId)
        => Task.FromResult(CustomerId("purchase", serviceTicket, publisherUserId));

    public Task<string> GetCustomerCollectionsIdAsync(string serviceTicket, string publisherUserId)
        => Task.FromResult(CustomerId("collections", serviceTicket, publisherUserId));

    internal StorePurchaseResult Purchase(StoreSku sku)
    {
        var owned = sku.Product.OwnedSku;
        if (owned != null && owned.CollectionData.EndDate > DateTimeOffset.UtcNow && sku.Product.ProductKind != "Consumable" && sku.Product.ProductKind != "UnmanagedConsumable")
        {
            return new StorePurchaseResult(StorePurchaseStatus.AlreadyPurchased);
        }

        lock (sync)
        {
            if (allowedPurchases == 0)
            {
                return new StorePurchaseResult(StorePurchaseStatus.NotPurchased);
            }

            allowedPurchases--;
        }

        Acquire(sku);
        return new StorePurchaseResult(StorePurchaseStatus.Succeeded);
    }

    private void Acquire(StoreSku sku)
    {
        var now = DateTimeOffset.UtcNow;
        var info = sku.SubscriptionInfo;
        var isTrial = info?.HasTrialPeriod == true;
        // Here a subscription lasts one trial period, or one billing period when there is no
        // trial, and it never renews. The Store renews an auto-renewing subscription at each
        // period's end. A non-subscription here never ends.
        var end = info == null
            ? DateTimeOffset.MaxValue
            : isTrial ? Add(now, info.TrialPeriod, info.TrialPeriodUnit) : Add(now, info.BillingPeriod, info.BillingPeriodUnit);
        var order = new Dictionary<string, object>
        {
            ["purchasedCountry"] = Country,
            ["transactionId"] = Guid.NewGuid().ToString(),
            ["orderId"] = Guid.NewGuid().ToString(),
            ["orderLineItemId"] = Guid.NewGuid().ToString(),
            ["autoRenew"] = info != null,
            ["status"] = "Active",
            ["recurrenceId"] = info != null ? Guid.NewGuid().ToString() : null,
            ["startDate"] = now.ToString("O"),
            ["endDate"] = end.ToString("O"),
            ["isTrial"] = isTrial,
            ["ownershipType"] = "OwnedByBeneficiary",
        };
        var data = new StoreCollectionData(now, end, InstallCampaignId, JsonSerializer.Serialize(order), isTrial);
        lock (sync)
        {
            sku.Product.SetOwned(new StoreSku(sku.StoreId, sku.Price, info) { CollectionData = data });
        }
    }

    private Task<StoreProductQueryResult> Query(Func<StoreProduct, bool> filter)
    {
        var products = QueryError == null ? Snapshot().Where(filter).ToDictionary(p => p.StoreId) : new Dictionary<string, StoreProduct>();
        return Task.FromResult(new StoreProductQueryResult(products, QueryError));
    }

    private List<StoreProduct> Snapshot()
    {
        lock (sync)
        {
            return addOns.ToList();
        }
    }

    private static DateTimeOffset Add(DateTimeOffset from, uint count, StoreDurationUnit unit) => unit switch
    {
        StoreDurationUnit.Minute => from.AddMinutes(count),
        StoreDurationUnit.Hour => from.AddHours(count),
        StoreDurationUnit.Day => from.AddDays(count),
        StoreDurationUnit.Week => from.AddDays(7 * count),
        StoreDurationUnit.Month => from.AddMonths((int)count),
        _ => from.AddYears((int)count),
    };

    /// <summary>
    /// The real Store returns a signed Store ID key from its service. This stub returns hex text of
    /// the first 16 bytes of a SHA-256 hash of the kind, ticket and user id. It returns empty text
    /// for an empty ticket.
    /// </summary>
    private static string CustomerId(string kind, string serviceTicket, string publisherUserId)
    {
        if (string.IsNullOrEmpty(serviceTicket))
        {
            return string.Empty;
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{kind}\n{serviceTicket}\n{publisherUserId}"));
        return Convert.ToHexString(hash, 0, 16);
    }
}
