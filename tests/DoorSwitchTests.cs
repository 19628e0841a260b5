/*
 * Tests the door switch built on the VE1015234 board. Events and service alerts follow the board's
 * door state only on real changes and only while the switch is started. A door that is already
 * open at Start counts as open.
 */
using System.Collections.Generic;
using DeviceService.Devices;
using Xunit;

namespace DeviceService.Tests
{
    public class DoorSwitchTests
    {
        [Fact]
        public void BoardDoorChangesGiveOpenedAndClosedEventsAndAlertsWhileStarted()
        {
            var service = new DeviceService();
            var board = new VE1015234();
            service.AddDevice(board);
            var doorSwitch = DoorSwitch.Factory(Hardware.Settings("DEVICES_DOORSWITCH=ve1015234"), service);
            var events = new List<string>();
            doorSwitch.DoorOpened += (s, e) => events.Add("opened");
            doorSwitch.DoorClosed += (s, e) => events.Add("closed");
            service.DeviceServiceAlert += (s, a) => events.Add(a.Subject);
            service.AddDevice(doorSwitch);
            service.StartAll();

            board.CurrentDoorState = true;
            Assert.True(doorSwitch.IsDoorOpen);
            // The board's setter notifies only on change, so setting true again is expected to
            // give no second opened event.
            board.CurrentDoorState = true;
            board.CurrentDoorState = false;
            Assert.False(doorSwitch.IsDoorOpen);

            service.StopAll();
            // After StopAll this change is expected to be ignored, so IsDoorOpen stays false and
            // no events are added.
            board.CurrentDoorState = true;

            Assert.Equal(new[] { "opened", "DoorOpened", "closed", "DoorClosed" }, events);
            Assert.False(doorSwitch.IsDoorOpen);
        }

        [Fact]
        public void DoorAlreadyOpenAtStartIsOpenAndItsClosingIsRaised()
        {
            var service = new DeviceService();
            var board = new VE1015234 { CurrentDoorState = true };
            service.AddDevice(board);
            var doorSwitch = DoorSwitch.Factory(Hardware.Settings("DEVICES_DOORSWITCH=ve1015234"), service);
            var closed = 0;
            doorSwitch.DoorClosed += (s, e) => closed++;
            // Start alone, without the service, is expected to read the board's current state.
            doorSwitch.Start();

            Assert.True(doorSwitch.IsDoorOpen);
            // The first change after Start closes the door, giving exactly one DoorClosed.
            board.CurrentDoorState = false;
            Assert.Equal(1, closed);
        }
    }
}
