/*
 * Plain settings object holding one in-app purchase record: its status, expiry, plan, storage
 * figures and two lists of Feature entries. It has no logic, so callers must set every property
 * after construction.
 */
using System;
using System.Collections.Generic;

namespace MiraLor.Settings.UWP
{
    public class PurchaseInfoSettings
    {
        public string InAppId
        {
            get;
            set;
        }

        public QuareFen.MSConnect.Data.PurchaseInfoStatus Status
        {
            get;
            set;
        }
        public DateTime Expires
        {
            get;
            set;
        }
        public string PlanName
        {
            get;
            set;
        }
        public long StorageSize
        {
            get;
            set;
        }
        public int StorageTier
        {
            get;
            set;
        }
        public string StorageTitle
        {
            get;
            set;
        }
        public List<Feature> Features
        {
            get;
            set;
        }
        public List<Feature> Available
        {
            get;
            set;
        }

        /// <summary>
        /// The empty constructor leaves both lists null and Expires at DateTime.MinValue, so
        /// readers must check them before use.
        /// </summary>
        public PurchaseInfoSettings()
        {
        }
    }
}
