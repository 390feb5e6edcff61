/*
 * Serves as logger, telemetry, dispatcher, clock, owner window, in-app list, A/B group and
 * configuration provider for the program's objects. It records what they send in public lists and
 * counters so tests can assert on them. The constructor resets the Store stub, defines the app and
 * three add-ons plus two server plans, then calls Start. Test parallelisation is turned off for
 * the assembly, and the upgrade tests read the Store back through StoreContext.GetDefault.
 */
using MiraLor.AppMode;
using MiraLor.Controls.Dialogs.Trial.TrialConfigProvider;
using MiraLor.TagManager.Providers;
using MiraLor.TagManager.Providers.ABTests;
using MiraLor.TagManager.Providers.InApps;
using MiraLor.TagManager.Providers.Save;
using MiraLor.TagManager.Providers.ViewMode;
using MiraLor.WindowsStore;
using MiraLor.WindowsStore.GoPremiumUWP.GoPremiumUWPPrompt;
using MiraLor.WindowsStore.InApps;
using MiraLor.WindowsStore.Settings;
using MiraLor.WindowsStore.SubscriptionFeaturesProvider;
using OfficeSuite.MSConnect.Data;
using OfficeSuite.MSConnect.StandIn;
using OfficeSuite.Settings;
using QuareFen.Constants.AppInfo;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect.Features;
using QuareFen.Monetization.Purchases;
using QuareFen.Telemetry;
using QuareFen.UetAnalytics;
using Windows.Services.Store;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// A fresh Store, account service and settings file, with the program's parts joined as its start
/// joins them; Start() makes a new program start over the same Store, service and file.
/// </summary>
public sealed class World :
    ILogger, ITelemetry, IDispatcher, IDateTimeProvider, IOwnerWindowHandle, IStoreProductNotFoundNotice, IUetTracker,
    IMicrosoftStoreInAppIdsProvider, IInApps, IABTestGroup, IInAppDefaultFeatures, IProductRelevantFeatures, IApplicationModeSettings,
    IViewModeConfigurationProvider, ISaveConfigurationProvider, ITrialConfigurationProvider, IUpsellPolicyProvider, ITagManagerSetup
{
    /// <summary>
    /// The startup payment expects spring, news, mail and email from these camp, ref, source and
    /// medium parts.
    /// </summary>
    public const string Campaign = "/camp=spring/ref=news/source=mail/medium=email";
    public readonly StoreContext Store = StoreContext.Reset();
    public readonly MSConnectServer Server = new();
    /// <summary>
    /// A fresh folder per World, so tests never share a settings file.
    /// </summary>
    public readonly string SettingsPath = Path.Combine(Path.GetTempPath(), "store-tests", Guid.NewGuid().ToString("N"), "settings.json");
    public readonly string AppId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Yearly has two SKUs: the first has a one-year subscription with a 7-day trial, and the
    /// second has no trial; Extend buys the second.
    /// </summary>
    public readonly StoreProduct App, Yearly, Monthly, Unsupported;
    public readonly List<string> Logs = new(), Telemetry = new();
    public readonly List<UetConversion> Conversions = new();
    /// <summary>
    /// Replaced through SetInApps, which also raises Changed.
    /// </summary>
    public string[] InAppIds = ["yearly", "monthly", "lifetime"];
    /// <summary>
    /// Notices counts ShowAsync calls, Dispatches counts InvokeFuncAsync calls, and ModeChanges
    /// counts ModeChanged events from every Mode that Start creates.
    /// </summary>
    public int Notices, Dispatches, ModeChanges;

    public World(bool forcePurchaseAssociation = false)
    {
        // Set before Start, because Start passes it to WindowsStoreConnect.
        ForcePurchaseAssociation = forcePurchaseAssociation;
        Store.InstallCampaignId = Campaign;
        App = new StoreProduct("9NAPP", "lifetime", "Application", new StoreSku("9NAPP/0010", new StorePrice("USD", "$99.99")));
        Yearly = new StoreProduct("9NYEAR", "yearly", "Durable",
            new StoreSku("9NYEAR/0010", new StorePrice("USD", "$59.99"), new StoreSubscriptionInfo(1, StoreDurationUnit.Year, 7, StoreDurationUnit.Day)),
            new StoreSku("9NYEAR/0020", new StorePrice("USD", "$59.99"), new StoreSubscriptionInfo(1, StoreDurationUnit.Year)));
        Monthly = new StoreProduct("9NMONTH", "monthly", "Durable", new StoreSku("9NMONTH/0010", new StorePrice("USD", "$5.99"), new StoreSubscriptionInfo(1, StoreDurationUnit.Month)));
        // A durable without subscription info, used to test unsupported products.
        Unsupported = new StoreProduct("9NOLD", "legacy", "Durable", new StoreSku("9NOLD/0010", new StorePrice("USD", "$1.99")));
        Store.SetAppProduct(App);
        foreach (var product in new[] { Yearly, Monthly, Unsupported })
        {
            Store.AddProduct(product);
        }

        Server.DefinePlan("yearly", Plan("Premium", 2));
        Server.DefinePlan("lifetime", Plan("Lifetime", 1));
        Start();
    }

    public event EventHandler Changed;

    public bool ForcePurchaseAssociation { get; }
    public SharedSettingsRepository Repository { get; private set; }
    public WindowsStoreSettings Settings { get; private set; }
    public MicrosoftStore MicrosoftStore { get; private set; }
    public MicrosoftStoreApplicationMode Mode { get; private set; }
    public MSConnectSession Session { get; private set; }
    public WindowsStoreConnect Connect { get; private set; }
    public MicrosoftStoreUpgrader Upgrader { get; private set; }

    public IEnumerable<string> SupportedInAppIds => ["yearly", "monthly"];
    public string OneOffStoreProductId => "9NAPP";
    public string OneOffInAppId => "lifetime";
    public string ABTestGroup => "B";
    public IEnumerable<string> Features => ["pdf", "sync"];
    public bool IsPremium { get; set; }
    public DateTime UtcNow => DateTime.UtcNow;

    /// <summary>
    /// A plan with pdf "yes" and sync "no", storage size tier × 1000, expiring a year from now.
    /// </summary>
    public static FeaturesResult Plan(string name, int tier) => new()
    {
        Status = "Active",
        PlanName = name,
        PricingPlanName = name + " pricing",
        Expires = DateTime.UtcNow.AddYears(1),
        Features = new() { ["pdf"] = "yes", ["sync"] = "no" },
        StorageTier = tier,
        StorageSize = tier * 1000,
    };

    public void Start()
    {
        // Each start opens its own repository on the same file, as a separate program would.
        Repository = new SharedSettingsRepository(SettingsPath);
        // Built outside the test runner's context, so settings notifications arrive before a save returns.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        Settings = new WindowsStoreSettings(Repository, this);
        // Restores the runner's context, so only the settings object is built without it.
        SynchronizationContext.SetSynchronizationContext(context);
        MicrosoftStore = new MicrosoftStore(this, this, this);
        var verifier = new PurchaseVerifier(this);
        // The same verifier goes to Mode and to Connect, so both judge premium the same way.
        Mode = new MicrosoftStoreApplicationMode(verifier, this, this, this, this, this, this, this, this);
        Mode.ModeChanged += (_, _) => ModeChanges++;
        // Read before Session is replaced, so a signed-in account carries over into the new start.
        var signedIn = Session?.Account;
        Session = new MSConnectSession(Server, Mode);
        if (signedIn != null)
        {
            Session.SignIn(signedIn);
        }

        Connect = new WindowsStoreConnect(MicrosoftStore, Mode, Session, Settings, new PaymentCreator(), verifier, this, this, new MsConnectAppInfo(AppId), this, this, ForcePurchaseAssociation);
        Upgrader = new MicrosoftStoreUpgrader(Session, Connect, MicrosoftStore, this, this, this, this, this, this);
    }

    public async Task StartAndSettle()
    {
        // The factory returns the current Connect with startup enabled, and a 10-second token
        // bounds the wait.
        var startup = new WindowsStoreConnectStartup(() => Connect, true, this);
        startup.OnStarted();
        await startup.WhenSettledAsync(new CancellationTokenSource(10_000).Token);
    }

    /// <summary>
    /// Waits until the condition holds (at most five seconds), then a little longer, so that a
    /// change told twice would be seen.
    /// </summary>
    public static async Task Settle(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
        {
            await Task.Delay(50);
        }

        await Task.Delay(200);
    }

    public void SetInApps(params string[] inApps)
    {
        // The list is replaced before Changed is raised, so handlers read the new ids.
        InAppIds = inApps;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IEnumerable<string> InApps() => InAppIds;
    /// <summary>
    /// Log entries begin with the level word and end with the exception text, so tests match on an
    /// "error" prefix or on an exception message such as "down".
    /// </summary>
    public void LogInfo(string message, Exception exception = null) => Logs.Add("info " + message + exception);
    public void LogWarn(string message, Exception exception = null) => Logs.Add("warn " + message + exception);
    public void LogError(string message, Exception exception = null) => Logs.Add("error " + message + exception);
    /// <summary>
    /// Telemetry entries begin with the severity name, such as "Warning".
    /// </summary>
    public void SendMessage(string message, SeverityLevel severityLevel, bool isUserProvidedInformation) => Telemetry.Add($"{severityLevel} {message}");
    public void SendException(string message, Exception exception) => Telemetry.Add("exception " + message);
    public IntPtr Get() => new IntPtr(42);
    public void TrackConversion(UetConversion conversion) => Conversions.Add(conversion);

    public Task<T> InvokeFuncAsync<T>(Func<T> func)
    {
        // Runs the function at once on the calling thread and counts the dispatch, so the result
        // is already there when the task is returned.
        Dispatches++;
        return Task.FromResult(func());
    }

    public Task ShowAsync()
    {
        // Counts each product-not-found notice shown.
        Notices++;
        return Task.CompletedTask;
    }
}
