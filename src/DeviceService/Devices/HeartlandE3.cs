/*
 * Drives a Heartland E3 magnetic-stripe reader over a serial port and turns its swipe output into
 * CardRead events. The constructor finds the USB device among plug-and-play entries and builds the
 * SerialPort, but the port is opened only in Start. Start opens the port, asks the reader for its
 * serial number and then enables swipe handling. From then on, every DataReceived event goes
 * through one handler. That handler uses the shared isEnabled flag to decide whether incoming
 * bytes are the serial-number reply or part of a swipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;
using NLog;

namespace DeviceService.Devices
{
    /// <summary>
    /// Each instance is tied to the first matching device found at construction time. Construction
    /// throws when no such device or COM port is present.
    /// </summary>
    public class HeartlandE3 : DeviceAbstract, iCardReader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // device information
        private SerialPort sp;
        private string serialPort;
        /// <summary>
        /// This placeholder is replaced only when a 15-byte reply arrives while swipes are
        /// disabled. Skipping its 3 leading bytes leaves 12 characters, the same width as this
        /// default.
        /// </summary>
        private string serialNumber = "000000000000";
        private const string deviceName = "Heartland E3 MSR (HPS-E3-M1)";
        private const int DefaultBaudRate = 9600;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;

        /// <summary>
        /// When this flag is false, the DataReceived handler treats incoming data as the
        /// serial-number reply instead of card data. Start sets it to true only after GetSerial has
        /// waited for that reply.
        /// </summary>
        private bool isEnabled;
        /// <summary>
        /// Holds a partial swipe across DataReceived events until enough '|'-separated fields have
        /// arrived. It is cleared only once a full swipe is parsed.
        /// </summary>
        private string cardBuffer = string.Empty;

        public event EventHandler<CardData> CardRead;
        public event EventHandler<CardReadErrorTypes> CardReadError;

        public HeartlandE3()
        {
            try
            {
                var comports = DeviceService.FindPnPDevice("DeviceID", @"USB\VID_6352&PID_215C");
                if (comports.Any())
                {
                    if (comports.Count > 1)
                    {
                        logger.Warn("Multiple Heartland E3 MSR (HPS-E3-M1)s detected, Selecting the first available device from the list");
                    }
                    // Picks the first entry that has a non-empty "Port" value, so an entry with no
                    // port does not block a later usable one.
                    var comPort = comports.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).FirstOrDefault();
                    if (comPort != null && comPort.TryGetValue("Port", out object port))
                    {
                        serialPort = port.ToString();
                        logger.Info("Heartland E3 MSR (HPS-E3-M1) detected on port: " + serialPort + ", awaiting Start");
                        sp = new SerialPort(serialPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
                    }
                    else
                    {
                        throw new Exception("Heartland E3 MSR (HPS-E3-M1) detected, unable to determine COM port, please reconnect the device");
                    }
                }
                else
                {
                    throw new Exception("No available Heartland E3 MSR (HPS-E3-M1) detected, please connect scanner");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to setup Heartland E3 MSR (HPS-E3-M1)");
                // The error is logged and then rethrown, so a caller that constructs the reader
                // sees the failure instead of getting an unusable instance.
                throw;
            }
        }

        public string GetManufacturer()
        {
            return "Heartland";
        }

        public string GetSerialNumber()
        {
            return serialNumber;
        }

        public string GetMfgSerialNumber()
        {
            return string.Empty;
        }

        public override void Start()
        {
            // The handler is attached before Open so the reply to GetSerial is not missed.
            sp.DataReceived += SerialPort_DataReceived;
            if (!sp.IsOpen)
            {
                try
                {
                    sp.Open();
                    // This runs while isEnabled is still false, so the reply is routed to the
                    // serial-number branch of SerialPort_DataReceived.
                    GetSerial();
                }
                catch (UnauthorizedAccessException uaex)
                {
                    logger.Error(uaex, "An error has occurred attempting to open the Heartland E3 MSR (HPS-E3-M1) on port: " + serialPort);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An unhandled exception has occurred while attempting to Start Heartland E3 MSR (HPS-E3-M1)");
                }
            }
            // This is set even when opening the port failed; in that case Status still reports
            // false because the port is not open.
            isEnabled = true;
        }

        public override void Stop()
        {
            isEnabled = false;
            // The handler is detached before closing, so no late data is handled as a swipe.
            sp.DataReceived -= SerialPort_DataReceived;
            if (sp.IsOpen)
            {
                try
                {
                    sp.Close();
                    logger.Info("The Heartland E3 MSR (HPS-E3-M1) was successfully stopped");
                }
                catch (UnauthorizedAccessException uaex)
                {
                    logger.Error(uaex, "An error has occurred attempting to close the Heartland E3 MSR (HPS-E3-M1) on port: " + serialPort);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An unhandled exception has occurred while attempting to Stop the Heartland E3 MSR (HPS-E3-M1)");
                }
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting returns whatever characters are buffered right now, which may be
                // only part of a swipe. The byte array is used only to test its length.
                byte[] data = ASCIIEncoding.ASCII.GetBytes(sp.ReadExisting());

                if (data.Length == 0)
                    return; // nothing to do

                if (isEnabled)
                {
                    // New text is appended to cardBuffer, and the combined text is what gets
                    // parsed.
                    string buffer = cardBuffer += ASCIIEncoding.ASCII.GetString(data);
                    logger.Info(string.Format("The {0} read: {1} bytes", deviceName, buffer.Length));

                    List<string> parts = buffer.Split('|').ToList();
                    // The swipe is treated as complete once it has more than 10 '|'-separated
                    // parts, that is at least ten separators, because index 9 is read below.
                    if (parts.Count <= 10)
                        return; // the swipe's last field has not arrived yet
                    // The buffer is cleared before the event is raised, so the next swipe starts
                    // empty.
                    cardBuffer = string.Empty;
                    // Fields 1, 4 and 9 are copied as they are. Each masked track keeps the text
                    // from its '%' or ';' marker onward; for example, part 0 "ab%CD" gives
                    // Track1Masked "%CD". With no marker, the masked track is empty.
                    var cardData = new CardData
                    {
                        Track1 = parts[1],
                        Track1Masked = (parts[0].IndexOf("%") != -1) ? "%" + parts[0].Substring(parts[0].IndexOf('%') + 1) : string.Empty,
                        Track2 = parts[4],
                        Track2Masked = (parts[3].IndexOf(";") != -1) ? ";" + parts[3].Substring(parts[3].IndexOf(';') + 1) : string.Empty,
                        KeyTransmissionBlock = parts[9]
                    };
                    CardRead?.Invoke(this, cardData);
                }
                else if (data.Length == 15)
                {
                    // The first 3 bytes are dropped, and the remaining 12 are taken as the serial
                    // number.
                    serialNumber = ASCIIEncoding.ASCII.GetString(data.Skip(3).ToArray());
                    logger.Info("Heartland E3 MSR (HPS-E3-M1) - GetSerial retrieved " + serialNumber + " from the reader");
                }
                else
                {
                    logger.Error("Unable to retreive Heartland E3 MSR (HPS-E3-M1) Serial Number");
                }
            }            
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred with the Heartland E3 MSR (HPS-E3-M1) while reading a card");
                // Any parsing or port exception, such as a too-short field list, is reported to
                // listeners as MSR_READ_FAILURE.
                CardReadError?.Invoke(this, CardReadErrorTypes.MSR_READ_FAILURE);
            }
        }

        private void GetSerial()
        {
            byte[] bytes = new byte[] { 0xC2, 0x00, 0x01, 0x73 };
            // The fixed request is written, and the calling thread blocks for 250 ms so the reply
            // can be handled before Start enables swipes.
            sp.Write(bytes, 0, bytes.Length);
            // delay 250ms for serial read
            Task.Delay(250).Wait();
        }

        public override bool Status()
        {
            // With no port found, the status is false. Otherwise it reflects whether the
            // SerialPort exists and is open.
            if(string.IsNullOrEmpty(serialPort))
            {
                return false;
            }
            else
            {
                return (sp != null && sp.IsOpen);
            }
        }
    }
}
