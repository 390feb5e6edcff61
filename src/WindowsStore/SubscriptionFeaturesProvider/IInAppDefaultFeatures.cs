namespace MiraLor.WindowsStore.SubscriptionFeaturesProvider;

/// <summary>
/// The features an in-app enables when the account service can't say.
/// </summary>
public interface IInAppDefaultFeatures
{
    IEnumerable<string> Features { get; }
}
