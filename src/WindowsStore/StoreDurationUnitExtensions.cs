/*
 * Maps a store duration unit to a billing period unit. Month and Year map directly, and every
 * other unit, including Week and Minute, becomes Day.
 */
using QuareFen.Constants.Monetization;
using Windows.Services.Store;

namespace MiraLor.WindowsStore
{
    public static class StoreDurationUnitExtensions
    {
        public static BillingPeriodUnit ToBillingPeriodUnit(this StoreDurationUnit storeDurationUnit)
        {
            switch (storeDurationUnit)
            {
                case StoreDurationUnit.Month:
                    return BillingPeriodUnit.Month;

                case StoreDurationUnit.Year:
                    return BillingPeriodUnit.Year;

                default:
                    return BillingPeriodUnit.Day;
            }
        }
    }
}
