/*
 * Supplies the supported in-app IDs and the one-off product's IDs.
 */
namespace MiraLor.WindowsStore.InApps;

public interface IMicrosoftStoreInAppIdsProvider
{
    IEnumerable<string> SupportedInAppIds { get; }

    string OneOffStoreProductId { get; }

    string OneOffInAppId { get; }
}
