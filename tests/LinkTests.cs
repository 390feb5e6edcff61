/*
 * Tests how Store purchases made while signed out get linked to an account after sign-in. Most
 * tests grant a licence for the yearly add-on's second SKU, settle a start, sign in, and call Link
 * with the session's account and token. They then check the returned status, the server's saved
 * payments and the occupied-purchase flags in settings. Those flags decide whether ShouldLink
 * still reports work. The last test checks which owned in-app TryGetInAppToCancel picks for a new
 * tier.
 */
using MiraLor.WindowsStore;
using QuareFen.MSConnect.Data;
using Xunit;

namespace Tests;

public class LinkTests
{
    /// <summary>
    /// Grants the yearly add-on's second SKU and runs a full start, so the server holds one payment
    /// with no account before any sign-in. The force flag is passed on to the World's
    /// purchase-association setting.
    /// </summary>
    private static async Task<World> StartWithYearlyLicence(bool force = false)
    {
        var world = new World(force);
        world.Store.GrantLicense(world.Yearly.Skus[1]);
        await world.StartAndSettle();
        return world;
    }

    [Fact]
    public async Task AnonymousPurchaseIsLinkedAfterSignIn()
    {
        var world = await StartWithYearlyLicence();
        var events = new List<PurchaseAssociatedEventArgs>();
        // The handler is attached before sign-in so that the event raised inside Link is captured;
        // exactly one event is expected.
        world.Connect.PurchasesAssociatedToAccount += (_, e) => events.Add(e);
        // Sign-in comes after the settled start, so the saved payment has no account yet, and both
        // ShouldLink and HasNotAssociatedToAccountPurchase report true.
        world.Session.SignIn("ann@example.com");

        Assert.True(world.Connect.ShouldLink());
        Assert.True(world.Connect.HasNotAssociatedToAccountPurchase());
        var result = await world.Connect.Link(world.Session.Account, world.Session.Token, "sign-in");

        Assert.Equal("ok", result.Status);
        Assert.False(Assert.Single(events).HasNotAssociatedToAccountPurchase);
        Assert.False(world.Connect.ShouldLink());
        // The server still holds a single payment, now carrying the account, so Link updated the
        // payment saved at start rather than adding a second one.
        Assert.Equal("ann@example.com", Assert.Single(world.Server.Payments).Account);
    }

    [Fact]
    public async Task PurchaseOfAnotherAccountIsOccupiedAndAnInvalidOneIsReported()
    {
        var world = await StartWithYearlyLicence();
        var payment = Assert.Single(world.Server.Payments).Payment;
        // Saves the same payment again under another account, so the server treats it as owned by
        // someone else.
        await world.Server.SavePayment("bob@example.com", "token", payment);
        world.Session.SignIn("ann@example.com");

        var result = await world.Connect.Link(world.Session.Account, world.Session.Token, "sign-in");

        Assert.Equal("paymentAlreadyExistsForAnotherUser", result.Status);
        // That refusal marks the purchase as occupied for the account, and this flag is what turns
        // ShouldLink off.
        Assert.True(world.Settings.IsPurchaseOccupiedForAccount("yearly"));
        Assert.False(world.Connect.ShouldLink());

        // With Azure AD tokens no longer issued and the purchase released in settings, the next
        // Link gets invalidPayment. It sends a Warning-level telemetry message and leaves
        // ShouldLink true.
        world.Server.IssuesAzureAdTokens = false;
        world.Settings.ReleasePurchase("yearly");
        result = await world.Connect.Link(world.Session.Account, world.Session.Token, "sign-in");
        Assert.Equal("invalidPayment", result.Status);
        Assert.Contains("Warning Linking Microsoft Store purchase failed.", world.Telemetry);
        Assert.True(world.Connect.ShouldLink());
    }

    [Fact]
    public async Task AppLicenceIsLinkedBeforeAddOns()
    {
        var world = new World();
        world.Store.GrantLicense(world.Yearly.Skus[1]);
        world.Store.GrantLicense(world.App.Skus[0]);
        await world.StartAndSettle();
        world.Session.SignIn("ann@example.com");

        var result = await world.Connect.Link(world.Session.Account, world.Session.Token, "sign-in");

        Assert.Equal("ok", result.Status);
        // Only one payment gains an account, and it is the lifetime app licence. ShouldLink stays
        // true because the yearly add-on is still unlinked.
        Assert.Equal("lifetime", world.Server.Payments.Single(p => p.Account != null).Payment.InAppItemId);
        Assert.True(world.Connect.ShouldLink());
    }

    [Fact]
    public async Task ForcedAssociationLinksEveryPremiumPurchase()
    {
        // With forced association, a single Link marks the yearly purchase as occupied for the
        // account, yet ShouldLink is still expected to report true.
        var world = await StartWithYearlyLicence(force: true);
        world.Session.SignIn("ann@example.com");
        await world.Connect.Link(world.Session.Account, world.Session.Token, "sign-in");

        Assert.True(world.Settings.IsPurchaseOccupiedForAccount("yearly"));
        Assert.True(world.Connect.ShouldLink());
    }

    [Fact]
    public void InAppToCancelIsTheHighestTierBelowTheNewOne()
    {
        var world = new World();
        // Builds three active purchases keyed tier1, tier3 and tier5, each with a matching storage
        // tier. Asking for tier 4 gives tier3, the highest tier below 4. Asking for tier 1 finds
        // nothing below it, so the call returns false and an empty string.
        var purchases = new[] { 1, 3, 5 }.ToDictionary(tier => "tier" + tier, tier => new PurchaseInfoModel(
            PurchaseInfoStatus.Active, "Plan", DateTime.UtcNow.AddDays(9), new Dictionary<string, string>(), new Dictionary<string, string>(), 0, tier, null, [], [], []));
        world.Settings.Save(purchases, DateTime.UtcNow);

        Assert.True(world.Connect.TryGetInAppToCancel(4, out var inApp));
        Assert.Equal("tier3", inApp);
        Assert.False(world.Connect.TryGetInAppToCancel(1, out inApp));
        Assert.Equal(string.Empty, inApp);
    }
}
