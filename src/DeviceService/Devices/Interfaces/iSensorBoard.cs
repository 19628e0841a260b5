/*
 * Marker interface that adds no members to iDevice, so board classes can be typed as sensor
 * boards.
 */
namespace DeviceService.Devices
{
    public interface iSensorBoard : iDevice
    {
    }
}
