/*
 * Tests three things in the barcode scanner: taking ports from the WMI listing, reading codes
 * written to a serial port, and manual scans. The serial test writes a listing that names COM21
 * and opens a socat pair under that name. It then expects the scanner built from each setting to
 * find that port and read from it. Codes end at CR LF and may arrive in pieces.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DeviceService.Devices;
using Xunit;

namespace DeviceService.Tests
{
    public class BarcodeScannerTests
    {
        [Fact]
        public void FindPnPDeviceTakesThePortFromTheCaptionOfEachMatchingDevice()
        {
            // Two listed entities carry the searched id prefix and a third has another prefix; the
            // appended lines add one entity with a valueless DeviceID and one match with a
            // valueless Caption.
            Hardware.Listing(@"USB\VID_1EAB&PID_1D06\1|USB Serial Device (COM7)", @"USB\VID_1EAB&PID_1D06\2|Newland HID scanner", @"USB\VID_05E0&PID_1701\3|USB Serial Device (COM8)");
            // an entity with no DeviceID, and a match with no Caption
            File.AppendAllLines("Win32_PnPEntity.txt", new[] { "DeviceID\tCaption=USB Root Hub", "DeviceID=USB\\VID_1EAB&PID_1D06\\4\tCaption" });

            // Expected result: the three matches in listing order. A caption with no "(COMn)"
            // part, or a null caption, gives an empty Port.
            var found = DeviceService.FindPnPDevice("DeviceID", @"USB\VID_1EAB&PID_1D06");

            Assert.Equal(3, found.Count);
            Assert.Equal("COM7", found[0]["Port"]);
            Assert.Equal("USB Serial Device (COM7)", found[0]["Caption"]);
            Assert.Equal("", found[1]["Port"]);
            Assert.Equal("", found[2]["Port"]);
        }

        [Theory]
        [InlineData("Newland_FM430", @"USB\VID_1EAB&PID_1D06\1")]
        [InlineData("Motorola", @"USB\VID_05E0&PID_1701\1")]
        [InlineData("Jadak_JE223", @"USB\VID_0C2E&PID_096A\20571C03B2")]
        public void ScannerFromSettingsReadsTheCodeWrittenToItsPort(string setting, string deviceId)
        {
            // Disposing the pair at the end kills socat and deletes the COM21 links, so the next
            // test can reuse the name.
            using (var pair = new SerialPair("COM21"))
            {
                Hardware.Listing(deviceId + "|USB Serial Device (COM21)");
                var service = new DeviceService();
                var scanner = BarcodeScanner.Factory(Hardware.Settings("DEVICES_BARCODESCANNER=" + setting), service);
                var scans = new BlockingCollection<string>();
                scanner.BarcodeScanned += (s, code) => scans.Add(code);
                service.AddDevice(scanner);
                service.StopAll(); // never started: nothing to stop
                service.StartAll();

                // The code arrives in two writes 200 ms apart. The expected "0123456789" joins
                // them, so a partial code must be held until CR LF arrives.
                pair.Send("01234");
                Thread.Sleep(200);
                pair.Send("56789\r\n");
                Assert.True(scans.TryTake(out var code, 3000));
                Assert.Equal("0123456789", code);
                Assert.True(scanner.Status());

                // A code sent right after the first is expected to be dropped rather than delayed:
                // after the 800 ms pause, the next take yields 5555, not this code.
                pair.Send("9876543210\r\n");
                Assert.False(scans.TryTake(out code, 500));

                Thread.Sleep(800);
                pair.Send("5555\r\n");
                Assert.True(scans.TryTake(out code, 3000));
                Assert.Equal("5555", code);

                // Stopping is expected to close the port, so Status turns false.
                service.StopAll();
                Assert.False(scanner.Status());
            }
        }

        [Fact]
        public void ManualScanRaisesTheCodeAndRefusesAnEmptyOne()
        {
            var scanner = BarcodeScanner.Factory(Hardware.Settings(), new DeviceService());
            var scans = new List<string>();
            scanner.BarcodeScanned += (s, code) => scans.Add(code);

            // An empty code is expected to raise nothing, so only the second call's code is
            // recorded.
            scanner.ScanBarcode("");
            scanner.ScanBarcode("042100005264");

            Assert.Equal(new[] { "042100005264" }, scans);
        }
    }
}
