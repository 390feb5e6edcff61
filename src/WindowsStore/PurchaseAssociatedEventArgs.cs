/*
 * Event data holding one read-only flag, set at construction, about a purchase not associated with
 * an account.
 */
using System;

namespace MiraLor.WindowsStore
{
    public class PurchaseAssociatedEventArgs : EventArgs
    {
        public PurchaseAssociatedEventArgs(bool hasNotAccountAssociatedPurchase)
        {
            HasNotAssociatedToAccountPurchase = hasNotAccountAssociatedPurchase;
        }

        public bool HasNotAssociatedToAccountPurchase { get; }
    }
}
