/*
 * Fetches the store campaign ID on demand, parses it, and exposes the parsed referrer. Until a
 * fetch succeeds, Referrer stays an empty string.
 */
using QuareFen.Core.Contracts.Interfaces;
using MiraLor.Utils.Analytics;

namespace MiraLor.WindowsStore.Campaign;
public class MicrosoftStoreReferrerProvider : IReferrerProvider
{
    private readonly MicrosoftStore store;
    private readonly ILogger logger;
    /// <summary>
    /// Volatile, so reads on other threads see the latest value written by FetchAsync.
    /// </summary>
    private volatile string referrer = string.Empty;

    public MicrosoftStoreReferrerProvider(MicrosoftStore store, ILogger logger)
    {
        this.store = store;
        this.logger = logger;
    }

    public string Referrer
    {
        get { return this.referrer; }
    }

    public async Task FetchAsync()
    {
        try
        {
            var campaignId = await this.store.GetCampaignId();
            this.logger.LogInfo($"Microsoft Store Campaign: '{campaignId}'");
            var campaignParams = new StoreCampaignParamsParser().Parse(campaignId);
            this.referrer = campaignParams.Referrer;
        }
        catch (Exception ex)
        {
            // Any failure, from the store call or from parsing, is logged and swallowed, so the
            // previous referrer is kept.
            this.logger.LogError($"Failed to get campaign with exception: {ex}");
        }
    }
}
