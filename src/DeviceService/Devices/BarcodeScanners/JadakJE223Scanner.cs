/*
 * Drives a USB barcode scanner that presents a serial COM port. The constructor locates it by USB
 * vendor and product ID through DeviceService.FindPnPDevice and prepares a 9600-baud 8N1 port
 * without opening it. Start subscribes to incoming data and opens the port. The data handler
 * assembles CR LF terminated barcodes across reads and raises BarcodeScanned, dropping reads that
 * arrive within one second of the last one passed on. ScanBarcode injects a barcode by hand
 * through the same event, and Stop unsubscribes and closes the port.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace DeviceService.Devices
{
    #region JadakJe223Scanner

    public class JadakJE223 : DeviceAbstract, iBarcodeScanner
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private SerialPort sp;
        private string serialPort;

        private const string deviceName = "Jadak JE-223 Barcode Scanner";
        private const int DefaultBaudRate = 9600;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;

        /// <summary>
        /// MinValue lets the first scan always pass the one-second check.
        /// </summary>
        private DateTime lastBarcodeScanned = DateTime.MinValue;
        /// <summary>
        /// Holds partial data between DataReceived events until the CR LF terminator arrives.
        /// </summary>
        private string barcodeBuffer = string.Empty;
        private TimeSpan timeoutBetweenScans = new TimeSpan(0, 0, 1);

        public event EventHandler<string> BarcodeScanned;


        public JadakJE223()
        {
            // Matched as a substring of each PnP entity's DeviceID.
            var pnPDeviceId = @"USB\VID_0C2E&PID_096A";
            var deviceInfo = DeviceService.FindPnPDevice("DeviceID", pnPDeviceId);

            if (deviceInfo.Any())
            {
                if (deviceInfo.Count > 1)
                {
                    logger.Warn("Multiple Jadak JE-223 Barcode Scanners detected, Selecting the first available device from the list");
                }

                // When there are several matches, the first with a non-empty COM port is chosen,
                // which is not necessarily the first listed.
                var serialDetails = deviceInfo.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).FirstOrDefault();

                if (serialDetails != null && serialDetails.TryGetValue("Port", out object port))
                {
                    serialPort = port.ToString();

                    logger.Info($"{deviceName} detected on port: {serialPort}, awaiting Start");
                    sp = new SerialPort(serialPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
                }
                else
                {
                    // The constructor throws when there is no match or no match has a port, so an
                    // instance that is constructed always has a prepared SerialPort.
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
            // The handler is attached even if opening fails; that failure is logged rather than
            // thrown, and Status then reports false.
            sp.DataReceived += SerialPort_DataReceived;

            if (!sp.IsOpen)
            {
                try
                {
                    sp.Open();
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to open the {deviceName} on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attemting to Start the {deviceName}");
                }
            }
        }

        public override void Stop()
        {
            sp.DataReceived -= SerialPort_DataReceived;

            if (sp.IsOpen)
            {
                try
                {
                    sp.Close();

                    logger.Info($"The {deviceName} was successfully stopped");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to close the {deviceName} on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to Stop the {deviceName}");
                }
            }
        }

        void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // DataReceived runs on a serial worker thread. Each call appends what has arrived,
                // so "0123" followed by "456\r\n" builds "0123456\r\n". buffer takes a copy of the
                // text before the field is cleared.
                byte[] buffer = Encoding.ASCII.GetBytes(barcodeBuffer += sp.ReadExisting()); // read the serial port buffer

                if (barcodeBuffer.EndsWith("\r\n")) // else the barcode's CR LF suffix has not arrived yet
                {
                    barcodeBuffer = string.Empty;
                    // Every CR LF pair is removed, giving "0123456" in the example above.
                    string upcReceived = Encoding.ASCII.GetString(buffer).Replace("\r\n", string.Empty);
                    var timeReceived = DateTime.Now;

                    logger.Info($"The {deviceName} read: {upcReceived} @ {timeReceived.ToLongDateString()}");

                    // With the last passed scan at 10:00:00.0, a read at 10:00:00.8 is dropped,
                    // while a read at 10:00:01.2 is raised.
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
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred with the {deviceName} while scanning a barcode");
            }
        }

        public override bool Status()
        {
            if (string.IsNullOrEmpty(serialPort))
            {
                return false;
            }

            // True only while the port is open; a failed Start, or no Start yet, gives false.
            return sp != null && sp.IsOpen;
        }

        public void ScanBarcode(string barcode)
        {
            if (!string.IsNullOrEmpty(barcode))
            {
                logger.Info($"Manual Barcode Scan: {barcode}");
                // Manual scans skip the one-second check and do not update lastBarcodeScanned.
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
