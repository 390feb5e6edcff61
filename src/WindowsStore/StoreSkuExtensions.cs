/*
 * Wraps SubscriptionInfo reads on a store SKU behind an IsSubscription check. Non-subscription
 * SKUs get fixed fallbacks instead: false, a trial period of 0, Day as the unit, or false with a
 * default unit.
 */
using Windows.Services.Store;

namespace MiraLor.WindowsStore
{
    public static class StoreSkuExtensions
    {
        public static bool HasTrial(this StoreSku sku)
        {
            // The && short-circuits, so SubscriptionInfo is never read for a non-subscription SKU.
            return sku.IsSubscription && sku.SubscriptionInfo.HasTrialPeriod;
        }

        public static uint GetTrialPeriod(this StoreSku sku)
        {
            if (!sku.IsSubscription)
            {
                return 0;
            }
            return sku.SubscriptionInfo.TrialPeriod;
        }

        public static StoreDurationUnit GetTrialPeriodUnit(this StoreSku sku)
        {
            if (!sku.IsSubscription)
            {
                // Day is returned as a placeholder unit, paired with the 0 period that
                // GetTrialPeriod gives for the same SKU.
                return StoreDurationUnit.Day;
            }
            return sku.SubscriptionInfo.TrialPeriodUnit;
        }

        public static bool TryGetBillingPeriodUnit(this StoreSku sku, out StoreDurationUnit durationUnit)
        {
            if (sku.IsSubscription)
            {
                durationUnit = sku.SubscriptionInfo.BillingPeriodUnit;
                return true;
            }

            // Callers must check the return value, since default is a real StoreDurationUnit
            // value.
            durationUnit = default;
            return false;
        }
    }
}
