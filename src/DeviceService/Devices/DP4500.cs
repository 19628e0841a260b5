/*
 * Runs a DigitalPersona fingerprint reader through DPUruNet. The constructor only checks that at
 * least one reader is present and settles the comparison threshold. Start launches a long-running
 * poller that opens the first reader exclusively and begins asynchronous capture. Every 10 seconds
 * the poller checks the reader's status and tears it down if the status is no longer success, so
 * the next pass reopens it. Finished captures arrive in Reader_On_Captured, which builds a feature
 * set and raises FingerprintScanned. The reader field is shared by the poller thread, Stop and
 * Status, and Stop waits for the poller before it releases the reader.
 */
using System;
using DPUruNet;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using ConfigurationService;

namespace DeviceService.Devices
{
    public class DP4500 : DeviceAbstract, iFingerprintScanner
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Filled in the constructor only to test for hardware; the poller enumerates again each
        /// time it has to reopen a reader.
        /// </summary>
        private ReaderCollection readers;
        private Reader reader;

        private CancellationTokenSource cts;
        private TaskScheduler scheduler;
        private Task poller;

        private const string deviceName = "DigitalPersona 4500";

        public event EventHandler<FingerprintData> FingerprintScanned;

        private readonly int comparisonThreshold;

        public DP4500(iConfigurationService configurationService)
        {
            // With no readers the constructor throws, and FingerprintScanner.Factory catches that
            // and substitutes a mock scanner.
            readers = ReaderCollection.GetReaders();

            if (readers.Any())
            {
                int threshold = configurationService.GetValue(SettingNames.DEVICES_DP4500COMPARISONTHRESHOLD, 10000);

                // Any setting of zero or below falls back to 10000: a configured 25000 is kept,
                // while 0 or -5 becomes 10000.
                if (threshold > 0)
                {
                    logger.Info($"FingerprintScanner {deviceName} loaded config, setting comparison score match threshold: {threshold}");
                    comparisonThreshold = threshold;
                }
                else
                {
                    comparisonThreshold = 10000;
                    logger.Warn($"FingerprintScanner {deviceName} loaded config setting comparison score match threshold: {threshold} Not within acceptable range (0 > <= 2^31-1) defaulting to {comparisonThreshold}");
                }
            }
            else
            {
                throw new Exception("No fingerprint scanner hardware detected on the system. Please re-check connections and retry");
            }
        }

        /// <summary>
        /// Event handler for when a capture is completed.
        /// </summary>
        /// <param name="capture"></param>
        private void Reader_On_Captured(CaptureResult capture)
        {
            try
            {
                logger.Info(string.Concat("FingerprintScanner On_Captured - A new fingerprint has been scanned with result code: ", capture.ResultCode.ToString(), ", capture quality: ", capture.Quality.ToString()));

                // Only good-quality captures are turned into feature sets.
                if (capture.ResultCode == Constants.ResultCode.DP_SUCCESS && capture.Quality == Constants.CaptureQuality.DP_QUALITY_GOOD)
                {
                    // Extracts the feature set in DP_REG_FEATURES format from the captured image
                    // data; if extraction fails, no event is raised.
                    var fmd = FeatureExtraction.CreateFmdFromFid(capture.Data, Constants.Formats.Fmd.DP_REG_FEATURES);

                    if (fmd.ResultCode == Constants.ResultCode.DP_SUCCESS)
                    {
                        // The event carries both the feature set and the raw image, typed as
                        // object, so subscribers must cast them to the DPUruNet types.
                        FingerprintScanned?.Invoke(this, new FingerprintData { Fmd = fmd.Data, Fid = capture.Data });
                    }
                }

                // Logged after every capture, whether or not it was good enough to raise an event.
                logger.Info(string.Concat("FingerprintScanner On_Captured - Reader Status: ", reader?.Status?.Status.ToString()));
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here so a failing capture callback does not escape into
                // the capture library.
                logger.Error(ex, "FingerprintScanner On_Captured Error - An unhandled exception has occurred during fingerprint capture");
            }
        }

        private void CapturePoller()
        {
            // Each pass either checks an open reader or tries to open one, then sleeps; the loop
            // ends once Stop cancels the token.
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    if (reader != null)
                    {
                        // Any status other than success counts as a lost connection, and the
                        // reader is released so the next pass opens a fresh one.
                        if (reader.GetStatus() != Constants.ResultCode.DP_SUCCESS)
                        {
                            logger.Info($"Lost Connection to Fingerprint Reader: {reader.Description}");

                            if (reader != null)
                            {
                                // The handler is unhooked before capture is cancelled and the
                                // reader disposed, so no capture is delivered to a reader being
                                // torn down.
                                reader.On_Captured -= Reader_On_Captured;
                                reader.CancelCapture();
                                reader.Dispose();
                                reader = null; // reset
                            }
                        }
                    }
                    else
                    {
                        // Enumerating again lets a reader that was unplugged and reconnected be
                        // picked up.
                        readers = ReaderCollection.GetReaders();
                        reader = readers.FirstOrDefault();
                        reader.Open(Constants.CapturePriority.DP_PRIORITY_EXCLUSIVE);
                        // Takes the highest resolution the reader supports: for { 500, 1000 } it
                        // picks 1000, and an empty list gives 0.
                        var resolution = reader.Capabilities.Resolutions.OrderByDescending(item => item).FirstOrDefault();
                        logger.Info($"Starting Fingerprint Reader: {reader.Description} @ Resolution(DPI): {resolution}");
                        reader.CaptureAsync(Constants.Formats.Fid.ANSI, Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT, resolution);
                        reader.On_Captured += Reader_On_Captured;
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only logged; the same step is tried again on the next
                    // pass, 10 seconds later.
                    logger.Error(ex, "An unhandled exeption has occurred while polling the fingerprint reader");
                }

                // Waiting on the token's wait handle ends early when Stop cancels, so shutdown
                // does not sit out the full 10 seconds.
                cts.Token.WaitHandle.WaitOne( 10000 );
            }
        }

        public override void Start()
        {
            cts = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;

            // LongRunning gives the blocking poll loop its own thread instead of tying up a pool
            // thread.
            poller = Task.Factory.StartNew(CapturePoller, cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }

        public override void Stop()
        {
            // The null-conditional lets Stop run even if Start never did.
            cts?.Cancel();
            Task.WaitAny(poller ?? Task.CompletedTask); // the poller may be opening a reader: let it finish before releasing

            // Reached only after the poller has ended, so it cannot reopen a reader while this one
            // is being released.
            if (reader != null)
            {
                reader.On_Captured -= Reader_On_Captured;
                reader.CancelCapture();
                reader.Dispose();
                reader = null; // reset
            }
        }

        /// <summary>
        /// True only while an open reader reports DP_STATUS_READY; it is false during the gap
        /// between the poller tearing a reader down and reopening it.
        /// </summary>
        public bool Status()
        {
            bool status = false;

            if (reader != null)
            {
                status = reader.Status != null && reader.Status.Status == Constants.ReaderStatuses.DP_STATUS_READY;
            }

            return status;
        }
    }
}
