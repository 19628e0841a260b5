/*
 * Chooses the bill validator from configuration: None gives MockBillValidator and MEIUnison gives
 * AE281U5M, which receives the configuration service so it can find its serial port. Unlisted
 * values and constructor exceptions also fall back to MockBillValidator and log a device service
 * alert, so the result is never null. AE281U5M throws when it finds no port, which lands in the
 * catch path.
 */
using System;
using System.ServiceModel;
using ConfigurationService;
using NLog;

namespace DeviceService.Devices
{
    public static class BillValidator
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private const string serviceName = "BillValidator";

        public static iBillValidator Factory(iConfigurationService configurationService, iDeviceService deviceService)
        {
            iBillValidator device = null;

            var config = configurationService.GetValue(SettingNames.DEVICES_BILLVALIDATORREADER);
            logger.Info($"BillValidator loading config, selecting device {config}");

            try
            {
                switch (configurationService.GetValue(SettingNames.DEVICES_BILLVALIDATORREADER, billValidatorTypes.None))
                {
                    case billValidatorTypes.None:
                        device = new MockBillValidator();
                        break;
                    case billValidatorTypes.MEIUnison:
                        // The constructor only resolves the port and wires handlers; the device is
                        // opened later through Start.
                        device = new AE281U5M(configurationService);
                        break;
                    default:
                        device = new Devices.MockBillValidator();
                        logger.Error(deviceService.CreateDeviceServiceAlert(nameof(IDevicesDeviceAlerts.DeviceAlert), $"{serviceName} ConfigFailure - Configuration unrecognized {config}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                device = new Devices.MockBillValidator();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert(nameof(IDevicesDeviceAlerts.DeviceAlert), $"{serviceName} Failure - Failed to initialize"));
            }

            return device;
        }
    }
}
