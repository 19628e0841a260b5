/*
 * Reads barcodes from Motorola/Symbol scanners that show up as USB serial ports. The constructor
 * finds the matching PnP devices and prepares a 9600-8-N-1 SerialPort for each one that reports a
 * port, and it throws only when no matching device exists at all. Start hooks data reception,
 * opens the ports and starts a poller that reopens closed ports every 10 seconds. Incoming bytes
 * from all ports build up in one shared buffer until a CR LF ends a barcode, and delivered scans
 * are limited to one per second. ScanBarcode lets callers inject a barcode directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics.Contracts;


namespace DeviceService.Devices
{

    public class Motorola : DeviceAbstract, iBarcodeScanner
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private CancellationTokenSource cts;
        private TaskScheduler scheduler;

        private List<SerialPort> serialPorts;

        private const string deviceName = "Motorola/Symbol Barcode Scanner";

        private const int DefaultBaudRate = 9600;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;

        public event EventHandler<string> BarcodeScanned;

        /// <summary>
        /// Time of the last barcode passed to subscribers; MinValue lets the first scan through.
        /// </summary>
        private DateTime lastBarcodeScanned = DateTime.MinValue;
        /// <summary>
        /// Shared by every port, holding partial data between DataReceived calls until CR LF
        /// arrives.
        /// </summary>
        private string barcodeBuffer = string.Empty;
        private TimeSpan timeoutBetweenScans = TimeSpan.FromSeconds(1);
        public Motorola()
        {
            serialPorts = new List<SerialPort>();

            // Matches devices whose DeviceID contains the given USB vendor and product IDs.
            var coms = DeviceService.FindPnPDevice("DeviceID", @"USB\VID_05E0&PID_1701");

            if (coms.Any())
            {
                var comsWithPorts = coms.Where(x => x.ContainsKey("Port") && !String.IsNullOrEmpty(x["Port"].ToString())).ToList();

                // If devices match but none reports a port, the list stays empty and no exception
                // is thrown; Status then always returns false.
                if (comsWithPorts.Any())
                {
                    foreach (var com in comsWithPorts)
                    {
                        if (com.TryGetValue("Port", out var port))
                        {
                            if ($"{port}".Length > 0)
                            {
                                logger.Info($"{deviceName} detected on port: {port}, awaiting Start");
                                serialPorts.Add(new SerialPort(port.ToString(), DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits));
                            }
                        }
                    }
                }
            }
            else
            {
                throw new Exception($"No available {deviceName}s detected, please connect scanner");
            }
        }

        public override void Start()
        {
            cts = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;

            foreach (SerialPort port in serialPorts)
            {
                // The handler is attached before opening, and a port that fails to open keeps its
                // handler, so the poller can open it later.
                port.DataReceived += SerialPort_DataReceived;

                if (!port.IsOpen)
                {
                    try
                    {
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

            // The task is not stored; Stop ends it only through the token.
            _ = Task.Factory.StartNew(StatusPoller, cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }

        private void StatusPoller()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // An exception while opening one port ends that pass, so later ports wait for
                    // the next pass, 10 seconds on.
                    foreach (SerialPort port in serialPorts)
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

                // Cancelling the token wakes this wait at once, so Stop ends the loop without
                // waiting out the 10 seconds.
                cts.Token.WaitHandle.WaitOne( 10000 );
            }
        }

        public override void Stop()
        {
            // Cancels the poller first so it does not reopen ports while they are being closed
            // below.
            cts?.Cancel();

            foreach (SerialPort port in serialPorts)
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
                SerialPort sp = (SerialPort)sender;
                // Reads only the bytes available now; a barcode split across events is joined in
                // barcodeBuffer, so "123" followed by "45\r\n" gives "12345".
                byte[] data = new byte[sp.BytesToRead];
                int read = sp.Read(data, 0, data.Length);
                barcodeBuffer += System.Text.Encoding.ASCII.GetString(data, 0, read);
                if (!barcodeBuffer.EndsWith("\r\n"))
                {
                    return; // the barcode's CR LF suffix has not arrived yet
                }

                // Every CR LF is removed, not only the final one.
                string barcode = barcodeBuffer.Replace("\r\n", String.Empty);
                barcodeBuffer = string.Empty;
                var now = DateTime.Now;

                logger.Info($"The {deviceName} read: {barcode} @ {now.ToLongDateString()}");

                // Debounce: a scan is delivered only if more than one second has passed since the
                // last delivered scan. Delivered at 10:00:00.0, a scan at 10:00:00.5 is dropped,
                // and one at 10:00:01.2 is delivered. A dropped scan still empties the buffer.
                if( lastBarcodeScanned.Add(timeoutBetweenScans) < now )
                {
                    lastBarcodeScanned = DateTime.Now;
                    BarcodeScanned?.Invoke(this, barcode);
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
            bool opened = false;

            // True if any port is open; with no ports, it is false.
            foreach (SerialPort port in serialPorts)
            {
                if (port.IsOpen)
                {
                    opened = true;
                }
            }

            return opened;
        }

        /// <summary>
        /// Manual entry skips the debounce and does not change lastBarcodeScanned; null or empty
        /// input only logs.
        /// </summary>
        public void ScanBarcode(string barcode)
        {
            if (!string.IsNullOrEmpty(barcode))
            {
                logger.Info($"Manual Barcode Scan: {barcode}");
                BarcodeScanned?.Invoke(this, barcode);
            }
            else
            {
                logger.Info($"Error - Manual Barcode Scan - Empty UPC");
            }
        }
    }
}
