/*
 * Turns the VE1015234 sensor board's door-state changes into DoorOpened and DoorClosed events,
 * each followed by a matching DeviceAlert. Start records the current state and then subscribes to
 * the board's PropertyChanged, and Stop unsubscribes. IsDoorOpen caches the last known state, so
 * events fire only on real transitions.
 */
using System;
using System.ComponentModel;

namespace DeviceService.Devices
{
    public class VE1015234DoorSwitch : DeviceAbstract, iDoorSwitch
    {
        private VE1015234 sensorBoard;

        public event EventHandler DoorOpened;
        public event EventHandler DoorClosed;
        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        public bool IsDoorOpen { get; private set; }

        public VE1015234DoorSwitch(VE1015234 sensorBoard)
        {
            this.sensorBoard = sensorBoard;
        }

        private void SensorBoard_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores other properties and repeat notifications for an unchanged state.
            if (e.PropertyName == nameof(VE1015234.CurrentDoorState) && IsDoorOpen != sensorBoard.CurrentDoorState)
            {
                // The direction comes from the cached old value: if the door was open, the change
                // means it closed.
                if (IsDoorOpen == true)
                {
                    DoorClosed?.Invoke(this, EventArgs.Empty);
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs("DoorClosed", ""));
                }
                else
                {
                    DoorOpened?.Invoke(this, EventArgs.Empty);
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs("DoorOpened", ""));
                }

                // Updated after the events fire, so handlers that read IsDoorOpen still see the
                // previous state.
                IsDoorOpen = sensorBoard.CurrentDoorState;
            }
        }

        public override void Start()
        {
            // The state is set before subscribing, so the first notification is compared against
            // the real current state and an already open door raises no DoorOpened.
            IsDoorOpen = sensorBoard.CurrentDoorState;
            sensorBoard.PropertyChanged += SensorBoard_PropertyChanged;
        }

        public override void Stop()
        {
            sensorBoard.PropertyChanged -= SensorBoard_PropertyChanged;
        }
    }
}
