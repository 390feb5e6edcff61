namespace OfficeSuite.MSConnect.Data;

/// <summary>
/// A plan as the account service answers it: its status ("Active", or "None" where no plan is
/// defined), features ("yes" where enabled) until it expires, and storage.
/// </summary>
public class FeaturesResult
{
    public string Status { get; set; }
    public string PlanName { get; set; }
    public string PricingPlanName { get; set; }
    public DateTime Expires { get; set; }
    public Dictionary<string, string> Features { get; set; }
    public Dictionary<string, string> Available { get; set; }
    public long StorageSize { get; set; }
    public int StorageTier { get; set; }
    public string StorageTitle { get; set; }
}

public class ExtendedFeaturesResult
{
    public List<FeaturesResult> Plans { get; set; } = new();
}

public class AzureTokenPayload
{
    /// <summary>The audience the token is asked for.</summary>
    public string Resource { get; set; }
}

/// <summary>
/// A product activated through a sales channel.
/// </summary>
public class ChannelProductActivation
{
}
