/*
 * Carries an accepted bill's document type and whole-number denomination to BillInserted
 * listeners.
 */
using System;

namespace DeviceService.Devices
{
    public class BillValidatorEventArgs : EventArgs
    {
        public string DocumentType { get; set; }
        public int Denomination { get; set; }
    }
}
