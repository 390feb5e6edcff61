/*
 * Reads a store price's formatted base price as a double, using only its currency code to parse
 * it. The result is 0 when parsing fails, which looks the same as a zero price.
 */
using Windows.Services.Store;

namespace MiraLor.WindowsStore
{
    public static class StorePriceExtensions
    {
        public static double ParseDouble(this StorePrice storePrice)
        {
            var priceFormatter = new PriceFormater(storePrice.CurrencyCode);

            if (priceFormatter.TryParse(storePrice.FormattedBasePrice, out double basePrice))
            {
                return basePrice;
            }

            return 0;
        }
    }
}
