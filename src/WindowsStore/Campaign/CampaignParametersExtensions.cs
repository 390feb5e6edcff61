/*
 * Reports whether a CampaignParameters carries no attribution.
 */
namespace MiraLor.WindowsStore.Campaign;

public static class CampaignParametersExtensions
{
    public static bool IsEmpty(this CampaignParameters installParams)
    {
        // True only when all four strings are null or empty; a referrer alone makes it false.
        return
            string.IsNullOrEmpty(installParams.Campaign) &&
            string.IsNullOrEmpty(installParams.MediaSource) &&
            string.IsNullOrEmpty(installParams.Medium) &&
            string.IsNullOrEmpty(installParams.Referrer);
    }
}
