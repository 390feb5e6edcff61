/*
 * Parses a store's formatted price string into a double and formats doubles back into currency
 * text. TryParse tries CurrencyFormatter with three setups in order and stops at the first that
 * yields a value. The currency code and optional store country are fixed at construction.
 */
using Windows.Globalization.NumberFormatting;
using Windows.System.UserProfile;

namespace MiraLor.WindowsStore
{
    public class PriceFormater
    {
        readonly string priceCurrency;
        readonly string storeCountry;

        public PriceFormater(string priceCurrency) : this(priceCurrency, null)
        {
        }

        public PriceFormater(string priceCurrency, string storeCountry)
        {
            this.priceCurrency = priceCurrency;
            this.storeCountry = storeCountry;
        }

        public bool TryParse(string formatedPrice, out double price)
        {
            // Read on every call, even when the first parse succeeds.
            string userHomeRegion = GlobalizationPreferences.HomeGeographicRegion;
            // The first attempt uses CurrencyFormatter's default languages and region for the
            // given currency.
            double? result = new CurrencyFormatter(priceCurrency)
                .ParseDouble(formatedPrice);

            // The fallbacks run only when the default attempt returns null: first the user's home
            // region, then the store country.
            if (result == null)
            {
                // user's region
                result = new CurrencyFormatter(priceCurrency, new[] { userHomeRegion }, userHomeRegion)
                    .ParseDouble(formatedPrice);

                // try store country
                if (result == null && !string.IsNullOrWhiteSpace(storeCountry))
                {
                    // Skipped when the store country is null or blank, as it always is with the
                    // one-argument constructor.
                    result = new CurrencyFormatter(priceCurrency, new[] { storeCountry }, storeCountry)
                        .ParseDouble(formatedPrice);
                }
            }

            if (result != null)
            {
                price = result.Value;
                return true;
            }

            // A failed parse reports 0 together with false.
            price = 0;
            return false;
        }

        public string FormatDouble(double price)
        {
            var formatter = new CurrencyFormatter(priceCurrency);
            // rounding needed to get rid of numbers like 11.799999999999999
            var roundedPrice = System.Math.Round(price, 2, System.MidpointRounding.AwayFromZero);
            return formatter.FormatDouble(roundedPrice);
        }
    }
}
