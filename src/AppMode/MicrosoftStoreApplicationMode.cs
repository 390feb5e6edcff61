/*
 * Keeps two candidate purchases, one set through the UpdateBrivoViaPurchase override and one
 * passed in through UpdateStorePurchase, and applies one of them through UpdatePurchaseCore.
 * Either update stores its own value and then picks again from both fields, so the value last set
 * on the other side still counts. GetPurchaseToUse decides the pick, and nothing is applied when
 * neither field holds a purchase.
 */
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect.Data;
using QuareFen.Monetization.Premium;
using QuareFen.Monetization.Purchases;
using MiraLor.Controls.Dialogs.Trial.TrialConfigProvider;
using MiraLor.TagManager.Providers;
using MiraLor.TagManager.Providers.Save;
using MiraLor.TagManager.Providers.ViewMode;
using System.Collections.Generic;

namespace MiraLor.AppMode
{
    public class MicrosoftStoreApplicationMode : ApplicationMode, IStorePurchaseUpdater
    {
        #region Fields

        private IPurchaseInfo brivoViaPurchase;
        private IPurchaseInfo storePurchase;

        #endregion

        #region Constructors

        public MicrosoftStoreApplicationMode(IPurchaseVerifier purchaseVerifier,
            IDateTimeProvider dateTimeProvider,
            IApplicationModeSettings appModeSettings,
            IViewModeConfigurationProvider viewModeProvider,
            ISaveConfigurationProvider saveProvider,
            ITrialConfigurationProvider trialConfigProvider,
            IUpsellPolicyProvider upsellPolicyProvider,
            ITagManagerSetup tagManagerSetup,
            IDispatcher uiDispatcher) :
            base(purchaseVerifier, dateTimeProvider, appModeSettings, viewModeProvider, saveProvider, trialConfigProvider, upsellPolicyProvider,
                tagManagerSetup, uiDispatcher)
        {
        }

        #endregion

        #region IStorePurchaseUpdater

        public void UpdateStorePurchase(IPurchaseInfo purchase, bool isUserLogged)
        {
            storePurchase = purchase;
            // Store-side updates carry no subscriptions and pass false for updateSettings, unlike
            // updates arriving through the override.
            UpdateFromSelectedPurchase(isUserLogged, null, false);
        }
        #endregion

        #region Overridden

        protected override void UpdateBrivoViaPurchase(IPurchaseInfo purchaseInfo, bool isUserLogged, IEnumerable<SubscriptionData> subscriptions,
            bool updateSettings)
        {
            brivoViaPurchase = purchaseInfo;
            UpdateFromSelectedPurchase(isUserLogged, subscriptions, updateSettings);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Choice order: a premium msPurchase wins first. A store purchase wins if it is premium or
        /// if msPurchase is null. Otherwise msPurchase is returned, even when it is not premium.
        /// For example, with a non-premium msPurchase and a premium storePurchase the result is
        /// storePurchase. With both non-premium the result is msPurchase. With msPurchase null and
        /// a non-premium storePurchase the result is storePurchase. With both null the result is
        /// null.
        /// </summary>
        protected virtual IPurchaseInfo GetPurchaseToUse(IPurchaseInfo msPurchase, IPurchaseInfo storePurchase)
        {
            if (msPurchase != null && PurchaseVerifier.IsPremium(msPurchase))
            {
                return msPurchase;
            }

            if (storePurchase != null)
            {
                if (PurchaseVerifier.IsPremium(storePurchase) || msPurchase == null)
                {
                    return storePurchase;
                }
            }

            return msPurchase;
        }

        private void UpdateFromSelectedPurchase(bool isUserLogged, IEnumerable<SubscriptionData> subscriptions, bool updateSettings)
        {
            IPurchaseInfo purchase = GetPurchaseToUse(brivoViaPurchase, storePurchase);

            // When neither purchase has been set yet, the update does nothing and the earlier
            // applied state is kept.
            if (purchase == null)
            {
                return;
            }

            UpdatePurchaseCore(purchase, isUserLogged, subscriptions, updateSettings);
        }

        #endregion
    }
}
