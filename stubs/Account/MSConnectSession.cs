// Stand-in for the program's signed-in session with the account service ("MSConnect"): it signs in
// and out by calls, and hands the features a purchase unlocked to the application mode, as the
// program's account side does.
using MiraLor.AppMode;
using OfficeSuite.MSConnect.Contracts;
using OfficeSuite.MSConnect.Data;
using QuareFen.MSConnect;
using QuareFen.MSConnect.Data;
using QuareFen.MSConnect.Data.Extensions;
using QuareFen.MSConnect.Login;
using QuareFen.Monetization.Purchases;

namespace OfficeSuite.MSConnect.StandIn;

public class MSConnectSession(IMSConnect api, ApplicationMode applicationMode) : IMSConnectService, IMSConnectUser
{
    public IMSConnect Api { get; } = api;

    public IMSConnectUser User => this;

    public bool IsLogged => Account != null;

    public string Account { get; private set; }

    public string Token { get; private set; }

    /// <summary>The account's purchase last handed to the application mode.</summary>
    public IPurchaseInfo AccountPurchase { get; private set; }

    public void SignIn(string account)
    {
        Account = account;
        Token = Guid.NewGuid().ToString("N");
    }

    public void SignOut()
    {
        Account = null;
        Token = null;
    }

    public Task HandlePurchaseData(ExtendedFeaturesResult extendedFeatures, IEnumerable<ChannelProductActivation> activations)
    {
        var plans = extendedFeatures.Plans.Select(plan => plan.ToPurchaseInfo());
        AccountPurchase = new PurchaseConsolidator(applicationMode.PurchaseVerifier).Consolidate(plans);
        applicationMode.UpdatePurchase(AccountPurchase, IsLogged, Array.Empty<SubscriptionData>(), updateSettings: true);
        return Task.CompletedTask;
    }
}
