/*
 * Stands in for a bill validator: acceptance calls do nothing, and OnBillInserted raises
 * BillInserted directly, by default as a "Bill" of denomination 1.
 */
using ConfigurationService;
using System;

namespace DeviceService.Devices
{
    public class MockBillValidator : DeviceAbstract, iBillValidator
    {
		public event EventHandler<BillValidatorEventArgs> BillInserted;

        public void OnBillInserted(string docType = "Bill", int denomination = 1)
        {
            BillInserted?.Invoke(this, new BillValidatorEventArgs() { DocumentType = docType, Denomination = denomination });
        }

        public void EnableAcceptance()
        {
            return;
        }

        public void DisableAcceptance()
        {
            return;
        }
    }
}
