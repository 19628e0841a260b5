/*
 * Placeholder camera whose FrameChanged event is declared but never raised here.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using ConfigurationService;
using System;
using System.Collections.Concurrent;
using System.Drawing;

namespace DeviceService.Devices
{
    public class MockCamera : DeviceAbstract, iCamera
    {
        public event EventHandler<Bitmap> FrameChanged;

        public MockCamera()
        {

        }
    }
}
