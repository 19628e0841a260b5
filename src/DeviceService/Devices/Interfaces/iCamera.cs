/*
 * A camera device that raises FrameChanged, carrying a frame as a Bitmap.
 */
using System;
using System.Drawing;

namespace DeviceService.Devices
{
    public interface iCamera : iDevice
    {
        event EventHandler<Bitmap> FrameChanged;
    }
}
