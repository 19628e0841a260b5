/*
 * A scanner raises BarcodeScanned with each code, and ScanBarcode lets a code be entered by hand.
 */
using System;

namespace DeviceService.Devices
{
    public interface iBarcodeScanner : iDevice
    {
        event EventHandler<string> BarcodeScanned;

        void ScanBarcode(string barcode);
    }
}
