/*
 * A card reader raises CardRead with parsed CardData or CardReadError with a failure kind, and
 * reports its manufacturer and serial strings.
 */
using System;

namespace DeviceService.Devices
{
    public interface iCardReader : iDevice
    {
        event EventHandler<CardData> CardRead;
        event EventHandler<CardReadErrorTypes> CardReadError;

        string GetManufacturer();

        string GetSerialNumber();

        string GetMfgSerialNumber();
    }
}
