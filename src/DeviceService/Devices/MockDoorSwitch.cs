using System;

namespace DeviceService.Devices
{
    public class MockDoorSwitch : DeviceAbstract, iDoorSwitch
    {
        public event EventHandler DoorOpened;
        public event EventHandler DoorClosed;

        /// <summary>
        /// Always reports closed, and neither event is ever raised here.
        /// </summary>
        public bool IsDoorOpen => false;
    }
}
