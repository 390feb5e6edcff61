/*
 * Tests program start. WindowsStoreConnectStartup runs Connect's initialisation, which reads the
 * Store licence, fetches the plan from the account service or falls back to a default plan, stores
 * it with a refresh time, sets the mode and saves the payment. Tests call world.Start() to restart
 * over the same Store, service and settings file. This checks reuse of the stored plan within a
 * day, the cross-process mutex that limits payment saving to the creating start, and how another
 * instance sees a saved plan.
 */
using System.Text.Json.Nodes;
using MiraLor.WindowsStore;
using MiraLor.WindowsStore.Settings;
using QuareFen.Core;
using QuareFen.MSConnect.Data;
using Xunit;

namespace Tests;

public class StartupTests
{
    [Fact]
    public async Task StartWithoutLicenceLeavesTheProgramFree()
    {
        var world = new World();
        var initFinished = false;
        world.Connect.InitFinished += (_, _) => initFinished = true;

        // With no licence, init still finishes and nothing is stored or saved.
        await world.StartAndSettle();

        Assert.True(initFinished);
        Assert.False(world.Mode.IsPremium);
        Assert.Empty(world.Settings.StoredPurchases);
        Assert.Empty(world.Server.Payments);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("ann@example.com")]
    public async Task StartWithAddOnLicenceMakesThePremiumStateStoresThePlanAndSavesThePayment(string account)
    {
        var world = new World();
        // Signing in before start decides whether the payment is saved with an account, and
        // whether the purchase goes into the account or the anonymous occupied set.
        if (account != null)
        {
            world.Session.SignIn(account);
        }

        // The first yearly SKU has a 7-day trial on a one-year subscription, hence IsTrial true
        // with P7D and P1Y.
        world.Store.GrantLicense(world.Yearly.Skus[0]);
        var before = DateTime.UtcNow;

        await world.StartAndSettle();

        Assert.True(world.Mode.IsPremium);
        Assert.Equal(1, world.ModeChanges);
        Assert.Equal("Premium", world.Settings.StoredPurchases["yearly"].PlanName);
        Assert.InRange(world.Settings.LastFeaturesRefreshUtc, before, DateTime.UtcNow);
        var saved = Assert.Single(world.Server.Payments);
        Assert.Equal(account, saved.Account);
        var payload = saved.Payment.Payload;
        Assert.Equal(("yearly", "9NYEAR", "9NYEAR/0010", "Premium pricing"), (saved.Payment.InAppItemId, payload.ProductId, payload.SkuId, payload.PurchaseProduct));
        // The price is in micros: 59.99 × 1,000,000 = 59,990,000.
        Assert.Equal((59_990_000d, "USD", "US"), (payload.PriceMicros, payload.CurrencyCode, payload.CountryCode));
        // These four values are the camp, ref, source and medium parts of the World's install
        // campaign string.
        Assert.Equal(("spring", "news", "mail", "email"), (payload.Campaign, payload.Referrer, payload.MediaSource, payload.Medium));
        Assert.Equal((true, "P7D", "P1Y", "Application start", "B"), (payload.IsTrial, payload.TrialPeriod, payload.BillingPeriod, payload.GoPremiumSource, payload.ABTestGroup));
        Assert.False(string.IsNullOrEmpty(payload.MicrosoftStoreIdKey));
        Assert.Equal(account != null, world.Settings.IsPurchaseOccupiedForAccount("yearly"));
        Assert.Equal(account == null, world.Settings.IsPurchaseOccupiedForAnonymous("yearly"));
    }

