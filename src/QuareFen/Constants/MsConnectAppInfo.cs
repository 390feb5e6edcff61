namespace QuareFen.Constants.AppInfo;

/// <summary>
/// The program's identity at the account service.
/// </summary>
public class MsConnectAppInfo(string appId)
{
    public string AppId { get; } = appId;
}
