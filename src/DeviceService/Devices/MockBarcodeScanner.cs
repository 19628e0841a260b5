/*
 * Lets a barcode be entered by hand: ScanBarcode raises BarcodeScanned for any non-empty text,
 * while null or empty input is only logged.
 */
using ConfigurationService;
using DeviceService.Helpers;
using NLog;
using System;
using System.Security.Cryptography;

namespace DeviceService.Devices
{
    public class MockBarcodeScanner : DeviceAbstract, iBarcodeScanner
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<string> BarcodeScanned;

        public void ScanBarcode(string barcode)
        {
            if (!string.IsNullOrEmpty(barcode))
            {
                logger.Info($"Manual Barcode Scan: {barcode}");

                BarcodeScanned?.Invoke(this, barcode);
            }
            else
            {
                logger.Info($"Error - Manual Barcode Scan - Empty UPC");
            }
        }
    }
}
