/*
 * Tests trial availability, install-campaign referrer parsing, purchased-product lookup, and the
 * price and billing-period helpers over the World's Store. Trial availability depends on the
 * Store's trial SKUs, the in-app list World provides and the premium mode. It is reworked when
 * World raises Changed or Refresh is called, and only Refresh is shown querying the Store again.
 */
using MiraLor.WindowsStore;
using MiraLor.WindowsStore.Campaign;
using MiraLor.WindowsStore.TrialAvailablity;
using QuareFen.Constants.Monetization;
using QuareFen.MSConnect.Data;
using Windows.Services.Store;
using Xunit;

namespace Tests;

public class TrialCampaignPriceTests
{
    /// <summary>
    /// The World fills every collaborator role except Store access and the application mode.
    /// </summary>
    private static MicrosoftStoreTrialAvailability Trials(World world) => new(world.MicrosoftStore, world, world.Mode, world, world);

    [Fact]
    public async Task TrialAvailabilityFollowsTheStoreTheInAppsAndTheMode()
    {
        var world = new World();
        var trials = Trials(world);

        await trials.Init();

        Assert.True(trials.IsInitialized);
        // Yearly has a trial SKU and monthly has none.
        Assert.Equal((true, false), (trials.IsTrialAvailable("yearly"), trials.IsTrialAvailable("monthly")));
        // A second Init throws.
        await Assert.ThrowsAsync<InvalidOperationException>(trials.Init);

        // While the Store fails, changing the in-app list still leaves yearly available and logs
        // no error, so no Store query ran for that change.
        world.Store.QueryError = new Exception("down");
        world.SetInApps("lifetime", "monthly", "yearly");
        Assert.True(trials.IsTrialAvailable("yearly"));
        Assert.DoesNotContain(world.Logs, log => log.Contains("down"));

        var dispatches = world.Dispatches;
        // Refresh queries the Store and dispatches once. On failure it logs the error and reports
        // no trial.
        await trials.Refresh();
        Assert.Equal(dispatches + 1, world.Dispatches);
        Assert.False(trials.IsTrialAvailable("yearly"));
        Assert.Contains(world.Logs, log => log.Contains("down"));

        world.Store.QueryError = null;
        // With the Store answering again, changing the in-app list brings the yearly trial back.
        world.SetInApps("yearly");
        Assert.True(trials.IsTrialAvailable("yearly"));

        // A premium mode hides trials whatever the Store offers.
        world.Mode.UpdateStorePurchase(new PurchaseInfoModel(PurchaseInfoStatus.Active, "P", DateTime.UtcNow.AddDays(1), new Dictionary<string, string> { ["pdf"] = "yes" }), false);
        Assert.False(trials.IsTrialAvailable("yearly"));
    }

    [Fact]
    public async Task StoreFailureLeavesTrialAvailabilityInitialized()
    {
        var world = new World();
        // A failing Store still completes Init, with no trials and the exception logged after an
        // ExtendedError prefix.
        world.Store.QueryError = new Exception("down");
        var trials = Trials(world);

        await trials.Init();

        Assert.True(trials.IsInitialized);
        Assert.False(trials.IsTrialAvailable("yearly"));
        Assert.Contains(world.Logs, log => log.Contains("ExtendedError:System.Exception: down"));
    }

    [Theory]
    [InlineData(World.Campaign, false, "news")]
    [InlineData("abc", true, "abc")]
    [InlineData("", false, "")]
    public async Task ReferrerComesFromTheInstallCampaign(string campaign, bool ownsApp, string referrer)
    {
        var world = new World();
        // Case one takes "news" from the ref= part of the campaign. In case two the install
        // campaign is cleared after the app licence is granted, yet the referrer is still "abc", a
        // plain string taken whole. An empty campaign gives an empty referrer.
        world.Store.InstallCampaignId = campaign;
        if (ownsApp)
        {
            world.Store.GrantLicense(world.App.Skus[0]);
            world.Store.InstallCampaignId = string.Empty;
        }

        var provider = new MicrosoftStoreReferrerProvider(world.MicrosoftStore, world);
        await provider.FetchAsync();

        Assert.Equal(referrer, provider.Referrer);
    }

    [Fact]
    public async Task ReferrerFailureIsLoggedAndLeavesItEmpty()
    {
        var world = new World();
        world.Store.QueryError = new Exception("down");
        var provider = new MicrosoftStoreReferrerProvider(world.MicrosoftStore, world);

        await provider.FetchAsync();

        // On failure the referrer is an empty string, not null, and the error log starts with
        // "Failed to get campaign".
        Assert.Equal(string.Empty, provider.Referrer);
        Assert.Contains(world.Logs, log => log.StartsWith("error Failed to get campaign"));
    }

    [Fact]
    public async Task PurchasedProductIsTheOwnedAddOn()
    {
        var world = new World();
        // Before any licence nothing is purchased. After a yearly SKU is granted, the same product
        // instance is returned, and only for its own in-app id.
        Assert.Null(await world.MicrosoftStore.GetPurchasedProductAsync("yearly"));

        world.Store.GrantLicense(world.Yearly.Skus[1]);

        Assert.Same(world.Yearly, await world.MicrosoftStore.GetPurchasedProductAsync("yearly"));
        Assert.Null(await world.MicrosoftStore.GetPurchasedProductAsync("monthly"));
    }

    [Fact]
    public void PriceAndPeriodHelpers()
    {
        var world = new World();
        var weekly = new StoreProduct("9NWEEK", "weekly", "Durable", new StoreSku("9NWEEK/0010", new StorePrice("USD", "$5.99"), new StoreSubscriptionInfo(1, StoreDurationUnit.Month, 2, StoreDurationUnit.Week)));

        // A yearly price of 59.99 over 12 months is 4.999…, shown as $4.99, so the monthly figure
        // is rounded down. A monthly-billed product returns its own price.
        Assert.Equal("$4.99", world.Yearly.GetPricePerMonth());
        Assert.Equal("$19.99", new StoreProduct("9NPLUS", "plus", "Durable", new StoreSku("9NPLUS/0010", new StorePrice("USD", "$19.99"), new StoreSubscriptionInfo(1, StoreDurationUnit.Month))).GetPricePerMonth());
        // The weekly product's trial of 2 weeks gives 14 days.
        Assert.Equal((14u, true, true), (weekly.GetTrialPeriodInDays(), weekly.IsTrial(), weekly.IsSubscription()));
        Assert.False(world.App.IsTrial());
        // A null product gives false instead of throwing.
        Assert.False(((StoreProduct)null).TryGetBillingPeriod(out _));
        Assert.True(world.Monthly.TryGetBillingPeriod(out var unit));
        Assert.Equal(BillingPeriodUnit.Month, unit.ToBillingPeriodUnit());
        // A week maps to the Day billing unit.
        Assert.Equal(BillingPeriodUnit.Day, StoreDurationUnit.Week.ToBillingPeriodUnit());

        // PriceFormater with EUR and DE parses "4,99 €" as 4.99, while StorePrice.ParseDouble
        // gives 0 for the same text but parses the dollar price $59.99 as 59.99.
        Assert.True(new PriceFormater("EUR", "DE").TryParse("4,99 €", out var euros));
        Assert.Equal(4.99, euros);
        Assert.Equal(0, new StorePrice("EUR", "4,99 €").ParseDouble());
        Assert.Equal(59.99, world.Yearly.GetPaidPrice().ParseDouble());
    }
}
