/*
 * Drives a USB barcode scanner model that may be attached more than once. The constructor finds
 * every matching PnP entity with a COM port and prepares one 9600-baud 8N1 SerialPort for each,
 * throwing when there is no match or no match has a port. Start opens all the ports, attaches one
 * shared data handler and launches a long-running poller. The poller tries to reopen closed ports
 * every ten seconds until Stop cancels it. The handler assembles CR LF terminated barcodes and
 * raises BarcodeScanned, and Status reports true while any port is open.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceService.Devices
{
    #region NewlandFM430

    public class NewlandFM430 : DeviceAbstract, iBarcodeScanner
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Recreated on each Start; cancelling it ends the status poller.
        /// </summary>
        private CancellationTokenSource cts;
        private TaskScheduler scheduler;

        private List<SerialPort> serialPorts;
        private string serialPort;

        private const string deviceName = "Newland FM430 Barcode Scanner";
        private const int DefaultBaudRate = 9600;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;

        /// <summary>
        /// All ports share this time and barcodeBuffer. A scan on any port that arrives within one
        /// second of a scan passed on from another port is dropped.
        /// </summary>
        private DateTime lastBarcodeScanned = DateTime.MinValue;
        private string barcodeBuffer = string.Empty;
        private TimeSpan timeoutBetweenScans = new TimeSpan(0, 0, 1);

        public event EventHandler<string> BarcodeScanned;

        public NewlandFM430()
        {
            serialPorts = new List<SerialPort>();

            var pnPDeviceId = @"USB\VID_1EAB&PID_1D06";
            var devices = DeviceService.FindPnPDevice("DeviceID", pnPDeviceId);

            if (devices.Any())
            {
                // Every match with a non-empty port is kept, so two attached scanners give two
                // SerialPorts.
                var serialDetails = devices.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).ToList();

                if (serialDetails.Any())
                {
                    foreach (Dictionary<string, object> device in serialDetails)
                    {
                        device.TryGetValue("Port", out object port);

                        if (port != null)
                        {
                            var portFound = port.ToString();

                            if (!string.IsNullOrEmpty(portFound))
                            {
                                logger.Info($"{deviceName} detected on port: {portFound}, awaiting Start");
                                serialPorts.Add(new SerialPort(portFound, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits));
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception($"{deviceName} detected, unable to determine COM port, please reconnect the device");
                }
            }
            else
            {
                // fail constructor
                throw new Exception($"No available {deviceName}s detected, please connect scanner");
            }
        }

        public override void Start()
        {
            cts = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;

            foreach (var port in serialPorts)
            {
                port.DataReceived += SerialPort_DataReceived;

                if (!port.IsOpen)
                {
                    try
                    {
                        // A port that fails to open is logged and left for the poller to retry.
                        port.Open();
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        logger.Error(ex, $"An error has occurred attempting to open the {deviceName} on port: {port.PortName}");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"An unhandled exception has occurred while attemting to Start the {deviceName}");
                    }
                }
            }

            // manage the serial port status monitor
            Task.Factory.StartNew(() => StatusPoller(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }

        private void StatusPoller()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // An exception from one port's Open ends this round, so the ports after it in
                    // the list wait for the next round.
                    foreach (var port in serialPorts)
                    {
                        if (!port.IsOpen)
                        {
                            logger.Error($"The {deviceName} has become disconnected, attempting to reopen");
                            port.Open();
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to reopen the {deviceName}");
                }

                // Sleeps ten seconds between rounds but wakes at once when Stop cancels the token,
                // so the loop exits promptly.
                cts.Token.WaitHandle.WaitOne(10000);
            }
        }

        public override void Stop()
        {
            // Cancelled before the ports are closed so the poller's loop ends rather than
            // reopening them at its next round. The null check covers a Stop without any Start.
            cts?.Cancel();

            foreach (var port in serialPorts)
            {
                port.DataReceived -= SerialPort_DataReceived;

                if (port.IsOpen)
                {
                    try
                    {
                        port.Close();

                        logger.Info($"The {deviceName} was successfully stopped");
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        logger.Error(ex, $"An error has occurred attempting to close the {deviceName} on port: {port.PortName}");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"An unhandled exception has occurred while attempting to Stop the {deviceName}");
                    }
                }
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var port = (SerialPort)sender;
                // Reads only the bytes reported as waiting, on the serial worker thread that
                // raised the event, and decodes them as ASCII.
                byte[] buffer = new byte[port.BytesToRead];
                int read = port.Read(buffer, 0, buffer.Length);
                barcodeBuffer += Encoding.ASCII.GetString(buffer, 0, read);
                if (!barcodeBuffer.EndsWith("\r\n"))
                {
                    return; // the barcode's CR LF suffix has not arrived yet
                }

                // Every CR LF pair is stripped, so "12345\r\n" becomes "12345".
                string upcReceived = barcodeBuffer.Replace("\r\n", string.Empty);
                barcodeBuffer = string.Empty;
                var timeReceived = DateTime.Now;

                logger.Info($"The {deviceName} read: {upcReceived} @ {timeReceived.ToLongDateString()}");

                // The first scan passes because lastBarcodeScanned starts at MinValue. Later reads
                // within one second of the last passed scan are logged and dropped.
                if (lastBarcodeScanned.Add(timeoutBetweenScans) < timeReceived)
                {
                    lastBarcodeScanned = DateTime.Now;
                    BarcodeScanned?.Invoke(this, upcReceived);
                }
                else
                {
                    logger.Warn($"Scan event fired before timeout {timeoutBetweenScans}, not passing event");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred with the {deviceName} while scanning a barcode");
            }
        }

        public override bool Status()
        {
            bool onePortOpen = false;

            foreach (var port in serialPorts)
            {
                if (port.IsOpen)
                {
                    onePortOpen = true;
                }
            }

            return onePortOpen; // return true if any of the detected ports are open
        }

        public void ScanBarcode(string barcode)
        {
            if (!string.IsNullOrEmpty(barcode))
            {
                logger.Info($"Manual Barcode Scan: {barcode}");
                // Manual scans bypass the one-second check and leave lastBarcodeScanned unchanged.
                BarcodeScanned?.Invoke(this, barcode);
            }
            else
            {
                logger.Info($"Error - Manual Barcode Scan - Empty UPC");
            }
        }
    }

    #endregion
}
