/*
 * Tests DeviceService as a registry. GetDevice finds added devices by interface and gives null
 * when there is none. StartAll and StopAll gate door-switch events and alerts, and RemoveAll drops
 * devices and stops relaying their alerts. Parallel runs are turned off for the assembly because
 * tests share the listing file, static attached-device lists and serial port names.
 */
using System.Collections.Generic;
using DeviceService.Devices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceService.Tests
{
    public class DeviceRegistryTests
    {
        [Fact]
        public void AddedDevicesAreFoundStartedStoppedAndTheirAlertsRelayedUntilRemoved()
        {
            var service = new DeviceService();
            var board = new VE1015234();
            var doorSwitch = new VE1015234DoorSwitch(board);
            var scanner = new MockBarcodeScanner();
            var alerts = new List<string>();
            var closed = 0;
            service.DeviceServiceAlert += (s, a) => alerts.Add(a.Subject);
            doorSwitch.DoorClosed += (s, e) => closed++;

            service.AddDevice(board);
            service.AddDevice(doorSwitch);
            service.AddDevice(scanner);

            Assert.Same(scanner, service.GetDevice<iBarcodeScanner>());
            Assert.Same(doorSwitch, service.GetDevice<iDoorSwitch>());
            Assert.Null(service.GetDevice<iCamera>());

            service.StartAll();
            board.CurrentDoorState = true;
            Assert.Equal(new[] { "DoorOpened" }, alerts);

            service.StopAll();
            // After StopAll, the switch is expected to ignore the board, so closing the door
            // raises nothing.
            board.CurrentDoorState = false;
            Assert.Equal(0, closed);

            service.RemoveAll();
            Assert.Null(service.GetDevice<iBarcodeScanner>());
            // Started again after RemoveAll, the switch raises DoorClosed once more, but its
            // alerts no longer reach the service's subscribers.
            doorSwitch.Start();
            board.CurrentDoorState = true;
            board.CurrentDoorState = false;
            Assert.Equal(1, closed);
            Assert.Equal(new[] { "DoorOpened" }, alerts);
        }
    }
}
