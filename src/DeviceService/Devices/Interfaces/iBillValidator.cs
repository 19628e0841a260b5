/*
 * A bill acceptor raises BillInserted for inserted bills and can be switched between accepting and
 * refusing them.
 */
using System;

namespace DeviceService.Devices
{
    public interface iBillValidator : iDevice
    {
        event EventHandler<BillValidatorEventArgs> BillInserted;

        void EnableAcceptance();

        void DisableAcceptance();
    }
}
