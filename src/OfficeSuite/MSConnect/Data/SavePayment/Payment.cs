/*
 * The payment record that IMSConnect.SavePayment sends to the account service. The top level holds
 * the in-app, the origin and the validity window. The Payload holds the store purchase and its
 * attribution: A/B group, promotion, source, campaign, referrer, media source and medium.
 */
namespace OfficeSuite.MSConnect.Data.SavePayment;

public class Payment
{
    public string Id { get; set; }
    public string InAppItemId { get; set; }
    public string Origin { get; set; }
    /// <summary>Unix milliseconds.</summary>
    public long ValidFrom { get; set; }
    public long ValidTo { get; set; }
    /// <summary>
    /// Store-side details travel here rather than at the top level.
    /// </summary>
    public PaymentPayload Payload { get; set; }
}

public class PaymentPayload
{
    public string ProductId { get; set; }
    public string SkuId { get; set; }
    public string MicrosoftStoreIdKey { get; set; }
    public long PurchaseTime { get; set; }
    public double PriceMicros { get; set; }
    public string CurrencyCode { get; set; }
    public string CountryCode { get; set; }
    public string TransactionId { get; set; }
    public string OrderId { get; set; }
    public string OrderLineItemId { get; set; }
    public bool AutoRenew { get; set; }
    public string Status { get; set; }
    public string RecurrenceId { get; set; }
    public string StartDate { get; set; }
    public string EndDate { get; set; }
    public bool IsTrial { get; set; }
    public string OwnershipType { get; set; }
    public string PurchaseProduct { get; set; }
    public string ABTestGroup { get; set; }
    public string PromotionName { get; set; }
    public string GoPremiumSource { get; set; }
    public string Campaign { get; set; }
    public string Referrer { get; set; }
    public string MediaSource { get; set; }
    public string Medium { get; set; }
    /// <summary>ISO 8601 periods, such as P7D.</summary>
    public string TrialPeriod { get; set; }
    public string BillingPeriod { get; set; }
}

/// <summary>
/// Returned by both SavePayment overloads, the signed-in one and the one for payments made with no
/// one signed in.
/// </summary>
public class SavePaymentResult
{
    /// <summary>"ok", "paymentAlreadyExistsForThisUser", "paymentAlreadyExistsForAnotherUser" or "invalidPayment".</summary>
    public string Status { get; set; }
}
