/*
 * Reads trial, billing and price details from a product's SKUs. Trial, trial-unit, is-trial and
 * billing helpers use the first SKU. Price helpers use the last SKU, and IsSubscription checks
 * whether any SKU is a subscription. First and Last throw InvalidOperationException when Skus is
 * empty. TryGetBillingPeriod alone tolerates a null product, null Skus or no SKUs, and returns
 * false for them.
 */
using System;
using System.Linq;
using Windows.Services.Store;

namespace MiraLor.WindowsStore
{
    public static class StoreProductExtensions
    {
        public static uint GetTrialPeriod(this StoreProduct product)
        {
            return product.Skus.First().GetTrialPeriod();
        }
        public static StoreDurationUnit GetTrialPeriodUnit(this StoreProduct product)
        {
            return product.Skus.First().GetTrialPeriodUnit();
        }

        public static bool TryGetBillingPeriod(this StoreProduct product, out StoreDurationUnit durationUnit)
        {
            var sku = product?.Skus?.FirstOrDefault();

            if (sku != null)
            {
                return sku.TryGetBillingPeriodUnit(out durationUnit);
            }

            durationUnit = default;
            return false;
        }

        public static bool IsTrial(this StoreProduct product)
        {
            return product.Skus.First().HasTrial();
        }

        /// <summary>
        /// Weeks count as 7 days and months as a flat 30, so a 2-month trial gives 60. Any other
        /// unit throws.
        /// </summary>
        public static uint GetTrialPeriodInDays(this StoreProduct product)
        {
            StoreSubscriptionInfo info = product.Skus.First().SubscriptionInfo;
            if (info.TrialPeriodUnit == StoreDurationUnit.Week)
            {
                return info.TrialPeriod * 7;
            }
            if (info.TrialPeriodUnit == StoreDurationUnit.Day)
            {
                return info.TrialPeriod;
            }
            if (info.TrialPeriodUnit == StoreDurationUnit.Month)
            {
                return info.TrialPeriod * 30;
            }
            throw new ArgumentException("Invalid duration unit");
        }

        public static string GetPricePerMonth(this StoreProduct product)
        {
            StoreSku sku = product.Skus.Last();
            StorePrice price = sku.Price;
            var priceFormater = new PriceFormater(price.CurrencyCode);

            // Parses FormattedPrice, while PaymentCreator and StorePriceExtensions parse
            // FormattedBasePrice.
            if (priceFormater.TryParse(price.FormattedPrice, out double parsedPrice))
            {
                uint numberOfMonths = GetNumberOfMonths(sku.SubscriptionInfo);
                // The price is truncated to cents, not rounded, and the decimal cast keeps Floor
                // exact. For example, 59.99 over 12 months is 4.99916…, times 100 is 499.916…,
                // floored to 499, giving 4.99.
                double priceForOneMonth = (double)(Math.Floor((decimal)parsedPrice / numberOfMonths * 100) / 100);
                return priceFormater.FormatDouble(priceForOneMonth);
            }

            // Thrown only when the price text cannot be parsed; GetNumberOfMonths throws
            // separately for other billing units.
            throw new ArgumentException("Cannot get price per month");
        }

        public static bool IsSubscription(this StoreProduct storeProduct)
        {
            return storeProduct.Skus.Any(sku => sku.IsSubscription);
        }

        public static StorePrice GetPaidPrice(this StoreProduct storeProduct)
        {
            // Uses the last SKU, the same one GetPricePerMonth reads.
            return storeProduct.Skus.Last().Price;
        }

        static uint GetNumberOfMonths(StoreSubscriptionInfo subscriptionInfo)
        {
            // Only monthly and yearly billing are accepted; 2 years gives 24 months.
            if (subscriptionInfo.BillingPeriodUnit == StoreDurationUnit.Month)
            {
                return subscriptionInfo.BillingPeriod;
            }

            if (subscriptionInfo.BillingPeriodUnit == StoreDurationUnit.Year)
            {
                return subscriptionInfo.BillingPeriod * 12;
            }
            throw new ArgumentException("Invalid duration unit");
        }
    }
}
