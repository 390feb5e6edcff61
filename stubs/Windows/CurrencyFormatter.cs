// Stand-in for Windows.Globalization.NumberFormatting.CurrencyFormatter, which needs Windows: hands on
// to .NET's globalization, with the number format of the region's culture and the currency's symbol.
using System.Globalization;

namespace Windows.Globalization.NumberFormatting;

public sealed class CurrencyFormatter
{
    private readonly NumberFormatInfo format;

    public CurrencyFormatter(string currencyCode)
        : this(currencyCode, CultureInfo.CurrentCulture)
    {
    }

    public CurrencyFormatter(string currencyCode, IEnumerable<string> languages, string geographicRegion)
        : this(currencyCode, CultureOf(languages.FirstOrDefault(), geographicRegion))
    {
    }

    private CurrencyFormatter(string currencyCode, CultureInfo culture)
    {
        format = (NumberFormatInfo)culture.NumberFormat.Clone();
        format.CurrencySymbol = SymbolOf(currencyCode) ?? currencyCode;
    }

    /// <summary>Null unless the text is a price written in this format.</summary>
    public double? ParseDouble(string text)
    {
        if (text == null || !double.TryParse(text, NumberStyles.Currency, format, out var value))
        {
            return null;
        }

        // The thousands separator is not checked by the parser, so the text must read back the same.
        return Same(FormatDouble(value), text) ? value : null;
    }

    public string FormatDouble(double value) => value.ToString("C", format);

    private static bool Same(string a, string b) => Normalize(a) == Normalize(b);

    private static string Normalize(string text) => text.Replace('\u00A0', ' ').Replace('\u202F', ' ').Trim();

    private static CultureInfo CultureOf(string language, string region)
    {
        var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Where(c => c.Name.EndsWith("-" + region, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return cultures.FirstOrDefault(c => string.Equals(c.TwoLetterISOLanguageName, language, StringComparison.OrdinalIgnoreCase))
            ?? cultures.FirstOrDefault()
            ?? CultureInfo.InvariantCulture;
    }

    private static string SymbolOf(string currencyCode)
    {
        var regions = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Select(c => new RegionInfo(c.Name))
            .Where(r => r.ISOCurrencySymbol == currencyCode)
            .ToList();
        // The currency's own country (USD: US) first, since other countries may write it otherwise.
        var region = regions.FirstOrDefault(r => currencyCode.StartsWith(r.TwoLetterISORegionName)) ?? regions.FirstOrDefault();
        return region?.CurrencySymbol;
    }
}
