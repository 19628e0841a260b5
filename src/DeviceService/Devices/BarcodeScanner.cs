/*
 * Chooses the barcode scanner implementation from configuration. The setting is read once as raw
 * text for logging and again as a barcodeScannerTypes value defaulting to None. Each listed type
 * gets its concrete class, while None, an unlisted value or a constructor exception all yield
 * MockBarcodeScanner; the last two also create a device service alert, whose result is logged. The
 * caller therefore always receives a non-null scanner.
 */
using ConfigurationService;
using DeviceService.Helpers;
using NLog;
using System;
using System.Collections.Concurrent;

namespace DeviceService.Devices
{
    public static class BarcodeScanner
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string serviceName = "BarcodeScanner";


        public static iBarcodeScanner Factory(iConfigurationService configurationService, iDeviceService deviceService)
        {
            iBarcodeScanner device = null;

            var config = configurationService.GetValue(SettingNames.DEVICES_BARCODESCANNER);
            logger.Info($"BarcodeScannerService loading config, selecting device {config}");

            try
            {
                switch (configurationService.GetValue(SettingNames.DEVICES_BARCODESCANNER, barcodeScannerTypes.None))
                {
                    case barcodeScannerTypes.Newland_FM430:
                        device = new NewlandFM430();
                        break;
                    case barcodeScannerTypes.Motorola:
                        device = new Motorola();
                        break;
                    case barcodeScannerTypes.Jadak_JE223:
                        device = new JadakJE223();
                        break;
                    case barcodeScannerTypes.None:
                        device = new MockBarcodeScanner();
                        break;
                    default:
                        device = new MockBarcodeScanner();
                        // Unlike None, an unlisted value is treated as a misconfiguration and
                        // reported with the raw setting text.
                        logger.Error(deviceService.CreateDeviceServiceAlert(nameof(IDevicesDeviceAlerts.DeviceAlert), $"{serviceName} ConfigFailure - Configuration unrecognized {config}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any constructor failure falls back to the mock instead of propagating.
                device = new MockBarcodeScanner();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert(nameof(IDevicesDeviceAlerts.DeviceAlert), $"{serviceName} Failure - Failed to initialize"));
            }

            return device;
        }
    }
}
