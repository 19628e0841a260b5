/*
 * Gives devices a Start and Stop that do nothing and a Status that reports true, for subclasses to
 * override.
 */
using System;

namespace DeviceService
{
    public abstract class DeviceAbstract : iDevice
    {
        public virtual event EventHandler<DeviceAlertArgs> DeviceAlert;

        public virtual void Start() { }

        public virtual bool Status()
        {
            return true; // default
        }

        public virtual void Stop() { }
    }
}
