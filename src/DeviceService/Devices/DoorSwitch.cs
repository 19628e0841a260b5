/*
 * Picks the door switch implementation named in configuration. A missing setting yields the mock,
 * and the sensor-board variant wraps the device service's sensor board. An unrecognized value, or
 * any exception while building the device, also yields the mock and logs a device alert, so the
 * caller always gets a non-null switch.
 */
using ConfigurationService;
using System;

namespace DeviceService.Devices
{
    public static class DoorSwitch
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string serviceName = "DoorSwitch";

        public static iDoorSwitch Factory(iConfigurationService configurationService, iDeviceService deviceService)
        {
            iDoorSwitch device = null;

            // Read as a raw string only for the log and alert messages; the switch below reads the
            // same setting again as an enum, defaulting to mock.
            string doorswitch = configurationService.GetValue(SettingNames.DEVICES_DOORSWITCH);

            logger.Info($"DoorSwitch loading config, selecting device {doorswitch}");

            try
            {
                switch (configurationService.GetValue(SettingNames.DEVICES_DOORSWITCH, doorSwitchTypes.mock))
                {
                    case doorSwitchTypes.mock:
                        {
                            device = new MockDoorSwitch();
                        }
                        break;
                    case doorSwitchTypes.ve1015234:
                        {
                            // The sensor board is fetched as iSensorBoard and cast to VE1015234;
                            // if the cast or lookup throws, the catch below supplies the mock.
                            device = new VE1015234DoorSwitch((VE1015234)deviceService.GetDevice<iSensorBoard>());
                        }
                        break;
                    default:
                        {
                            device = new MockDoorSwitch();
                            // The mock is still returned, so a configuration typo leaves the
                            // system running with an inert switch and an alert in the log.
                            logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"DoorSwitch ConfigFailure - Configuration unrecognized {doorswitch}") );
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                device = new MockDoorSwitch();
                logger.Error(e, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"DoorSwitch Failed - Failed to initialize {doorswitch}"));
            }

            return device;
        }
    }
}
