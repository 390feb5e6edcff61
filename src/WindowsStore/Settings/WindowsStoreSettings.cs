/*
 * Caches purchase snapshots and per-purchase occupation flags in a shared settings repository,
 * storing each collection as a JSON string property. Reads call Read and deserialize on every
 * access, so nothing is cached in memory. Writes go through ReadWriteAtomic, where one lambda
 * reads, changes and writes back the settings, and any exception is logged and swallowed. The
 * constructor subscribes to settings notifications, and a change to LastFeaturesRefreshUtc raises
 * PurchasesRefreshed. Stored purchases are converted between PurchaseInfoModel and
 * PurchaseInfoSettings, but the subscription data arrays are not kept.
 */
#nullable enable

namespace MiraLor.WindowsStore.Settings;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect.Data;
using QuareFen.Serialization;
using MiraLor.Settings.UWP;
using OfficeSuite.Settings;

using Feature = MiraLor.Settings.UWP.Feature;

public class WindowsStoreSettings : IWindowsStoreSettings
{
    private readonly ISharedSettingsRepository sharedSettingsRepository;
    private readonly ILogger logger;

    public WindowsStoreSettings(
        ISharedSettingsRepository sharedSettingsRepository,
        ILogger logger)
    {
        this.sharedSettingsRepository = sharedSettingsRepository;
        this.logger = logger;
        // The handler is registered together with whatever SynchronizationContext is current on
        // the constructing thread.
        sharedSettingsRepository.SubscribeForNotifications<IMicrosoftStoreSettings>(this.MicrosoftStoreSettings_PropertiesChanged, SynchronizationContext.Current);
    }

    public event EventHandler<DateTime> PurchasesRefreshed;

    /// <summary>
    /// Every access does a fresh Read and deserialization and builds a new dictionary keyed by
    /// InAppId. A duplicate InAppId in the stored list makes ToDictionary throw, and errors here
    /// are not caught.
    /// </summary>
    public Dictionary<string, PurchaseInfoModel> StoredPurchases => this.GetStoredPurchases(sharedSettingsRepository.Read<IMicrosoftStoreSettings>())
        .ToDictionary(purchase => purchase.InAppId, purchase => this.Convert(purchase));

    public DateTime LastFeaturesRefreshUtc => sharedSettingsRepository.Read<IMicrosoftStoreSettings>().LastFeaturesRefreshUtc;

    /// <summary>
    /// Replaces the whole stored purchase list with the given dictionary instead of merging into
    /// it; the occupation sets are left as they are.
    /// </summary>
    public void Save(Dictionary<string, PurchaseInfoModel> purchases, DateTime lastRefreshUtc)
    {
        try
        {
            // The timestamp and the purchase list are written in one atomic call, so readers never
            // see a new refresh time next to the old list.
            sharedSettingsRepository.ReadWriteAtomic(settings =>
            {
                settings.LastFeaturesRefreshUtc = lastRefreshUtc;
                var storedPurchases = new List<PurchaseInfoSettings>();
                foreach (var purchase in purchases)
                {
                    var purchaseInfoSettings = this.CreatePurchaseInfoSettings(purchase.Key, purchase.Value);
                    storedPurchases.Add(purchaseInfoSettings);
                }

                this.SetStoredPurchases(settings, storedPurchases);
            });
        }
        catch (Exception exception)
        {
            // The failure is only logged at info level and the caller gets no signal that nothing
            // was saved.
            logger.LogInfo($@"{nameof(WindowsStoreSettings)}: Failed saving to Microsoft json settings: {exception}");
        }
    }

    /// <summary>
    /// This reads outside ReadWriteAtomic, and a malformed JSON string makes deserialization throw
    /// to the caller.
    /// </summary>
    public bool IsPurchaseOccupiedForAnonymous(string id)
    {
        var settings = sharedSettingsRepository.Read<IMicrosoftStoreSettings>();
        var occupiedPurchases = this.GetOccupiedPurchasesForAnonymous(settings);
        return occupiedPurchases.Contains(id);
    }

    public bool IsPurchaseOccupiedForAccount(string id)
    {
        var settings = sharedSettingsRepository.Read<IMicrosoftStoreSettings>();
        var occupiedPurchases = this.GetOccupiedPurchasesForAccounts(settings);
        return occupiedPurchases.Contains(id);
    }

