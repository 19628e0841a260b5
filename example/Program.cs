/*
 * Each numbered argument becomes one Name=Value setting in a ConfigurationService, and both
 * services are passed to every device wrapper's Factory. A VE1015234 is registered directly before
 * any factory runs. The console handlers are attached to each wrapper before it is registered and
 * before StartAll is called. StopAll runs only after the input loop ends.
 */
using System;
using System.Linq;
using DeviceService.Devices;

namespace DeviceService.Example
{
    /// <summary>
    /// Builds the kiosk's devices from Name=Value settings, prints what they raise,
    /// and runs until standard input closes.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The split is at the first '=' only, so "A=b=c" gives A mapped to "b=c", and an
            // argument with no '=' maps to an empty string. A name given twice makes ToDictionary
            // throw.
            var settings = args.Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
            var configurationService = new ConfigurationService.ConfigurationService(settings);
            var deviceService = new DeviceService();
            deviceService.DeviceServiceAlert += (s, a) => Console.WriteLine($"DeviceServiceAlert: {a.Subject} {a.Body}");
            deviceService.AddDevice(new VE1015234());

            var barcodeScanner = BarcodeScanner.Factory(configurationService, deviceService);
            barcodeScanner.BarcodeScanned += (s, barcode) => Console.WriteLine($"BarcodeScanned: {barcode}");
            var doorSwitch = DoorSwitch.Factory(configurationService, deviceService);
            doorSwitch.DoorOpened += (s, e) => Console.WriteLine("DoorOpened");
            doorSwitch.DoorClosed += (s, e) => Console.WriteLine("DoorClosed");
            var fingerprintScanner = FingerprintScanner.Factory(configurationService, deviceService);
            fingerprintScanner.FingerprintScanned += (s, e) => Console.WriteLine("FingerprintScanned");
            var billValidator = BillValidator.Factory(configurationService, deviceService);
            billValidator.BillInserted += (s, e) => Console.WriteLine($"BillInserted: {e.DocumentType} {e.Denomination}");
            var camera = Camera.Factory(configurationService, deviceService);
            camera.FrameChanged += (s, frame) => Console.WriteLine($"FrameChanged: {frame.Width}x{frame.Height}");
            var castlesTerminal = CastlesTerminal.Factory(configurationService, deviceService);

            foreach (iDevice device in new iDevice[] { barcodeScanner, doorSwitch, fingerprintScanner, billValidator, camera, castlesTerminal })
            {
                Console.WriteLine($"Device: {device.GetType().Name}");
                deviceService.AddDevice(device);
            }

            deviceService.StartAll();

            // ReadLine returns null only at end of input, for example when a pipe closes. Lines
            // read are discarded, so typing does nothing but keep the program running.
            while (Console.ReadLine() != null)
            {
            }

            deviceService.StopAll();
        }
    }
}
