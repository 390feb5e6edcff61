/*
 * Result holders for Windows Store license checks. AppLicenseCheckResult records whether an app
 * license was found, together with the StoreAppLicense and an in-app id. LicenseCheckResult pairs
 * that with the subscription licenses, and HandleLicenseResult pairs a PurchaseInfoModel with a
 * RefreshStatus. All properties are get-only and set once in the constructor, with no null checks.
 */
using QuareFen.MSConnect.Data;
using System.Collections.Generic;
using Windows.Services.Store;

namespace MiraLor.WindowsStore
{
    public class AppLicenseCheckResult
    {
        #region Constructor

        public AppLicenseCheckResult(bool hasAppLicense, StoreAppLicense storeAppLicense, string inAppId)
        {
            this.HasAppLicense = hasAppLicense;
            this.StoreAppLicense = storeAppLicense;
            this.InAppId = inAppId;
        }

        #endregion

        #region Properties

        public bool HasAppLicense { get; }

        public StoreAppLicense StoreAppLicense { get; }
        public string InAppId { get; }

        #endregion
    }

    internal class HandleLicenseResult
    {
        #region Constructor

        public HandleLicenseResult(PurchaseInfoModel purchase, RefreshStatus status)
        {
            this.Purchase = purchase;
            this.RefreshStatus = status;
        }

        #endregion
        #region Properties
        public PurchaseInfoModel Purchase { get; }
        public RefreshStatus RefreshStatus { get; }
        #endregion
    }

    public class LicenseCheckResult
    {
        #region Constructor

        public LicenseCheckResult(AppLicenseCheckResult appLicenseCheckResult, IEnumerable<StoreLicense> subsciptionLicenses)
        {
            this.AppLicenseCheckResult = appLicenseCheckResult;
            this.SubsciptionLicenses = subsciptionLicenses;
        }

        #endregion

        #region Poperties

        public AppLicenseCheckResult AppLicenseCheckResult { get; }

        /// <summary>
        /// Holds the caller's sequence reference without copying it, so a lazily evaluated
        /// enumerable runs again each time it is enumerated.
        /// </summary>
        public IEnumerable<StoreLicense> SubsciptionLicenses { get; }

        #endregion
    }
}
