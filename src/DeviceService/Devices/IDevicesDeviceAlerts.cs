/*
 * One alert subject, DeviceAlert, which the camera test expects for a missing webcam.
 */
namespace DeviceService.Devices
{
    public enum IDevicesDeviceAlerts
    {
        DeviceAlert
    }
}
