/*
 * Local settings that hold Microsoft Store refresh time and purchase data, all stored as strings.
 */
using QuareFen.Configuration.LocalStorageSettings;

namespace MiraLor.Settings.UWP;

[GenerateSettingsRepositoryExtensionMethods("IMicrosoftStoreSettings")]
public interface IMicrosoftStoreSettings : ISettings
{
    public DateTime LastFeaturesRefreshUtc { get; set; }
    /// <summary>
    /// Occupied purchases are kept in two separate strings, one for anonymous use and one for
    /// signed-in accounts.
    /// </summary>
    public string OccupiedPurchasesForAnonymous { get; set; }
    public string OccupiedPurchasesForAccounts { get; set; }
    public string StoredPurchases { get; set; }
}
