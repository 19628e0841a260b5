/*
 * Picks the fingerprint scanner implementation named in configuration. A missing setting yields
 * the mock, and the DP4500 type builds the real reader, which throws when no hardware is attached.
 * Unrecognized values and any construction failure fall back to the mock and log a device alert,
 * so a non-null scanner is always returned.
 */
using ConfigurationService;
using System;

namespace DeviceService.Devices
{
    public static class FingerprintScanner
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string serviceName = "FingerprintScanner";

        public static iFingerprintScanner Factory(iConfigurationService configurationService, iDeviceService deviceService)
        {
            iFingerprintScanner device = null;

            // The raw string is used only in log and alert text; the switch reads the same setting
            // again as an enum, defaulting to mock.
            string fingerprintscanner = configurationService.GetValue(SettingNames.DEVICES_FINGERPRINTSCANNER);

            logger.Info($"FingerprintScanner loading config, selecting device {fingerprintscanner}");

            try
            {
                switch (configurationService.GetValue(SettingNames.DEVICES_FINGERPRINTSCANNER, fingerprintScannerTypes.mock))
                {
                    case fingerprintScannerTypes.mock:
                        {
                            device = new MockFingerprintScanner();
                        }
                        break;
                    case fingerprintScannerTypes.dp4500:
                        {
                            // The DP4500 constructor throws when no reader is attached; that lands
                            // in the catch below.
                            device = new DP4500(configurationService);
                        }
                        break;
                    default:
                        {
                            device = new MockFingerprintScanner();
                            logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"FingerprintScanner ConfigFailure - Configuration unrecognized {fingerprintscanner}"));
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                device = new MockFingerprintScanner();
                // The exception is logged with the alert, and the mock keeps the caller working
                // without a scanner.
                logger.Error(e, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"FingerprintScanner Failure - Failed to initialize {fingerprintscanner}"));
            }

            return device;
        }
    }
}
