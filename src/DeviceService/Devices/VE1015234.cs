using System.ComponentModel;

namespace DeviceService.Devices
{
    /// <summary>
    /// The VE1015234 sensor board. How the board reports its door is not known here:
    /// whoever reads the board sets CurrentDoorState.
    /// </summary>
    public class VE1015234 : DeviceAbstract, iSensorBoard, INotifyPropertyChanged
    {
        private bool currentDoorState;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool CurrentDoorState
        {
            get { return currentDoorState; }
            set
            {
                // Notifies only on an actual change, so setting the same value twice raises
                // PropertyChanged once.
                if (currentDoorState != value)
                {
                    currentDoorState = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentDoorState)));
                }
            }
        }
    }
}
