/*
 * Finds a device by its type; CreateDeviceServiceAlert takes a subject and an optional body and
 * returns a string.
 */
namespace DeviceService
{
    public interface iDeviceService
    {
        T GetDevice<T>() where T : iDevice;

        string CreateDeviceServiceAlert(string subject, string body = "");
    }
}
