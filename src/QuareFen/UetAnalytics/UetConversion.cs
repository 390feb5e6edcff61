/*
 * Builds the conversion record a UET tracker receives, turning a price given in micros into
 * currency units.
 */
namespace QuareFen.UetAnalytics;

/// <summary>
/// A purchase reported to UET (Microsoft Advertising's conversion tracking).
/// </summary>
public record UetConversion(bool IsSubscription, bool IsTrial, string Product, string InAppId, double Price, string Currency);

public interface IUetTracker
{
    void TrackConversion(UetConversion conversion);
}

public static class UetConversionFactory
{
    public static UetConversion Create(bool isSubscription, bool isTrial, string purchaseProduct, string inAppId, double priceMicros, string currencyCode)
    {
        // Micros are millionths, so 4990000 micros give a Price of 4.99.
        return new UetConversion(isSubscription, isTrial, purchaseProduct, inAppId, priceMicros / 1_000_000.0, currencyCode);
    }
}
