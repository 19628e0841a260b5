/*
 * A door sensor that raises DoorOpened and DoorClosed and exposes the current state through
 * IsDoorOpen.
 */
using System;

namespace DeviceService.Devices
{
    public interface iDoorSwitch : iDevice
    {
        event EventHandler DoorOpened;
        event EventHandler DoorClosed;

        bool IsDoorOpen { get; }
    }
}
