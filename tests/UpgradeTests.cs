/*
 * Tests MicrosoftStoreUpgrader, which finds an in-app, asks the Store to buy it, saves the payment
 * to the account service, and updates the mode and conversion tracking. The World's Store answers
 * NotPurchased by default, and AllowNextPurchase lets a purchase succeed. Making the server
 * unreachable shows how a failed save is reported.
 */
using Windows.Services.Store;
using Xunit;

namespace Tests;

public class UpgradeTests
{
    [Fact]
    public async Task StoreDefaultAnswerBuysNothing()
    {
        var world = new World();

        // The product is found but the purchase is declined, so there is no payment data, no saved
        // payment and the mode stays free.
        var result = await world.Upgrader.Upgrade("yearly", "button");

        Assert.Equal(StorePurchaseStatus.NotPurchased, result.StorePurchaseStatus);
        Assert.True(result.IsProductFound);
        Assert.Null(result.PaymentData);
        Assert.Empty(world.Server.Payments);
        Assert.False(world.Mode.IsPremium);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("ann@example.com")]
    public async Task SucceededPurchaseIsSavedAndUnlocksTheAccountFeatures(string account)
    {
        var world = new World();
        if (account != null)
        {
            world.Session.SignIn(account);
        }

        world.Store.AllowNextPurchase();

        // Called here with a promotion name as well as the source; both are expected in the saved
        // payload.
        var result = await world.Upgrader.Upgrade("yearly", "spring-sale", "button");

        Assert.Equal(StorePurchaseStatus.Succeeded, result.StorePurchaseStatus);
        Assert.Equal("ok", result.PaymentData.SavePaymentResult.Status);
        Assert.Equal(("spring-sale", "button"), (result.PaymentData.Payment.Payload.PromotionName, result.PaymentData.Payment.Payload.GoPremiumSource));
        // The Store's own licence for the yearly product must be active, showing the purchase
        // reached the Store.
        var licence = (await StoreContext.GetDefault().GetAppLicenseAsync()).AddOnLicenses["9NYEAR"];
        Assert.True(licence.IsActive);
        Assert.True(world.Mode.IsPremium);
        // After the save, the session's account purchase carries the server plan's features.
        Assert.Equal("yes", world.Session.AccountPurchase.Features["pdf"]);
        Assert.Equal(account, Assert.Single(world.Server.Payments).Account);
        var conversion = Assert.Single(world.Conversions);
        // The conversion carries 59.99 parsed from "$59.99", plus subscription and trial flags,
        // since Upgrade bought the first yearly SKU, which has the trial.
        Assert.Equal((true, true, "yearly", 59.99, "USD"), (conversion.IsSubscription, conversion.IsTrial, conversion.InAppId, conversion.Price, conversion.Currency));
    }

    [Fact]
    public async Task UnknownInAppShowsTheNoticeAndIsNotFound()
    {
        var world = new World();

        var result = await world.Upgrader.Upgrade("nope", "button");

        // An unknown id shows the notice once, reports not found, and sends telemetry naming the
        // id.
        Assert.Equal(1, world.Notices);
        Assert.False(result.IsProductFound);
        Assert.Contains(world.Telemetry, message => message.Contains("'nope' not found"));
    }

    [Fact]
    public async Task UnreachableServiceWhileSavingIsAServerError()
    {
        var world = new World();
        world.Store.AllowNextPurchase();
        world.Server.IsReachable = false;

        var result = await world.Upgrader.Upgrade("yearly", "button");

        // The Store succeeded, but the failed save turns the result into ServerError, with no
        // occupied flag and no conversion.
        Assert.Equal(StorePurchaseStatus.ServerError, result.StorePurchaseStatus);
        Assert.False(world.Settings.IsPurchaseOccupiedForAnonymous("yearly"));
        Assert.Empty(world.Conversions);
    }

    [Fact]
    public async Task ExtendBuysTheLastSkuAndUnsupportedDurablesAreNotSold()
    {
        var world = new World();
        world.Store.AllowNextPurchase();

        // Extend buys the yearly product's last SKU, which has no trial. The legacy durable has no
        // subscription info, so it is reported not found and logged as unsupported.
        var extended = await world.Upgrader.Extend("yearly", "renew");
        var legacy = await world.Upgrader.Extend("legacy", "renew");

        Assert.Equal(StorePurchaseStatus.Succeeded, extended.StorePurchaseStatus);
        Assert.Equal(("9NYEAR/0020", false, "P1Y"), (extended.PaymentData.Payment.Payload.SkuId, extended.PaymentData.Payment.Payload.IsTrial, extended.PaymentData.Payment.Payload.BillingPeriod));
        Assert.False(legacy.IsProductFound);
        Assert.Contains(world.Logs, log => log.Contains("'legacy' is not supported"));
    }

    [Fact]
    public async Task FindAnswersSoldProductsOnly()
    {
        var world = new World();

        // FindAsync returns the same instance for a sold id and null for an unknown one.
        Assert.Same(world.Yearly, await world.Upgrader.FindAsync("yearly"));
        Assert.Null(await world.Upgrader.FindAsync("nope"));
    }
}
