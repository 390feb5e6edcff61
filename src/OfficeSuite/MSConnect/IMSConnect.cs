using OfficeSuite.MSConnect.Data;
using OfficeSuite.MSConnect.Data.SavePayment;

namespace OfficeSuite.MSConnect.Contracts;

/// <summary>
/// The account service's API. Calls throw ServerUnavailableException while it can't be reached.
/// </summary>
public interface IMSConnect
{
    Task<SavePaymentResult> SavePayment(string account, string token, Payment payment);

    /// <summary>
    /// Saves a payment made while no one is signed in.
    /// </summary>
    Task<SavePaymentResult> SavePayment(Payment payment);

    /// <summary>
    /// The plan defined for an in-app.
    /// </summary>
    Task<FeaturesResult> GetFeaturesInapp(string inAppId);

    Task<string> GetAzureAdAccessToken(AzureTokenPayload payload, CancellationToken cancellationToken);

    /// <summary>
    /// The plans that the account's saved payments unlock, limited to the given features.
    /// </summary>
    Task<ExtendedFeaturesResult> GetExtendedFeatures(string account, string token, IEnumerable<string> features, CancellationToken cancellationToken);

    Task<ExtendedFeaturesResult> GetExtendedFeatures(IEnumerable<string> features, CancellationToken cancellationToken);
}
