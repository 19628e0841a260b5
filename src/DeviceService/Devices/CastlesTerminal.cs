/*
 * Chooses the card terminal implementation from configuration. None maps to MockCastlesTerminal,
 * and UPT1000 also needs its COM port setting: a missing or empty port yields the mock plus an
 * alert. A port not present on the machine makes the UPT1000 constructor throw, and the catch
 * turns that into the mock plus a failure alert. Unlisted settings also fall back to the mock, so
 * a non-null terminal is always returned.
 */
using ConfigurationService;
using NLog;
using System;
using System.ServiceModel;

namespace DeviceService.Devices
{
    public static class CastlesTerminal
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private const string serviceName = "CastlesTerminal";

        public static iCastlesTerminal Factory(iConfigurationService configurationService, iDeviceService deviceService)
        {
            iCastlesTerminal device = null;

            var config = configurationService.GetValue(SettingNames.DEVICES_CASTLESTERMINAL);
            logger.Info($"CastlesTerminal loading config, selecting device {config}");

            try
            {
                switch (configurationService.GetValue(SettingNames.DEVICES_CASTLESTERMINAL, castlesTerminalTypes.None))
                {
                    case castlesTerminalTypes.None:
                        device = new MockCastlesTerminal();
                        break;
                    case castlesTerminalTypes.UPT1000:
                        // Read only in this branch; the port string is handed to UPT1000 as given.
                        var port = configurationService.GetValue(SettingNames.DEVICES_UPT1000PORT);
                        if (!string.IsNullOrEmpty(port))
                        {
                            device = new UPT1000(port);

                        }
                        else
                        {
                            device = new MockCastlesTerminal();
                            logger.Error(deviceService.CreateDeviceServiceAlert(nameof(IDevicesDeviceAlerts.DeviceAlert), $"{serviceName} ConfigFailure - Missing COM Port {config}"));
                        }
                        break;
                    default:
                        device = new MockCastlesTerminal();
                        logger.Error(deviceService.CreateDeviceServiceAlert(nameof(IDevicesDeviceAlerts.DeviceAlert), $"{serviceName} ConfigFailure - Configuration unrecognized {config}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                device = new MockCastlesTerminal();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert(nameof(IDevicesDeviceAlerts.DeviceAlert), $"{serviceName} Failure - Failed to initialize  {config}"));
            }

            return device;
        }
    }
}