    [Fact]
    public async Task StoredPlanIsReusedForADayThenRefetched()
    {
        var world = new World();
        world.Store.GrantLicense(world.Yearly.Skus[1]);
        await world.StartAndSettle();
        var firstRefresh = world.Settings.LastFeaturesRefreshUtc;
        // Redefining the server plan shows whether the next start refetches. Within a day, the
        // stored "Premium" plan and its refresh time stay, and the server still holds one payment.
        world.Server.DefinePlan("yearly", World.Plan("Premium 2", 2));

        // Start() only rebuilds the parts; StartAndSettle then runs the startup over them.
        world.Start();
        await world.StartAndSettle();

        Assert.Equal("Premium", world.Settings.StoredPurchases["yearly"].PlanName);
        Assert.Equal(firstRefresh, world.Settings.LastFeaturesRefreshUtc);
        Assert.Single(world.Server.Payments);

        // A failed refetch keeps the stored plan and its refresh time.
        SetLastRefresh(world, firstRefresh.AddDays(-2));
        // Two days back is past the one-day limit, so this start tries a refetch, which fails
        // while the service is unreachable; Mode stays premium from the stored plan.
        world.Server.IsReachable = false;
        world.Start();
        await world.StartAndSettle();
        Assert.True(world.Mode.IsPremium);
        Assert.Equal("Premium", world.Settings.StoredPurchases["yearly"].PlanName);
        Assert.Equal(firstRefresh.AddDays(-2), world.Settings.LastFeaturesRefreshUtc);

        // Once the service is reachable again, the stale plan is replaced by the redefined
        // "Premium 2".
        world.Server.IsReachable = true;
        world.Start();
        await world.StartAndSettle();
        Assert.Equal("Premium 2", world.Settings.StoredPurchases["yearly"].PlanName);
    }

    [Fact]
    public async Task UnreachableServiceWithNothingStoredGivesTheDefaultPlanUntilTheNextStart()
    {
        var world = new World();
        // With the service unreachable and nothing stored, a default plan is built from
        // World.Features with pdf and sync set to yes and expiry a year ahead. The refresh time
        // stays DateTime.MinValue, and no payment reaches the server.
        world.Server.IsReachable = false;
        world.Store.GrantLicense(world.Yearly.Skus[1]);

        await world.StartAndSettle();

        Assert.True(world.Mode.IsPremium);
        var stored = world.Settings.StoredPurchases["yearly"];
        Assert.Equal(new[] { "pdf", "sync" }, stored.Features.Where(f => f.Value == "yes").Select(f => f.Key));
        Assert.Equal(DateTime.UtcNow.AddYears(1).Date, stored.Expires.Date);
        Assert.Equal(DateTime.MinValue, world.Settings.LastFeaturesRefreshUtc);
        Assert.Empty(world.Server.Payments);
    }

    [Fact]
    public async Task OneOffAppLicenceIsTheOneOffInApp()
    {
        var world = new World();
        // The app licence itself maps to the one-off in-app "lifetime" through World's
        // OneOffStoreProductId and OneOffInAppId.
        world.Store.GrantLicense(world.App.Skus[0]);

        await world.StartAndSettle();

        Assert.True(world.Mode.IsPremium);
        Assert.Equal("Lifetime", world.Settings.StoredPurchases["lifetime"].PlanName);
        var saved = Assert.Single(world.Server.Payments).Payment;
        Assert.Equal(("lifetime", "9NAPP/0010", 99_990_000d), (saved.InAppItemId, saved.Payload.SkuId, saved.Payload.PriceMicros));
        Assert.True(world.Settings.IsPurchaseOccupiedForAnonymous("lifetime"));
    }

    [Fact]
    public async Task OnlyTheStartThatCreatedTheMutexSavesThePayment()
    {
        var world = new World();
        world.Store.GrantLicense(world.Yearly.Skus[1]);

        // Because this test holds the named mutex first, Init sets the mode but does not save the
        // payment. After the mutex is released, a fresh start creates it and saves.
        using (var other = new CrossProcessSynchronizationMutex(new SynchronizationPrimitivesNames(world.AppId).SavePaymentOnStartupMutexName))
        {
            Assert.True(other.CreatedNew);
            await world.Connect.Init();
        }

        Assert.True(world.Mode.IsPremium);
        Assert.Empty(world.Server.Payments);

        world.Start();
        await world.Connect.Init();
        Assert.Single(world.Server.Payments);
    }

