/*
 * Devices expose Start, Stop, a bool Status and DeviceAlert events.
 */
using System;

namespace DeviceService
{
    public interface iDevice
    {
        event EventHandler<DeviceAlertArgs> DeviceAlert;

        void Start();

        void Stop();

        bool Status();
    }
}
