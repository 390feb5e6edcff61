/*
 * The units a billing period can be counted in: days, months or years.
 */
namespace QuareFen.Constants.Monetization;

public enum BillingPeriodUnit
{
    Day,
    Month,
    Year
}
