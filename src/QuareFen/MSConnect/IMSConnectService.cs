using OfficeSuite.MSConnect.Contracts;
using OfficeSuite.MSConnect.Data;
using QuareFen.MSConnect.Login;

namespace QuareFen.MSConnect;

/// <summary>
/// The program's side of the account service: its API, the signed-in user, and the handling of
/// the features a purchase unlocked.
/// </summary>
public interface IMSConnectService
{
    IMSConnect Api { get; }

    IMSConnectUser User { get; }

    Task HandlePurchaseData(ExtendedFeaturesResult extendedFeatures, IEnumerable<ChannelProductActivation> activations);
}
