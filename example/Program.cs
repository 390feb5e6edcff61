// The program's start, reduced to its Microsoft Store part: the real classes joined as the program
// joins them, over the stand-in Store (which answers unpaid) and the stand-in account service.
using MiraLor.AppMode;
using MiraLor.WindowsStore;
using MiraLor.WindowsStore.Campaign;
using MiraLor.WindowsStore.GoPremiumUWP.GoPremiumUWPPrompt;
using MiraLor.WindowsStore.Settings;
using MiraLor.WindowsStore.TrialAvailablity;
using OfficeSuite.MSConnect.StandIn;
using OfficeSuite.Settings;
using QuareFen.Constants.AppInfo;
using QuareFen.Monetization.Purchases;
using Windows.Services.Store;

// The first command-line argument picks the in-app to upgrade at the end; with no arguments it is
// "premium.yearly".
var inAppId = args.Length > 0 ? args[0] : "premium.yearly";
// The one-off IDs "9NAPP" and "premium.lifetime" match the app product registered below.
var host = new Host(["premium.yearly", "premium.monthly"], "9NAPP", "premium.lifetime");

var storeContext = StoreContext.GetDefault();
storeContext.SetAppProduct(new StoreProduct("9NAPP", "premium.lifetime", "Application", new StoreSku("9NAPP/0010", new StorePrice("USD", "$99.99"))));
// The yearly product has two SKUs at the same price; only the first carries the extra 7-day
// period.
storeContext.AddProduct(new StoreProduct("9NYEAR", "premium.yearly", "Durable",
    new StoreSku("9NYEAR/0010", new StorePrice("USD", "$59.99"), new StoreSubscriptionInfo(1, StoreDurationUnit.Year, 7, StoreDurationUnit.Day)),
    new StoreSku("9NYEAR/0020", new StorePrice("USD", "$59.99"), new StoreSubscriptionInfo(1, StoreDurationUnit.Year))));
storeContext.AddProduct(new StoreProduct("9NMONTH", "premium.monthly", "Durable",
    new StoreSku("9NMONTH/0010", new StorePrice("USD", "$5.99"), new StoreSubscriptionInfo(1, StoreDurationUnit.Month))));

// The settings file sits in a subfolder of the temp folder; SharedSettingsRepository creates that
// folder if it is missing.
var settingsPath = Path.Combine(Path.GetTempPath(), "officesuite-example", "settings.json");
var settings = new WindowsStoreSettings(new SharedSettingsRepository(settingsPath), host);
var store = new MicrosoftStore(host, host, host);
var verifier = new PurchaseVerifier(host);
// Host fills eight of the nine roles; only the purchase verifier is a separate object.
var appMode = new MicrosoftStoreApplicationMode(verifier, host, host, host, host, host, host, host, host);
var session = new MSConnectSession(new MSConnectServer(), appMode);
var connect = new WindowsStoreConnect(store, appMode, session, settings, new PaymentCreator(), verifier, host, host, new MsConnectAppInfo("OfficeSuite.Example"), host, host);
var startup = new WindowsStoreConnectStartup(() => connect, isEnabled: true, host);
var upgrader = new MicrosoftStoreUpgrader(session, connect, store, host, host, host, host, host, host);
var trials = new MicrosoftStoreTrialAvailability(store, host, appMode, host, host);
var referrer = new MicrosoftStoreReferrerProvider(store, host);

// OnStarted only begins the startup work; the next line waits for it to settle before the mode is
// read.
startup.OnStarted();
await startup.WhenSettledAsync(CancellationToken.None);
Console.WriteLine($"App mode after start: {(appMode.IsPremium ? "premium" : "free")}");

// Until Init has filled the cache, TrialAvailabilityBase answers false for every in-app.
await trials.Init();
foreach (var id in host.InApps())
{
    // An in-app missing from the cache is reported as false, not as an error.
    Console.WriteLine($"Trial available for {id}: {trials.IsTrialAvailable(id)}");
}

await referrer.FetchAsync();
Console.WriteLine($"Referrer: '{referrer.Referrer}'");

// The mode is printed again afterwards because a completed upgrade can change it through
// ApplicationMode.UpdatePurchase.
var result = await upgrader.Upgrade(inAppId, "example");
Console.WriteLine($"Upgrade {inAppId}: {result.StorePurchaseStatus}, product found: {result.IsProductFound}");
Console.WriteLine($"App mode: {(appMode.IsPremium ? "premium" : "free")}");
