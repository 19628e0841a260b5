/*
 * Tests two things: the camera with no webcam attached, and the bitmap comparison helper. The
 * alert test waits up to five seconds for one alert. After StopAll it checks that no second alert
 * follows.
 */
using System.Collections.Concurrent;
using System.Drawing;
using DeviceService.Devices;
using Xunit;

namespace DeviceService.Tests
{
    public class CameraTests
    {
        [Fact]
        public void CameraWithoutWebcamGivesOneNoCameraAlert()
        {
            var service = new DeviceService();
            var alerts = new BlockingCollection<string>();
            service.DeviceServiceAlert += (s, a) => alerts.Add(a.Subject + ": " + a.Body);
            var camera = Camera.Factory(Hardware.Settings(), service);
            service.AddDevice(camera);
            service.StartAll();

            Assert.True(alerts.TryTake(out var alert, 5000));
            Assert.Equal("DeviceAlert: No cameras detected, please attach camera", alert);
            Assert.False(camera.Status());
            service.StopAll();
            // A second alert within 500 ms would mean the missing camera is reported more than
            // once.
            Assert.False(alerts.TryTake(out alert, 500));
        }

        [Fact]
        public void AreEqualComparesSizeThenContent()
        {
            using (var a = new Bitmap(4, 3))
            using (var b = new Bitmap(4, 3))
            using (var wider = new Bitmap(5, 3))
            {
                // Bitmaps of equal size and pixels compare equal. One changed pixel, or a width of
                // 5 against 4, compares unequal.
                Assert.True(Camera.AreEqual(a, b));
                b.SetPixel(2, 1, Color.Red);
                Assert.False(Camera.AreEqual(a, b));
                Assert.False(Camera.AreEqual(a, wider));
            }
        }
    }
}
