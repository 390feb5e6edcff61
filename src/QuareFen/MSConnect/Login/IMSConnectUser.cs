/*
 * Gives the signed-in state, account and token for account-service calls.
 */
namespace QuareFen.MSConnect.Login;

public interface IMSConnectUser
{
    bool IsLogged { get; }
    string Account { get; }
    string Token { get; }
}
