/*
 * Holds a list of devices, relays each device's alerts through one service-level event, and starts
 * or stops all of them together. It also searches Windows PnP entities through WMI and attaches
 * the COM port named in each match's caption. The scanner constructors use that search to find
 * their serial ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceService
{
    public class DeviceService : iDeviceService
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private List<iDevice> devices;

        public event EventHandler<DeviceAlertArgs> DeviceServiceAlert;
        

        public DeviceService()
        {
            devices = new List<iDevice>();
        }

        public void AddDevice(iDevice device)
        {
            devices.Add(device);
            // Subscribing here is what forwards the device's alerts; RemoveAll undoes it.
            device.DeviceAlert += DeviceService_DeviceAlert;
        }

        public T GetDevice<T>() where T : iDevice
        {
            // Returns the first registered device assignable to T, in insertion order, or null for
            // a reference type T when none matches.
            return (T)devices.Where(x => x is T).FirstOrDefault();
        }

        public void StartAll()
        {
            devices.ForEach(x => x.Start());
        }

        public void DeviceService_DeviceAlert(object sender, DeviceAlertArgs alert)
        {
            DeviceServiceAlert?.Invoke(sender, alert);
        }

        public void StopAll()
        {
            devices.ForEach(x => x.Stop());
        }

        public void RemoveAll()
        {
            // Handlers are removed before clearing so removed devices no longer raise alerts
            // through this service; the devices are not stopped here.
            devices.ForEach(x => x.DeviceAlert -= DeviceService_DeviceAlert);
            devices.Clear();
        }

        public static List<Dictionary<string, object>> FindPnPDevice(string name, string searchValue)
        {
            List<Dictionary<string, object>> pnpDevices = new List<Dictionary<string, object>>();

            try
            {
                using (var usbDevices = new System.Management.ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity"))
                {
                    logger.Info("Attempting to query Win32_PnPEntity for " + name + " = " + searchValue);

                    // Matches by case-sensitive substring on the text of the named property;
                    // entities that lack the property are skipped.
                    pnpDevices = usbDevices.Get().Cast<System.Management.ManagementObject>().Where(p => p.GetPropertyValue(name)?.ToString().Contains(searchValue) == true).ToList().Select(p =>
                    {
                        var deviceInfo = p.Properties.Cast<System.Management.PropertyData>().ToDictionary(x => x.Name, x => x.Value);

                        // Takes the first COM number in the caption, ignoring case: a caption of
                        // "USB Serial Device (COM3)" gives "COM3". No match leaves Port empty.
                        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(deviceInfo["Caption"]?.ToString() ?? string.Empty, @"COM(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                        string port = string.Empty;
                        if (match.Success)
                        {
                            port = match.Value;
                        }
                        else
                        {
                            logger.Warn("Unable to locate COM Port for located UPnP Device Name:" + name + " SearchValue:" + searchValue);
                        }

                        deviceInfo.Add("Port", port);
                        return deviceInfo;
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                // On any failure the empty list is returned, because pnpDevices is only assigned
                // after the whole query completes.
                logger.Error(ex, "An unhandled exception has occurred while trying to find USB PnP devices");
            }

            return pnpDevices;
        }

        public string CreateDeviceServiceAlert(string subject, string body = "")
        {
            // Raises the event with the service itself as sender and returns the subject
            // unchanged.
            DeviceServiceAlert?.Invoke(this, new DeviceAlertArgs(subject, body));

            return subject;
        }
    }
}
