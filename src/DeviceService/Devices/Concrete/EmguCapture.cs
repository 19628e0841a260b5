/*
 * Captures frames from the first video device with Emgu CV and raises FrameChanged for each
 * bitmap, under a watchdog. Start runs on a background task, opens device index 0 at the requested
 * size and always starts the 60-second timer. Each delivered frame records its time, and the timer
 * restarts capture through Stop and Start when no frame arrived within the interval. alertSent
 * allows one alert per outage, whether no camera was found or frames stopped, and the next
 * delivered frame clears it with a recovery alert.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using NLog;
using System;
using System.Drawing;
using System.Linq;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;
using System.Timers;

namespace DeviceService.Devices
{
    class EmguCapture : DeviceAbstract, iCamera
    {
		private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

		public event EventHandler<Bitmap> FrameChanged;
        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        private VideoCapture videoCapture;
        private Mat frame;
        private bool status;
        private Timer timeoutTimer;
        private int width;
        private int height;
        private double interval;
        /// <summary>
        /// Starts at DateTime.MinValue, so a watchdog tick before any frame has arrived always
        /// counts as a timeout.
        /// </summary>
        private DateTime lastFrame;
        private bool alertSent;

        public EmguCapture(int width = 640, int height = 360)
        {
            this.width = width;
            this.height = height;

            frame = new Mat();
            interval = 60000;
            timeoutTimer = new Timer(interval);
            timeoutTimer.Elapsed += TimeoutTimer_Elapsed;
            lastFrame = DateTime.MinValue;
        }

        /// <summary>
        /// Example: last frame at t=30s, ticks at t=60s and t=120s; the first tick sees 90s not yet
        /// passed, and the second triggers the restart. An outage is therefore caught between one
        /// and two intervals after the last frame.
        /// </summary>
        private void TimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if(lastFrame.AddMilliseconds(interval) < DateTime.Now)
            {
                var message = $"Camera - Error: No frames in {interval}ms - restarting camera";
                logger.Error(message);

                if (!alertSent)
                {
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs(nameof(IDevicesDeviceAlerts.DeviceAlert), message));
                    alertSent = true;
                }

                status = false;
                // Stop halts the timer and disposes the capture; Start then re-enumerates cameras
                // and restarts the timer, so detection is retried each interval while no camera is
                // attached.
                Stop();
                Start();
            }
        }

        private void VideoCapture_ImageGrabbed(object sender, EventArgs e)
        {
            // Every frame is retrieved into the same Mat, and listeners receive the Bitmap taken
            // from it.
            videoCapture.Retrieve(frame);

            var bitmap = frame.Bitmap;
            if (bitmap != null)
            {
                lastFrame = DateTime.Now;
                FrameChanged?.Invoke(this, bitmap);
                if (alertSent)
                {
                    var message = $"Camera has come back online";
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs(nameof(IDevicesDeviceAlerts.DeviceAlert), message));
                    logger.Info(message);
                    alertSent = false;
                }
            }
        }

        public override void Start()
        {
            new Task(() =>
            {
                var webcams = Camera.GetWebCameras();
                if (webcams.Count > 0)
                {
                    var webcamOptions = string.Join(", ", webcams);
                    logger.Info($"Detected ({webcamOptions}) Starting {webcams[0]}");

                    // Always opens index 0, while the log names the first enumerated camera.
                    videoCapture = new VideoCapture(0, VideoCapture.API.Any);
                    videoCapture.SetCaptureProperty(CapProp.FrameWidth, width);
                    videoCapture.SetCaptureProperty(CapProp.FrameHeight, height);
                    videoCapture.ImageGrabbed += VideoCapture_ImageGrabbed;
                    videoCapture.Start();
                    status = true;

                    logger.Info($"Camera: {webcams[0]} started");
                }
                else if (!alertSent)
                {
                    var message = $"No cameras detected, please attach camera";
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs(nameof(IDevicesDeviceAlerts.DeviceAlert), message));
                    logger.Error(message);
                    alertSent = true;
                }

                // Runs whether or not a camera was found, which keeps the watchdog cycle going.
                timeoutTimer.Start();
            }).Start();
        }

        public override bool Status()
        {
            return status;
        }

        public override void Stop()
        {
            timeoutTimer.Stop();
            if (videoCapture != null)
            {
                videoCapture.Stop();
                videoCapture.ImageGrabbed -= VideoCapture_ImageGrabbed;
                videoCapture.Dispose();
            }

            status = false;
        }
    }
}
