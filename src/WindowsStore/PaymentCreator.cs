/*
 * Builds a Payment record from a Windows Store purchase. Both public Create overloads call
 * CreateCore, which converts the SKU's acquired date and the given expiry to Unix milliseconds and
 * fills the payload from the SKU's extended collection JSON, the store price and the caller's
 * strings. It then adds the base price in micros when the formatted price parses, and copies
 * campaign fields parsed from the store campaign id. The second overload also writes trial and
 * billing periods as text such as "P1M" when subscription info is present. No state is kept
 * between calls; each call creates its own formatter and campaign parser.
 */
using QuareFen.Constants.Monetization;
using MiraLor.WindowsStore.Campaign;
using MiraLor.WindowsStore.JsonData;
using OfficeSuite.MSConnect.Data.SavePayment;
using System;
using Windows.Services.Store;

namespace MiraLor.WindowsStore
{
    public class PaymentCreator
    {
        /// <summary>
        /// Written to the Origin of every Payment built here; inside the object initializer the
        /// right-hand Origin resolves to this constant.
        /// </summary>
        const string Origin = "Windows-Store";

        public Payment Create(
            string productStoreId,
            string purchasedProduct,
            string inAppId,
            string customerStoreId,
            StoreSku acquiredSku,
            string storeCampaignId,
            DateTimeOffset validTo,
            StorePrice storePrice,
            string abTestGroup,
            string promotion,
            string goPremiumSource)
        {
            return CreateCore(
                productStoreId,
                purchasedProduct,
                inAppId,
                customerStoreId,
                acquiredSku,
                storeCampaignId,
                validTo,
                storePrice,
                abTestGroup,
                promotion,
                goPremiumSource
            );
        }

        public Payment Create(
            string productStoreId,
            string purchasedProduct,
            string inAppId,
            string customerStoreId,
            StoreSku acquiredSku,
            string storeCampaignId,
            DateTimeOffset validTo,
            StorePrice storePrice,
            StoreSubscriptionInfo subscriptionInfo,
            string abTestGroup,
            string promotion,
            string goPremiumSource)
        {
            Payment payment = CreateCore(
                productStoreId,
                purchasedProduct,
                inAppId,
                customerStoreId,
                acquiredSku,
                storeCampaignId,
                validTo,
                storePrice,
                abTestGroup,
                promotion,
                goPremiumSource
            );

            // With null subscription info, TrialPeriod and BillingPeriod stay as CreateCore left
            // them. FormatPeriod throws for any unit it does not map, so this overload then throws
            // instead of returning a payment.
            if (subscriptionInfo != null)
            {
                payment.Payload.TrialPeriod = FormatPeriod(
                    subscriptionInfo.TrialPeriod,
                    subscriptionInfo.TrialPeriodUnit
                );

                payment.Payload.BillingPeriod = FormatPeriod(
                    subscriptionInfo.BillingPeriod,
                    subscriptionInfo.BillingPeriodUnit
                );
            }

            return payment;
        }

        Payment CreateCore(
            string productStoreId,
            string purchasedProduct,
            string inAppId,
            string customerStoreId,
            StoreSku acquiredSku,
            string storeCampaignId,
            DateTimeOffset validTo,
            StorePrice storePrice,
            string abTestGroup,
            string promotion,
            string goPremiumSource)
        {
            // Milliseconds since the Unix epoch, so the offset of AcquiredDate is accounted for;
            // the same value fills both ValidFrom and PurchaseTime.
            long validFrom = acquiredSku
                .CollectionData
                .AcquiredDate
                .ToUnixTimeMilliseconds();

            long validToMs = validTo.ToUnixTimeMilliseconds();

            // Country, transaction, order, recurrence, trial and ownership fields all come from
            // this parsed JSON, not from the Windows.Services.Store objects.
            CollectionDataJson json = CollectionDataJson
                .Parse(acquiredSku.CollectionData.ExtendedJsonData);

            var payment = new Payment
            {
                Id = null,
                InAppItemId = inAppId,
                Origin = Origin,
                ValidFrom = validFrom,
                ValidTo = validToMs,
                Payload = new PaymentPayload
                {
                    ProductId = productStoreId,
                    SkuId = acquiredSku.StoreId,
                    MicrosoftStoreIdKey = customerStoreId,
                    PurchaseTime = validFrom,
                    CurrencyCode = storePrice.CurrencyCode,
                    CountryCode = json.PurchasedCountry,
                    TransactionId = json.TransactionId,
                    OrderId = json.OrderId,
                    OrderLineItemId = json.OrderLineItemId,
                    AutoRenew = json.AutoRenew,
                    Status = json.Status,
                    RecurrenceId = json.RecurrenceId,
                    StartDate = json.StartDate,
                    EndDate = json.EndDate,
                    IsTrial = json.IsTrial,
                    OwnershipType = json.OwnershipType,
                    PurchaseProduct = purchasedProduct,
                    ABTestGroup = abTestGroup,
                    PromotionName = promotion,
                    GoPremiumSource = goPremiumSource
                }
            };

            // The purchased country is passed on so TryParse can use that country's number
            // conventions when the default and home-region attempts both fail.
            var formatter = new PriceFormater(storePrice.CurrencyCode, json.PurchasedCountry);

            // On a failed parse PriceMicros is simply not assigned, and the payment is still
            // returned.
            if (formatter.TryParse(storePrice.FormattedBasePrice, out double basePrice))
            {
                payment.Payload.PriceMicros = ToMicros(basePrice);
            }

            // Runs last and only assigns Campaign, Referrer, MediaSource and Medium, so it does
            // not touch any field set above.
            ProcessInstallParameters(payment.Payload, storeCampaignId);

            return payment;
        }

        void ProcessInstallParameters(PaymentPayload payload, string installParams)
        {
            var parser = new StoreCampaignParamsParser();
            CampaignParameters campaignParameters = parser.Parse(installParams);

            payload.Campaign = campaignParameters.Campaign;
            payload.Referrer = campaignParameters.Referrer;
            payload.MediaSource = campaignParameters.MediaSource;
            payload.Medium = campaignParameters.Medium;
        }

        double ToMicros(double price)
        {
            // Plain double multiplication with no rounding, so 4.99 gives roughly 4990000 and may
            // carry a small binary fraction.
            return price * 1_000_000.0;
        }

        string FormatPeriod(uint period, StoreDurationUnit unit)
        {
            string unitCode = DurationUnitToString(unit);
            // The count comes first, then the unit code: 7 Day gives "P7D", 1 Year gives "P1Y", 30
            // Minute gives "P30Min".
            return $"P{period}{unitCode}";
        }

        string DurationUnitToString(StoreDurationUnit unit)
        {
            // Any unit not listed here throws ArgumentException.
            return unit switch
            {
                StoreDurationUnit.Minute => "Min",
                StoreDurationUnit.Hour => "H",
                StoreDurationUnit.Day => "D",
                StoreDurationUnit.Week => "W",
                StoreDurationUnit.Month => "M",
                StoreDurationUnit.Year => "Y",
                _ => throw new ArgumentException("Not supported StoreDurationUnit")
            };
        }
    }
}
