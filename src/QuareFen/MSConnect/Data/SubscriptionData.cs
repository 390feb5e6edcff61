namespace QuareFen.MSConnect.Data;

/// <summary>
/// A subscription of the account that needs the user's attention.
/// </summary>
public class SubscriptionData
{
}

public class ExpiringSubscriptionData : SubscriptionData
{
}

public class ExpiredSubscriptionData : SubscriptionData
{
}

public class FullSlotsSubscriptionData : SubscriptionData
{
}
