namespace QuareFen.MSConnect.Data;

public enum PurchaseInfoStatus
{
    /// <summary>No plan that the account service defines.</summary>
    None,
    Active
}
