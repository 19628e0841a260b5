// Stand-in for Emgu.CV (OpenCV for .NET), which no registry serves here.
// VideoCapture is a camera that, once started, hands out blank frames of the size that was set.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    public class Mat
    {
        public Size Size { get; set; }

        public Bitmap Bitmap => Size.IsEmpty ? null : new Bitmap(Size.Width, Size.Height);
    }

    public class VideoCapture : IDisposable
    {
        public enum API
        {
            Any
        }

        private Size frameSize = new Size(640, 480);
        private CancellationTokenSource grabbing;

        public event EventHandler ImageGrabbed;

        public VideoCapture(int camIndex, API captureApi)
        {
        }

        public bool SetCaptureProperty(CapProp property, double value)
        {
            frameSize = property == CapProp.FrameWidth ? new Size((int)value, frameSize.Height) : new Size(frameSize.Width, (int)value);
            return true;
        }

        public bool Retrieve(Mat image)
        {
            image.Size = frameSize;
            return true;
        }

        public void Start()
        {
            grabbing = new CancellationTokenSource();
            var token = grabbing.Token;

            Task.Run(() =>
            {
                while (!token.WaitHandle.WaitOne(33))
                {
                    ImageGrabbed?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        public void Stop()
        {
            grabbing?.Cancel();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum CapProp
    {
        FrameWidth,
        FrameHeight
    }
}

namespace Emgu.CV.Structure
{
    /// <summary>Named by EmguCapture's usings only; nothing of it is called.</summary>
    public struct Bgr
    {
    }
}