    [Fact]
    public async Task StartupSettlesWhenDisabledOrFailing()
    {
        var world = new World();
        var created = 0;
        // The disabled startup never calls the factory. The failing factory's exception does not
        // escape WhenSettledAsync but is logged as an error, which the loop below waits up to five
        // seconds for.
        var disabled = new WindowsStoreConnectStartup(() => { created++; return world.Connect; }, false, world);
        disabled.OnStarted();
        await disabled.WhenSettledAsync(CancellationToken.None);

        var failing = new WindowsStoreConnectStartup(() => throw new InvalidOperationException("no store"), true, world);
        failing.OnStarted();
        await failing.WhenSettledAsync(CancellationToken.None);

        Assert.Equal(0, created);
        for (var i = 0; i < 100 && !world.Logs.ToList().Any(log => log.StartsWith("error") && log.Contains("no store")); i++)
        {
            await Task.Delay(50);
        }

        Assert.Contains(world.Logs.ToList(), log => log.StartsWith("error") && log.Contains("no store"));
    }

    [Fact]
    public async Task SaveThroughOtherSettingsUpdatesTheModeAndTheRefreshTimeRoundTrips()
    {
        var world = new World();
        await world.StartAndSettle();
        // A second settings object on the same repository saves. The first is expected to raise
        // PurchasesRefreshed with the exact time and to update Mode.
        var other = new WindowsStoreSettings(world.Repository, world);
        var refreshed = new List<DateTime>();
        world.Settings.PurchasesRefreshed += (_, time) => refreshed.Add(time);
        // Extra ticks check that the refresh time round-trips through the file at full tick
        // precision.
        var time = new DateTime(2026, 12, 1, 8, 30, 15, DateTimeKind.Utc).AddTicks(1234567);
        var plan = new PurchaseInfoModel(PurchaseInfoStatus.Active, "Premium", DateTime.UtcNow.AddDays(30), new Dictionary<string, string> { ["pdf"] = "yes" });

        other.Save(new() { ["yearly"] = plan }, time);

        Assert.True(world.Mode.IsPremium);
        Assert.Equal(time.Ticks, Assert.Single(refreshed).Ticks);
        Assert.Equal(time.Ticks, world.Settings.LastFeaturesRefreshUtc.Ticks);
        Assert.Equal("yes", world.Settings.StoredPurchases["yearly"].Features["pdf"]);
    }

    [Fact]
    public async Task PlanSavedByAnotherInstanceMakesThisInstancePremium()
    {
        var world = new World();
        await world.StartAndSettle();
        // Keeps the first start's repository and mode before Start() replaces them, so the old
        // instance can be watched reacting to the new one's save.
        var (first, firstMode) = (world.Repository, world.Mode);
        var changes = 0;
        firstMode.ModeChanged += (_, _) => Interlocked.Increment(ref changes);
        world.Store.GrantLicense(world.Yearly.Skus[1]);

        world.Start();
        await world.StartAndSettle();

        Assert.True(world.Mode.IsPremium);
        await World.Settle(() => firstMode.IsPremium);
        Assert.True(firstMode.IsPremium);
        // Exactly one mode change on the old instance; a file notification delivered twice would
        // make this two.
        Assert.Equal(1, changes);
        GC.KeepAlive(first);
    }

    /// <summary>
    /// Edits the settings JSON directly, setting LastFeaturesRefreshUtc under the
    /// IMicrosoftStoreSettings section without going through WindowsStoreSettings.
    /// </summary>
    private static void SetLastRefresh(World world, DateTime time)
    {
        var document = JsonNode.Parse(File.ReadAllText(world.SettingsPath));
        document["IMicrosoftStoreSettings"]["LastFeaturesRefreshUtc"] = time;
        File.WriteAllText(world.SettingsPath, document.ToJsonString());
    }
}
