/*
 * Tests the rules that turn purchases into premium state: how the application mode combines a
 * Store purchase with an account purchase, what PurchaseVerifier accepts as premium, and how
 * PurchaseConsolidator merges several purchases into one.
 */
using QuareFen.MSConnect.Data;
using QuareFen.Monetization.Purchases;
using Xunit;

namespace Tests;

public class PurchaseRulesTests
{
    /// <summary>
    /// Builds an active purchase that expires the given number of days from now and has one feature
    /// value. Storage size is tier × 100 and the title is "Tier " plus the tier, so tier 3 gives
    /// 300 and "Tier 3".
    /// </summary>
    private static PurchaseInfoModel Purchase(int days, string feature, string value, int tier = 0, string plan = "Plan") =>
        new(PurchaseInfoStatus.Active, plan, DateTime.UtcNow.AddDays(days), new Dictionary<string, string> { [feature] = value },
            new Dictionary<string, string>(), tier * 100, tier, "Tier " + tier, [], [], []);

    [Fact]
    public void AccountPurchaseCombinesWithTheStorePurchase()
    {
        var world = new World();
        var premium = Purchase(30, "pdf", "yes");
        var free = Purchase(30, "pdf", "no");

        // Mode is premium when either the Store purchase or the account purchase is premium, so a
        // premium Store purchase plus a free account purchase gives premium.
        world.Mode.UpdateStorePurchase(premium, false);
        world.Mode.UpdatePurchase(free, true, [], updateSettings: true);
        Assert.True(world.Mode.IsPremium);
        Assert.True(world.IsPremium);

        // Turning the Store purchase free makes Mode free, while the stored World.IsPremium
        // setting is expected to stay true.
        world.Mode.UpdateStorePurchase(free, false);
        Assert.False(world.Mode.IsPremium);
        Assert.True(world.IsPremium);

        world.Mode.UpdatePurchase(premium, true, [], updateSettings: false);
        Assert.True(world.Mode.IsPremium);
        // Trace of the three changes: free to premium on the first Store update, premium to free
        // on the second, and free to premium on the last account update. The free account update
        // in between changes nothing, and each change is dispatched once.
        Assert.Equal(3, world.ModeChanges);
        Assert.Equal(3, world.Dispatches);
    }

    [Fact]
    public void VerifierNeedsAnUnexpiredPurchaseThatEnablesAFeature()
    {
        var verifier = new PurchaseVerifier(new World());

        // Only an unexpired purchase with a feature set to "yes" counts; an expired one, one whose
        // only feature is "no", and null all fail.
        Assert.True(verifier.IsPremium(Purchase(1, "pdf", "yes")));
        Assert.False(verifier.IsPremium(Purchase(-1, "pdf", "yes")));
        Assert.False(verifier.IsPremium(Purchase(1, "pdf", "no")));
        Assert.False(verifier.IsPremium(null));
    }

    [Fact]
    public void ConsolidatorMergesPremiumPurchasesOrTakesTheLatestExpiring()
    {
        var consolidator = new PurchaseConsolidator(new PurchaseVerifier(new World()));

        // The expired tier-9 purchase and the "no"-only purchase are not premium. The merge keeps
        // pdf and sync, takes plan and expiry from the latest-expiring premium purchase (Late, 40
        // days), and takes storage from the higher tier (3, 300, Tier 3).
        var merged = consolidator.Consolidate([Purchase(10, "pdf", "yes", 3), Purchase(40, "sync", "yes", 1, "Late"), Purchase(90, "ocr", "no", 5), Purchase(-1, "old", "yes", 9)]);

        Assert.Equal("Late", merged.PlanName);
        Assert.Equal(DateTime.UtcNow.AddDays(40).Date, merged.Expires.Date);
        Assert.Equal(new[] { "pdf", "sync" }, merged.Features.Keys.Order());
        Assert.Equal((3, 300L, "Tier 3"), (merged.StorageTier, merged.StorageSize, merged.StorageTitle));

        // With no premium purchase (one expired, one "no"), the result is the latest-expiring
        // purchase, Newer; an empty list gives null.
        var latest = consolidator.Consolidate([Purchase(-5, "pdf", "yes", 1, "Older"), Purchase(20, "pdf", "no", 1, "Newer")]);
        Assert.Equal("Newer", latest.PlanName);
        Assert.Null(consolidator.Consolidate([]));
    }
}
