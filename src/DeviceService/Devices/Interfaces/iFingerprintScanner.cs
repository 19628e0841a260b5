/*
 * A fingerprint device that raises FingerprintScanned with each FingerprintData it captures.
 */
using System;

namespace DeviceService.Devices
{
    public interface iFingerprintScanner : iDevice
    {
        event EventHandler<FingerprintData> FingerprintScanned;
    }
}
