namespace QuareFen.MSConnect.Features;

/// <summary>
/// The features this product asks the account service about.
/// </summary>
public interface IProductRelevantFeatures
{
    IEnumerable<string> Features { get; }
}
