/*
 * Holds the order fields parsed from a Store SKU's extended collection JSON, using the
 * CollectionDataJsonContext metadata.
 */
using System.Text.Json;

namespace MiraLor.WindowsStore.JsonData;

/// <summary>
/// The order fields of the Store's extended collection data.
/// </summary>
public class CollectionDataJson
{
    public string PurchasedCountry { get; set; }
    public string TransactionId { get; set; }
    public string OrderId { get; set; }
    public string OrderLineItemId { get; set; }
    public bool AutoRenew { get; set; }
    public string Status { get; set; }
    public string RecurrenceId { get; set; }
    /// <summary>
    /// Dates stay as the text written in the JSON, and callers parse them.
    /// </summary>
    public string StartDate { get; set; }
    public string EndDate { get; set; }
    public bool IsTrial { get; set; }
    public string OwnershipType { get; set; }

    public static CollectionDataJson Parse(string extendedJson)
    {
        // Throws JsonException on malformed text and returns null for the JSON literal null.
        return JsonSerializer.Deserialize(extendedJson, CollectionDataJsonContext.Default.CollectionDataJson);
    }
}