    /// <summary>
    /// HashSet.Add returns false when the id is already present, so repeated calls skip the
    /// write-back.
    /// </summary>
    public void OccupyPurchaseForAccount(string id)
    {
        try
        {
            sharedSettingsRepository.ReadWriteAtomic(settings =>
            {
                var occupiedPurchases = this.GetOccupiedPurchasesForAccounts(settings);
                if (occupiedPurchases.Add(id))
                {
                    this.SetOccupiedPurchasesForAccounts(settings, occupiedPurchases);
                }
            });
        }
        catch (Exception exception)
        {
            logger.LogInfo($@"{nameof(WindowsStoreSettings)}: Failed saving to Microsoft json settings: {exception}");
        }
    }

    public void OccupyPurchaseForAnonymous(string id)
    {
        try
        {
            sharedSettingsRepository.ReadWriteAtomic(settings =>
            {
                var occupiedPurchasesForAnonymous = this.GetOccupiedPurchasesForAnonymous(settings);
                if (occupiedPurchasesForAnonymous.Add(id))
                {
                    this.SetOccupiedPurchasesForAnonymous(settings, occupiedPurchasesForAnonymous);
                }
            });
        }
        catch (Exception exception)
        {
            logger.LogInfo($@"{nameof(WindowsStoreSettings)}: Failed saving to Microsoft json settings: {exception}");
        }
    }

    /// <summary>
    /// Removes the id from both the account and the anonymous sets, and each set is written back
    /// only if it actually held the id.
    /// </summary>
    public void ReleasePurchase(string id)
    {
        try
        {
            sharedSettingsRepository.ReadWriteAtomic(settings =>
            {
                var occupiedPurchases = this.GetOccupiedPurchasesForAccounts(settings);
                var occupiedPurchasesForAnonymous = this.GetOccupiedPurchasesForAnonymous(settings);
                if (occupiedPurchases.Remove(id))
                {
                    this.SetOccupiedPurchasesForAccounts(settings, occupiedPurchases);
                }

                if (occupiedPurchasesForAnonymous.Remove(id))
                {
                    this.SetOccupiedPurchasesForAnonymous(settings, occupiedPurchasesForAnonymous);
                }
            });
        }
        catch (Exception exception)
        {
            logger.LogInfo($@"{nameof(WindowsStoreSettings)}: Failed saving to Microsoft json settings: {exception}");
        }
    }

    /// <summary>
    /// Resets everything only when the stored purchase list is non-empty. For example, with no
    /// stored purchases but an id in the anonymous occupied set, nothing changes and that id stays
    /// occupied.
    /// </summary>
    public void Clear()
    {
        try
        {
            sharedSettingsRepository.ReadWriteAtomic(settings =>
            {
                var purchases = this.GetStoredPurchases(settings);

                if (purchases.Count > 0)
                {
                    // MinValue marks that no refresh has happened; this property change also goes
                    // out through the notification handler below.
                    settings.LastFeaturesRefreshUtc = DateTime.MinValue;
                    settings.StoredPurchases = null;
                    settings.OccupiedPurchasesForAccounts = null;
                    settings.OccupiedPurchasesForAnonymous = null;
                }
            });
        }
        catch (Exception exception)
        {
            logger.LogInfo($@"{nameof(WindowsStoreSettings)}: Failed saving to Microsoft json settings: {exception}");
        }
    }

    protected void OnPurchasesRefreshed()
    {
        // LastFeaturesRefreshUtc does a new Read, so the event carries the value stored at the
        // time it is raised.
        this.PurchasesRefreshed?.Invoke(this, this.LastFeaturesRefreshUtc);
    }

    /// <summary>
    /// The expiring, expired and full-slots subscription data always comes back empty because it is
    /// never persisted. Duplicate feature names, or a null Features or Available list, make this
    /// throw.
    /// </summary>
    private PurchaseInfoModel Convert(PurchaseInfoSettings purchaseInfoSettings)
    {
        return new PurchaseInfoModel(
            purchaseInfoSettings.Status,
            purchaseInfoSettings.PlanName,
            purchaseInfoSettings.Expires,
            purchaseInfoSettings.Features.ToDictionary(feature => feature.Name, feature => feature.IsSupported),
            purchaseInfoSettings.Available.ToDictionary(feature => feature.Name, feature => feature.IsSupported),
            purchaseInfoSettings.StorageSize,
            purchaseInfoSettings.StorageTier,
            purchaseInfoSettings.StorageTitle,
            Array.Empty<ExpiringSubscriptionData>(),
            Array.Empty<ExpiredSubscriptionData>(),
            Array.Empty<FullSlotsSubscriptionData>());
    }

