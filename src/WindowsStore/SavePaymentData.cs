/*
 * Pairs a save-payment result with the Payment it concerns; both are set once in the constructor
 * and are read-only.
 */
using OfficeSuite.MSConnect.Data.SavePayment;

namespace MiraLor.WindowsStore
{
    public class SavePaymentData
    {
        public SavePaymentData(SavePaymentResult savePaymentResult, Payment payment)
        {
            SavePaymentResult = savePaymentResult;
            Payment = payment;
        }

        public SavePaymentResult SavePaymentResult { get; }
        public Payment Payment { get; }
    }
}
