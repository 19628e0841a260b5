/*
 * Tests the fingerprint scanner against the DPUruNet Reader class. A good capture is raised with
 * its image bytes in both Fid and Fmd, a poor capture is dropped, and Status follows whether the
 * reader is attached. The second test races Start against Stop up to a thousand times. It checks
 * that a scanner stopped before or during opening never delivers a capture.
 */
using System.Collections.Generic;
using System.Threading;
using DeviceService.Devices;
using DPUruNet;
using Xunit;

namespace DeviceService.Tests
{
    public class DP4500Tests
    {
        [Fact]
        public void GoodCaptureIsRaisedWithItsDataAndAPoorOneIsNot()
        {
            var reader = new Reader("U.are.U 4500", 500);
            Reader.Attached.Add(reader);
            var service = new DeviceService();
            var scanner = FingerprintScanner.Factory(Hardware.Settings("DEVICES_FINGERPRINTSCANNER=dp4500"), service);
            var scans = new List<FingerprintData>();
            scanner.FingerprintScanned += (s, data) => scans.Add(data);
            service.AddDevice(scanner);
            service.StartAll();
            try
            {
                var image = new byte[] { 1, 2, 3, 4 };
                // Capture may begin some time after StartAll, so the finger is placed again every
                // 20 ms until a scan arrives or three seconds pass.
                Assert.True(Hardware.WaitFor(() =>
                {
                    reader.PlaceFinger(image, Constants.CaptureQuality.DP_QUALITY_GOOD);
                    return scans.Count > 0;
                }));
                var scan = Assert.Single(scans);
                Assert.Equal(image, ((Fid)scan.Fid).Bytes);
                Assert.Equal(image, ((Fmd)scan.Fmd).Bytes);

                // A poor-quality capture is expected to raise nothing, so the count stays at one.
                reader.PlaceFinger(new byte[] { 9 }, Constants.CaptureQuality.DP_QUALITY_POOR);
                Assert.Single(scans);

                Assert.True(scanner.Status());
                // Detaching the reader is expected to make Status false at once.
                Reader.Attached.Remove(reader);
                Assert.False(scanner.Status());
            }
            finally
            {
                // The cleanup runs even when an assertion fails, so the static Attached list never
                // carries this reader into other tests.
                service.StopAll();
                Reader.Attached.Remove(reader);
            }
        }

        [Fact]
        public void ReaderIsNotLeftCapturingWhenStopComesBeforeStartOrWhileThePollerOpensIt()
        {
            var reader = new Reader("U.are.U 4500", 500);
            Reader.Attached.Add(reader);
            try
            {
                var scanner = new DP4500(Hardware.Settings());
                var scans = 0;
                scanner.FingerprintScanned += (s, data) => scans++;
                scanner.Stop(); // never started: nothing to stop
                // The spin count i*7 % 2000 varies when Stop lands, for example 100 spins at i =
                // 300. That way some Stop calls arrive while opening is still under way. The loop
                // ends early if any scan gets through.
                for (int i = 0; i < 1000 && scans == 0; i++)
                {
                    scanner.Start();
                    Thread.SpinWait(i * 7 % 2000);
                    scanner.Stop();
                    Thread.Sleep(1);
                    // A good capture placed after Stop must raise nothing if the reader was really
                    // left idle.
                    reader.PlaceFinger(new byte[] { 1 }, Constants.CaptureQuality.DP_QUALITY_GOOD);
                }
                Assert.Equal(0, scans);
            }
            finally
            {
                Reader.Attached.Remove(reader);
            }
        }
    }
}
