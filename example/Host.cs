/*
 * One Host object fills every service role the Store classes ask for, so the wiring in Program.cs
 * passes the same instance wherever an interface is needed. Logging, telemetry and conversion
 * tracking all end in one private Log method, which writes a bracketed label and the message to
 * the error stream. The in-app IDs and the one-off product and in-app IDs come from the
 * constructor. The A/B group ("A") and the feature list ("pdf-export", "cloud-sync") are fixed.
 */
using MiraLor.AppMode;
using MiraLor.Controls.Dialogs.Trial.TrialConfigProvider;
using MiraLor.TagManager.Providers;
using MiraLor.TagManager.Providers.ABTests;
using MiraLor.TagManager.Providers.InApps;
using MiraLor.TagManager.Providers.Save;
using MiraLor.TagManager.Providers.ViewMode;
using MiraLor.WindowsStore.GoPremiumUWP.GoPremiumUWPPrompt;
using MiraLor.WindowsStore.InApps;
using MiraLor.WindowsStore.SubscriptionFeaturesProvider;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect.Features;
using QuareFen.Telemetry;
using QuareFen.UetAnalytics;

/// <summary>
/// What the program's host supplies to the Store part: logging to the error stream, an inline UI
/// dispatcher, the clock, no owner window, and the in-apps and features this program offers.
/// </summary>
public class Host(string[] inApps, string oneOffStoreProductId, string oneOffInAppId) :
    ILogger, ITelemetry, IDispatcher, IDateTimeProvider, IOwnerWindowHandle, IStoreProductNotFoundNotice, IUetTracker,
    IMicrosoftStoreInAppIdsProvider, IInApps, IABTestGroup, IInAppDefaultFeatures, IProductRelevantFeatures, IApplicationModeSettings,
    IViewModeConfigurationProvider, ISaveConfigurationProvider, ITrialConfigurationProvider, IUpsellPolicyProvider, ITagManagerSetup
{
    public event EventHandler Changed;

    public IEnumerable<string> SupportedInAppIds => inApps;
    public string OneOffStoreProductId => oneOffStoreProductId;
    public string OneOffInAppId => oneOffInAppId;
    public string ABTestGroup => "A";
    public IEnumerable<string> Features => ["pdf-export", "cloud-sync"];
    public bool IsPremium { get; set; }
    public DateTime UtcNow => DateTime.UtcNow;

    public IEnumerable<string> InApps() => inApps;

    public void LogInfo(string message, Exception exception = null) => Log("info", message, exception);
    public void LogWarn(string message, Exception exception = null) => Log("warn", message, exception);
    public void LogError(string message, Exception exception = null) => Log("error", message, exception);
    public void SendMessage(string message, SeverityLevel severityLevel, bool isUserProvidedInformation) => Log("telemetry " + severityLevel, message, null);
    public void SendException(string message, Exception exception) => Log("telemetry", message, exception);

    /// <summary>
    /// func runs on the calling thread before this returns. An exception it throws leaves
    /// InvokeFuncAsync itself rather than faulting the task, so a caller that discards the task
    /// still sees the exception.
    /// </summary>
    public Task<T> InvokeFuncAsync<T>(Func<T> func) => Task.FromResult(func());

    /// <summary>
    /// IntPtr.Zero stands for no owner window.
    /// </summary>
    public IntPtr Get() => IntPtr.Zero;

    public Task ShowAsync()
    {
        Console.WriteLine("Notice: the product was not found in the Microsoft Store.");
        return Task.CompletedTask;
    }

    public void TrackConversion(UetConversion conversion) => Log("uet", conversion.ToString(), null);

    /// <summary>
    /// Only the exception's Message is written, right after the message, and a null exception adds
    /// nothing: Log("warn", "Save failed", null) prints "[warn] Save failed".
    /// </summary>
    private static void Log(string level, string message, Exception exception) => Console.Error.WriteLine($"[{level}] {message}{exception?.Message}");
}