    /// <summary>
    /// The inverse of Convert: the dictionary key becomes InAppId, and each feature dictionary is
    /// flattened into a list of Name and IsSupported pairs.
    /// </summary>
    private PurchaseInfoSettings CreatePurchaseInfoSettings(string inAppId, PurchaseInfoModel purchase)
    {
        var result = new PurchaseInfoSettings
        {
            InAppId = inAppId,
            Status = purchase.Status,
            PlanName = purchase.PlanName,
            Expires = purchase.Expires,
            StorageSize = purchase.StorageSize,
            StorageTier = purchase.StorageTier,
            StorageTitle = purchase.StorageTitle,
            Features = new(),
            Available = [],
        };

        foreach (var feature in purchase.Features)
        {
            result.Features.Add(new Feature
            {
                Name = feature.Key,
                IsSupported = feature.Value,
            });
        }

        foreach (var feature in purchase.Available)
        {
            result.Available.Add(new Feature
            {
                Name = feature.Key,
                IsSupported = feature.Value,
            });
        }

        return result;
    }

    private void MicrosoftStoreSettings_PropertiesChanged(IEnumerable<string> propertyNames)
    {
        // Only an exact match on the LastFeaturesRefreshUtc property name triggers the event;
        // changes to other properties are ignored.
        if (propertyNames.Any(p => p == nameof(IMicrosoftStoreSettings.LastFeaturesRefreshUtc)))
        {
            this.OnPurchasesRefreshed();
        }
    }

    /// <summary>
    /// A null or empty string gives an empty set; otherwise the JSON is parsed with the
    /// source-generated context.
    /// </summary>
    private HashSet<string> GetOccupiedPurchasesForAnonymous(IMicrosoftStoreSettings microsoftStoreSettings)
    {
        var occupiedPurchasesString = microsoftStoreSettings.OccupiedPurchasesForAnonymous;

        if (string.IsNullOrEmpty(occupiedPurchasesString))
        {
            return [];
        }

        return occupiedPurchasesString.DeserializeFromJson<HashSet<string>>(WindowsStoreSettingsJsonContext.Default.HashSetString);
    }

    /// <summary>
    /// A null set clears the property rather than storing serialized JSON null.
    /// </summary>
    private void SetOccupiedPurchasesForAnonymous(IMicrosoftStoreSettings microsoftStoreSettings, HashSet<string>? occupiedPurchasesForAnonymous)
    {
        microsoftStoreSettings.OccupiedPurchasesForAnonymous = occupiedPurchasesForAnonymous != null
            ? occupiedPurchasesForAnonymous.SerializeToJson(WindowsStoreSettingsJsonContext.Default.HashSetString)
            : null;
    }

    private HashSet<string> GetOccupiedPurchasesForAccounts(IMicrosoftStoreSettings microsoftStoreSettings)
    {
        var occupiedPurchasesString = microsoftStoreSettings.OccupiedPurchasesForAccounts;

        if (string.IsNullOrEmpty(occupiedPurchasesString))
        {
            return [];
        }

        return occupiedPurchasesString.DeserializeFromJson<HashSet<string>>(WindowsStoreSettingsJsonContext.Default.HashSetString);
    }

    private void SetOccupiedPurchasesForAccounts(IMicrosoftStoreSettings microsoftStoreSettings, HashSet<string>? occupiedPurchasesForAccounts)
    {
        microsoftStoreSettings.OccupiedPurchasesForAccounts = occupiedPurchasesForAccounts != null
            ? occupiedPurchasesForAccounts.SerializeToJson(WindowsStoreSettingsJsonContext.Default.HashSetString)
            : null;
    }

    /// <summary>
    /// A missing or empty string gives an empty list, which is what lets Clear treat "no purchases"
    /// as nothing to reset.
    /// </summary>
    private List<PurchaseInfoSettings> GetStoredPurchases(IMicrosoftStoreSettings microsoftStoreSettings)
    {
        var purchasesString = microsoftStoreSettings.StoredPurchases;

        if (string.IsNullOrEmpty(purchasesString))
        {
            return [];
        }

        return purchasesString.DeserializeFromJson<List<PurchaseInfoSettings>>(WindowsStoreSettingsJsonContext.Default.ListPurchaseInfoSettings);
    }

    private void SetStoredPurchases(IMicrosoftStoreSettings microsoftStoreSettings, List<PurchaseInfoSettings>? storedPurchases)
    {
        microsoftStoreSettings.StoredPurchases = storedPurchases != null
            ? storedPurchases.SerializeToJson(WindowsStoreSettingsJsonContext.Default.ListPurchaseInfoSettings)
            : null;
    }
}
