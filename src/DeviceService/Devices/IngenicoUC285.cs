/*
 * Wraps an Ingenico iUC285 payment terminal through the static RBA_API of RBA_SDK and turns the
 * terminal's messages into CardRead and CardReadError events. The constructor locates the device's
 * COM port, initializes the SDK and registers DataHandler plus connect and disconnect callbacks.
 * Start connects and launches a background monitor. The connect callback reads serial numbers and
 * arms a swipe-only transaction through EnableCardSwipes. StartEmv instead starts a swipe, chip
 * and contactless transaction. DataHandler is a state machine over completion, info and POP
 * messages. Those handlers share the chipInsert, chipData, FallBack, contactless and msd fields,
 * and most paths end by calling EnableCardSwipes to reset the terminal.
 */
using RBA_SDK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceService.Devices
{
    public class IngenicoUC285 : DeviceAbstract, iCardReader, iEmvReader
    {
        private static readonly NLog.Logger ingenicoLogger = NLog.LogManager.GetLogger("ingenicoLog");

        // device information
        private string serialPort;
        private string manufacturer = "Ingenico";
        private string serialNumber = "0000000UN000000";
        private string mfgSerialNumber = "00000000";
        private const string deviceName = "Ingenico iUC285";
        private const string deviceId = @"USBVCOM\VID_0B00&PID_0057";
        private const int DefaultBaudRate = 115200;
        private const int DefaultDataBits = 8;
        private const System.IO.Ports.Parity DefaultParity = System.IO.Ports.Parity.None;
        private const System.IO.Ports.StopBits DefaultStopBits = System.IO.Ports.StopBits.One;
        /// <summary>
        /// These service codes mark a swiped card as chip-capable. The code reads the service code
        /// as the three characters starting five places after the '=' in Track2. For example,
        /// "=YYMM201" gives "201".
        /// </summary>
        private List<string> chipServiceCodes = new List<string>()
        {
            "201", "601"
        };

        /// <summary>
        /// Keys are matched as prefixes with StartsWith, against an AID for chip reads or against
        /// Track2 for swipes. The value of the first match found is used, and "UNKNOWN" when
        /// nothing matches.
        /// </summary>
        private Dictionary<string, string> cardBrandLookup = new Dictionary<string, string>
        {
            {"A0000000031010", "VISA"},
            {"A0000000041010", "MASTERCARD"},
            {"A0000001523010", "DISCOVER"},
            {"A00000002501", "AMERICAN EXPRESS"},
            {"6011", "DISCOVER"},
            {"622", "DISCOVER"},
            {"64", "DISCOVER"},
            {"65", "DISCOVER"},
            {"5", "MASTERCARD"},
            {"2", "MASTERCARD"},
            {"4", "VISA"},
            {"34", "AMERICAN EXPRESS"},
            {"37", "AMERICAN EXPRESS"}
        };

        private string cardSwipeText = "Swipe Loyalty Card";
        private string checkoutText = "Insert, Swipe, Tap Card, or Phone";
        /// <summary>
        /// Setting this resets the terminal and restarts swipe-only mode right away, through
        /// EnableCardSwipes.
        /// </summary>
        public string CardSwipeText
        {
            get { return cardSwipeText; }
            set
            {
                cardSwipeText = value;
                EnableCardSwipes();
            }
        }

        /// <summary>
        /// Setting this also calls EnableCardSwipes. That restarts swipe-only mode showing
        /// CardSwipeText; the new text is shown only on the next StartEmv.
        /// </summary>
        public string CheckoutText
        {
            get { return checkoutText; }
            set
            {
                checkoutText = value;
                EnableCardSwipes();
            }
        }

        /// <summary>
        /// Counts chip failures. The first failure sets CHIP_FAILED_PREV_SUCCESS, a second sets
        /// CHIP_FAILED_PREV_FAILED, and further failures leave it there. A successful "Q"
        /// completion resets it to NONE. Any value other than NONE lets a chip-capable swipe
        /// through, with its fallback marked.
        /// </summary>
        public FallBackStatus FallBack;
        /// <summary>
        /// When FallBack is still NONE, this decides whether a chip-capable swipe is accepted or
        /// rejected with MSR_USE_CHIP.
        /// </summary>
        public bool MsrFallbackEnabled;
        /// <summary>
        /// Set when a POP arrives with status "18", and cleared by EnableCardSwipes. While true,
        /// EMV data is held in chipData instead of being sent at once.
        /// </summary>
        private bool chipInsert = false;
        /// <summary>
        /// Holds chip EMV data until the next POP message, which raises CardRead with it.
        /// </summary>
        private CardData chipData;

        private System.Threading.CancellationTokenSource cts;
        private Task StatusMonitor;
        private SETTINGS_COMMUNICATION CommSet;
        /// <summary>
        /// Set from the completion type ("q" or "C") and copied into the next EMV CardData built
        /// from an info response.
        /// </summary>
        private bool contactless = false;
        /// <summary>
        /// When true, a successful completion of type "C" is processed like a swipe. When false, it
        /// raises MSR_READ_FAILURE.
        /// </summary>
        private bool msd;

        public event EventHandler<CardData> CardRead;
        public event EventHandler<CardReadErrorTypes> CardReadError;

        public IngenicoUC285()
        {
            try
            {
                ingenicoLogger.Debug("IngenicoUC285 Instantiated looking for DeviceID = USBVCOM\\VID_0B00&PID_0057");

                var comports = DeviceService.FindPnPDevice("DeviceID", deviceId);
                if (comports.Any())
                {
                    if (comports.Count > 1)
                    {
                        ingenicoLogger.Warn("Multiple Ingenico iUC285s detected, Selecting the first available device from the list");
                    }
                    var comPort = comports.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).FirstOrDefault();
                    if (comPort != null && comPort.TryGetValue("Port", out object port))
                    {
                        serialPort = port.ToString();
                        ingenicoLogger.Info("Ingenico iUC285 detected on port: " + serialPort + ", awaiting Start");
                        // The SDK is initialized and its callbacks registered once, here. Connect
                        // later reuses CommSet, which points at the detected port with
                        // auto-detection turned off.
                        RBA_API.Initialize();
                        RBA_API.pinpadHandler = new PinPadMessageHandler(DataHandler);
                        RBA_API.SetNotifyRbaConnected(connectHandler);
                        RBA_API.SetNotifyRbaDisconnected(disconnectHandler);

                        CommSet = new SETTINGS_COMMUNICATION();
                        CommSet.interface_id = 1;
                        CommSet.rs232_config.AutoDetect = 0;
                        CommSet.rs232_config.ComPort = serialPort;
                    }
                    else
                    {
                        string message = "Ingenico iUC285 detected, unable to determine COM port, please reconnect the device";
                        ingenicoLogger.Debug(message);
                        throw new Exception(message);
                    }
                }
                else
                {
                    string message = "No available Ingenico iUC285 detected, please connect scanner";
                    ingenicoLogger.Debug(message);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                ingenicoLogger.Error(ex, "An unhandled exception has occurred while attempting to setup Ingenico iUC285");
                throw;
            }
        }

        public string GetManufacturer()
        {
            return manufacturer;
        }

        public string GetSerialNumber()
        {
            return serialNumber;
        }

        public string GetMfgSerialNumber()
        {
            return mfgSerialNumber;
        }

        public void SetOffline()
        {            
            // A reset with no new transaction afterwards, so the terminal stops prompting for
            // cards until EnableCardSwipes or StartEmv runs.
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_RESET);
        }

        /// <summary>
        /// Resets the terminal, then starts a transaction that accepts only swipes ("M") and shows
        /// CardSwipeText. It also clears the chip state, so any chip data held but not yet sent is
        /// dropped.
        /// </summary>
        public void EnableCardSwipes()
        {
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_RESET);
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSACTION_SCREENTEXT, CardSwipeText);
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSACTION_TYPES, "M");
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_STARTTRANS);
            chipInsert = false;
            chipData = null;
        }

        private string GetStatus()
        {
            string status = string.Empty;
            // An empty string is returned when the command fails. RunStatusMonitor treats that as
            // a lost connection.
            ERROR_ID retval = RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_GETSTATUS);
            if (retval == ERROR_ID.PP_ERR_OK)
            {
                status = RBA_API.GetParam(PARAMETER_ID.ID_PP_STATUS);
                ingenicoLogger.Debug(string.Format("{0} GetStatus() {1} => {2}", deviceName, retval, status));
            }
            else
            {
                ingenicoLogger.Error(string.Format("{0} GetStatus() returned an Error {1}", deviceName, retval));
            }
            return status;
        }

        /// <summary>
        /// Runs on its own long-running task until Stop cancels the token. WaitOne on the token's
        /// handle returns early when cancellation happens, so neither wait delays shutdown.
        /// </summary>
        private void RunStatusMonitor()
        {
            // wait a minute for the initial setup
            cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 1, 0));
            while (!cts.IsCancellationRequested)
            {
                string status = GetStatus();
                if (string.IsNullOrEmpty(status))
                {
                    ingenicoLogger.Error("Ingenico iUC285 - Connnection went away, restarting");
                    // Reconnecting relies on connectHandler, called by the SDK, to re-read serial
                    // numbers and rearm swipes.
                    Connect();
                }
                else if (status == "00")
                {
                    ingenicoLogger.Error("Ingenico iUC285 - Status is Offline, re-enable card swipes");
                    // Status "00" is answered by restarting the swipe transaction, not by
                    // reconnecting.
                    EnableCardSwipes();
                }
                // wait 5 minutes and check status again
                cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 5, 0));
            }
        }

        public override void Start()
        {
            try
            {
                // If Connect throws, the exception is caught below before cts is created, and no
                // monitor task is started.
                Connect();
                cts = new CancellationTokenSource();
                StatusMonitor = new Task(() => { RunStatusMonitor(); }, cts.Token, TaskCreationOptions.LongRunning);
                StatusMonitor.Start();
            }
            catch (Exception ex)
            {
                ingenicoLogger.Error(ex, "An unhandled exception has occurred while attempting to Start Ingenico iUC285");
            }
        }

        private void Connect()
        {
            ERROR_ID retval = RBA_API.Connect(CommSet);
            // An existing connection is only logged. No method here throws on connection failure;
            // recovery is left to the status monitor.
            if (retval == ERROR_ID.PP_ERR_INTFACE_ALREADY_CONNECTED)
            {
                ingenicoLogger.Error("Ingenico iUC285 Already Connected");
            }
            else if (retval == ERROR_ID.PP_ERR_OK)
            {
                ingenicoLogger.Info("Ingenico iUC285 Connected Successfully");
            }
            else
            {
                ingenicoLogger.Error("Ingenico iUC285 Connection Failed");
            }
        }

        public override void Stop()
        {
            try
            {
                // Cancelling first stops the monitor from reconnecting while the terminal is being
                // reset and disconnected.
                cts.Cancel();
                RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_RESET);
                RBA_API.Disconnect();                
                ingenicoLogger.Info("The Ingenico iUC285 was successfully stopped");
            }
            catch (Exception ex)
            {
                ingenicoLogger.Error(ex, "An unhandled exception has occurred while attempting to Stop the Ingenico iUC285");
            }
        }
        private void GetSerial()
        {                
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_GET_SN);
            // The manufacturer serial number is taken from the ID_PP_MERCHANT_ID parameter of the
            // serial-number response.
            mfgSerialNumber = RBA_API.GetParam(PARAMETER_ID.ID_PP_MERCHANT_ID);
            serialNumber = RBA_API.GetParam(PARAMETER_ID.ID_PP_SERIAL_NO);
            ingenicoLogger.Info("GetSerial() - Serial Number:" + serialNumber + " Mfg Serial Number:" + mfgSerialNumber);
        }
        public void RebootTerminal()
        {
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_REBOOTPP);
            ingenicoLogger.Info("RebootTerminal (M97_REBOOT) called");
        }

        /// <summary>
        /// True once a COM port was found at construction. It does not check whether the terminal
        /// is currently connected.
        /// </summary>
        public override bool Status()
        {
            if (string.IsNullOrEmpty(serialPort))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Called by the SDK for each terminal message. A chip card usually arrives as: POP with
        /// status "18" (insert), INFORESP (EMV tags stored in chipData), then POP (removal), which
        /// sends CardRead. A tap sends its INFORESP while chipInsert is false, so it is sent at
        /// once.
        /// </summary>
        private void DataHandler(MESSAGE_ID msgID)
        {
            CardData emvCardData;
            switch (msgID)
            {
                case MESSAGE_ID.ID_RSP_COMPLETIONRESP:
                    string success = RBA_API.GetParam(PARAMETER_ID.ID_TRANSRESP_RESULTCODE);
                    string cardType = RBA_API.GetParam(PARAMETER_ID.ID_TRANSRESP_TRANSACTIONTYPE);
                    ingenicoLogger.Info("Ingenico iUC285 - Card Read (" + cardType + ":" + ((success == "0") ? "Success" : "Fail") + ")");
                    // Result code "0" means success. Any other value takes the error branch at the
                    // end of this case.
                    if (success == "0")
                    {
                        // Swipes, and contactless MSD reads when msd is on, carry track data in
                        // the completion response itself.
                        if (cardType.Equals("M") || (msd && cardType.Equals("C")))
                        {
                            var cd = new CardData
                            {
                                Track1Masked = RBA_API.GetParam(PARAMETER_ID.ID_TRANSRESP_TRACK1MASKEDDATA),
                                Track2Masked = RBA_API.GetParam(PARAMETER_ID.ID_TRANSRESP_TRACK2MASKEDDATA),
                                Fallback = FallBackStatus.NONE,
                                Contactless = cardType.Equals("C")
                            };                            
                            // Encrypted data is ':'-separated. Field 0 is the key serial number,
                            // field 1 selects the layout, and field 3 is the payload. In this
                            // branch CardRead is raised without brand or service-code checks.
                            string encryptedData = RBA_API.GetParam(PARAMETER_ID.ID_TRANSRESP_ENCDATA);

                            if (!string.IsNullOrEmpty(encryptedData))
                            {
                                string[] encryptedBlocks = encryptedData.Split(':');
                                cd.KeySerialNumber = encryptedBlocks[0];
                                if (encryptedBlocks[1] == "1")
                                {
                                    cd.Track1 = encryptedBlocks[3];
                                }
                                else if (encryptedBlocks[1] == "2")
                                {
                                    cd.Track2 = encryptedBlocks[3];
                                }
                                else if (encryptedBlocks[1] == "4")
                                {
                                    // Layout "4" holds both tracks. For example, a 40-character
                                    // payload gives Track1 its first 16 characters and Track2 the
                                    // remaining 24.
                                    cd.Track1 = encryptedBlocks[3].Substring(0, 16);
                                    cd.Track2 = encryptedBlocks[3].Substring(16);
                                }
                                CardRead?.Invoke(this, cd);
                            }
                            else
                            {                                
                                // With no encrypted data, the terminal is queried for info index
                                // "91". Only values "4", "5" and "6" lead to loading card data
                                // block 1, and the masked Track2 and the KSN parameter are used
                                // only if the block status is "0".
                                RBA_API.SetParam(PARAMETER_ID.ID_GETPARAMLIST_INDEX1, "91");
                                RBA_API.SetParam(PARAMETER_ID.ID_GETPARAMLIST_COUNT, "1");
                                RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_INFO);
                                string tmv = RBA_API.GetParam(PARAMETER_ID.ID_RECEIVED_DEVICE_ID);
                                if (tmv == "4" || tmv == "5" || tmv == "6")
                                {
                                    RBA_API.SetParam(PARAMETER_ID.ID_LOAD_INDEX, "1");
                                    RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_GETCARDDATABLOCKPARAM);
                                    if (RBA_API.GetParam(PARAMETER_ID.ID_CARDDATABLOCK_STATUS) == "0")
                                    {
                                        cd.Track2 = cd.Track2Masked;
                                        cd.KeyTransmissionBlock = RBA_API.GetParam(PARAMETER_ID.ID_PP_KSN);
                                    }
                                }

                                // find serviceCode
                                int serviceSeparator = cd.Track2.IndexOf("=");
                                if (serviceSeparator > -1)
                                {
                                    if (cd.Track2.Length >= serviceSeparator + 7)
                                    {
                                        // Brand is found by prefix against Track2, and "UNKNOWN"
                                        // when nothing matches.
                                        cd.Brand = cardBrandLookup.Where(x => cd.Track2.StartsWith(x.Key)).Select(x => x.Value).FirstOrDefault() ?? "UNKNOWN";
                                        string serviceCode = cd.Track2.Substring(serviceSeparator + 5, 3);

                                        // Track2Masked is wrapped in ';' and '?' sentinels before
                                        // any event is raised on this path.
                                        cd.Track2Masked = ";" + cd.Track2Masked + "?";
                                        // process based on service code
                                        if (FallBack == FallBackStatus.NONE && chipServiceCodes.Contains(serviceCode))
                                        {
                                            if (MsrFallbackEnabled)
                                            {
                                                CardRead?.Invoke(this, cd);
                                            }
                                            else
                                            {
                                                CardReadError?.Invoke(this, CardReadErrorTypes.MSR_USE_CHIP);
                                                ingenicoLogger.Error("CardReadError - MSR use CHIP for transaction");
                                            }
                                        }
                                        else if (chipServiceCodes.Contains(serviceCode))
                                        {
                                            cd.Fallback = FallBack;
                                            ingenicoLogger.Error("CardRead - MSR fallback selected for transaction");
                                            CardRead?.Invoke(this, cd);
                                        }
                                        else
                                        {
                                            CardRead?.Invoke(this, cd);
                                        }
                                    }
                                    else
                                    {
                                        // This runs when the '=' is found but fewer than 7
                                        // characters follow it, so the service code is not read.
                                        CardReadError?.Invoke(this, CardReadErrorTypes.MSR_READ_FAILURE);
                                        ingenicoLogger.Warn(string.Format("CardReadError - Track2 length too small - Length:{0}", serviceSeparator + 7));
                                    }
                                }
                                else
                                {
                                    // if card read and can't find separator.. then either error on track2 OR a SV card
                                    cd.Track2Masked = ";" + cd.Track2Masked + "?";
                                    // Without '=', the card is still reported, with no brand and
                                    // no service-code check.
                                    CardRead?.Invoke(this, cd);
                                    ingenicoLogger.Error("MSR missing '=' separator in Track2 - possibly SV");
                                }
                            }
                            
                            // reset the reader after read
                            EnableCardSwipes();
                        }
                        else
                        {
                            // Other successful types start or continue an EMV flow without raising
                            // an event here. The card data comes later in an INFORESP message.
                            contactless = (cardType.Equals("q") || cardType.Equals("C"));
                            if (cardType.Equals("Q"))
                            {
                                FallBack = FallBackStatus.NONE;
                            }
                            if (!msd && cardType.Equals("C"))
                            {
                                CardReadError?.Invoke(this, CardReadErrorTypes.MSR_READ_FAILURE);
                                ingenicoLogger.Error("Card Read Error - MSD Disabled - please use chip/swipe");
                            }
                        }
                    }
                    else
                    {
                        // reset the reader after an error
                        EnableCardSwipes();
                        // assume chip failed EMV_READ_FAILURE / MSR_READ_FAILURE
                        if (cardType.Equals("Q") || cardType.Equals("S"))
                        {
                            // A failed "Q" or "S" completion counts as a chip failure and moves
                            // FallBack one step, allowing a later chip-capable swipe.
                            CardReadError?.Invoke(this, CardReadErrorTypes.EMV_READ_FAILURE);
                            ingenicoLogger.Error("CardReadError - EMV READ FAILURE - Addressing fallback");
                            // set chipFallback flags
                            if (FallBack == FallBackStatus.NONE)
                            {
                                // first occurance of failure
                                FallBack = FallBackStatus.CHIP_FAILED_PREV_SUCCESS;
                            }
                            else if (FallBack == FallBackStatus.CHIP_FAILED_PREV_SUCCESS)
                            {
                                // second occurance of failure
                                FallBack = FallBackStatus.CHIP_FAILED_PREV_FAILED;
                            }
                        }
                        else if (cardType.Equals("q"))
                        {
                            // no action.. error some sort of timeout or physical card removal
                            CardReadError?.Invoke(this, CardReadErrorTypes.EMVCL_READ_FAILURE);
                            ingenicoLogger.Error("CardReadError - EMVCL READ FAILURE");
                        }
                        else if (cardType.Equals("M"))
                        {
                            CardReadError?.Invoke(this, CardReadErrorTypes.MSR_READ_FAILURE);
                            ingenicoLogger.Error("CardReadError - MSR READ FAILURE");
                        }
                    }                    
                    break;
                case MESSAGE_ID.ID_RSP_INFORESP:
                    // Each tag is read in turn until GetTagParamLen returns 0. Known tags fill
                    // CardData fields, and only tags in tagList are added to EmvTags.
                    byte[] data = new byte[1];
                    string tmv_outcome = string.Empty;
                    string error_code = string.Empty;
                    string errorMessage = string.Empty;
                    emvCardData = new CardData();
                    emvCardData.Contactless = contactless;
                    int length;
                    while ((length = RBA_API.GetTagParamLen(msgID)) > 0)
                    {
                        int tag = RBA_API.GetTagParam(msgID, out data);
                        string stringDataHex = ByteArrayToString(data);
                        List<string> tagList = new List<string>();

                        tagList.Add("9F40");
                        tagList.Add("9F02");
                        tagList.Add("9F03");
                        tagList.Add("9F26");
                        tagList.Add("82");
                        tagList.Add("50");
                        tagList.Add("9F12");
                        tagList.Add("5F34");
                        tagList.Add("9F36");
                        tagList.Add("9F07");
                        tagList.Add("9F08");
                        tagList.Add("9F09");
                        tagList.Add("8A");
                        tagList.Add("9F34");
                        tagList.Add("9F27");
                        tagList.Add("9F1E");
                        tagList.Add("9F0D");
                        tagList.Add("9F0E");
                        tagList.Add("9F0F");
                        tagList.Add("5F28");
                        tagList.Add("9F39");
                        tagList.Add("FFC6");
                        tagList.Add("FFC7");
                        tagList.Add("FFC8");
                        tagList.Add("9F33");
                        tagList.Add("9F1A");
                        tagList.Add("9F35");
                        tagList.Add("95");
                        tagList.Add("5F2A");
                        tagList.Add("9A");
                        tagList.Add("9B");
                        tagList.Add("9F21");
                        tagList.Add("9C");
                        tagList.Add("9F37");
                        tagList.Add("4F");
                        tagList.Add("9F06");
                        tagList.Add("9F7C");
                        tagList.Add("84");
                        tagList.Add("9F6E");
                        tagList.Add("9F4C");
                        tagList.Add("9F10");
                        tagList.Add("9F5B");
                        tagList.Add("9F41");
                        // Tags are compared as uppercase hex with at least two digits; for
                        // example, 0x57 gives "57" and 0x9F06 gives "9F06".
                        if (tag.ToString("X2") == "57")
                        {
                            emvCardData.Track2Masked = ByteArrayToString(data);
                            // The hex text is turned into track format by mapping 'D' to '=' and
                            // 'F' to '?'. For example, hex "12D34F" becomes ";12=34?", and a
                            // trailing '?' is added when missing.
                            emvCardData.Track2Masked = ";" + emvCardData.Track2Masked.Replace("D", "=").Replace("F", "?");
                            emvCardData.Track2Masked = (!emvCardData.Track2Masked.EndsWith("?")) ? emvCardData.Track2Masked += "?" : emvCardData.Track2Masked;
                        }
                        if (tag.ToString("X2") == "FF1F")
                        {
                            emvCardData.Track2 = ASCIIEncoding.ASCII.GetString(data);
                        }
                        if (tag.ToString("X2") == "FF20")
                        {
                            emvCardData.KeyTransmissionBlock = ASCIIEncoding.ASCII.GetString(data);
                        }
                        if (tag.ToString("X2") == "FF21")
                        {
                            emvCardData.KeySerialNumber = ASCIIEncoding.ASCII.GetString(data);
                        }
                        // Tags 1003, 1010 and 1012 are not copied to the card. They hold the
                        // outcome, error text and error code checked after the loop.
                        if (tag.ToString("X2") == "1003")
                        {
                            tmv_outcome = ASCIIEncoding.ASCII.GetString(data);
                        }
                        if (tag.ToString("X2") == "1010")
                        {
                            errorMessage = ASCIIEncoding.ASCII.GetString(data);
                        }
                        if (tag.ToString("X2") == "1012")
                        {
                            error_code = ASCIIEncoding.ASCII.GetString(data);
                        }
                        if (tagList.Contains(tag.ToString("X2")))
                        {
                            if (tag.ToString("X2") == "50")
                            {
                                emvCardData.Application = ASCIIEncoding.ASCII.GetString(data);
                            }
                            if(tag.ToString("X2") == "9F06")
                            {
                                emvCardData.Aid = ByteArrayToString(data);
                                emvCardData.Brand = cardBrandLookup.Where(x => emvCardData.Aid.StartsWith(x.Key)).Select(x => x.Value).FirstOrDefault() ?? "UNKNOWN";
                            }
                            // Each kept tag is appended as tag hex, then length as two hex digits,
                            // then value hex. For example, 0x9F02 with 6 bytes gives "9F02", "06"
                            // and 12 hex characters.
                            emvCardData.EmvTags += tag.ToString("X2") + length.ToString("X2") + stringDataHex;
                        }
                        else
                        {
                            ingenicoLogger.Debug(tag.ToString("X2") + " Excluded");
                        }
                        ingenicoLogger.Debug("Tag " + tag.ToString("X2") + " Length = " + length.ToString());
                    }
                    // Error code "04" is checked first and raises a contactless decline, whatever
                    // the outcome tag says.
                    if (error_code.Equals("04"))
                    {
                        ingenicoLogger.Error("Chip Read: Contactless Outcome Decline");
                        CardReadError?.Invoke(this, CardReadErrorTypes.EMVCL_NORMAL_DECLINE);
                        EnableCardSwipes();
                    }
                    else if (tmv_outcome.Equals("E"))
                    {
                        ingenicoLogger.Error("Chip Read: Confirmation Response Error: " + errorMessage);
                        // "CNSUP" moves the same FallBack counter as a failed chip completion. Any
                        // other error text is reported as a contactless read failure.
                        if (errorMessage.Equals("CNSUP"))
                        {
                            ingenicoLogger.Error("Chip Read: CARD Not Supported (CNSUP) - msr fallback");
                            CardReadError?.Invoke(this, CardReadErrorTypes.CHIP_FALLBACK_MSR);
                            // set chipFallback flags
                            if (FallBack == FallBackStatus.NONE)
                            {
                                // first occurance of failure
                                FallBack = FallBackStatus.CHIP_FAILED_PREV_SUCCESS;

                            }
                            else if (FallBack == FallBackStatus.CHIP_FAILED_PREV_SUCCESS)
                            {
                                // second occurance of failure
                                FallBack = FallBackStatus.CHIP_FAILED_PREV_FAILED;
                            }
                        } else
                        {
                            CardReadError?.Invoke(this, CardReadErrorTypes.EMVCL_READ_FAILURE);
                        }
                        EnableCardSwipes();
                    }
                    else
                    {
                        // if an emv transaction was previously queued, then we pull card before removing
                        if (!chipInsert)
                        {
                            // if chipInsert false, means we got the tap data before the message Pop
                            ingenicoLogger.Info("Tap Payment - Sending CardRead");
                            CardRead?.Invoke(this, emvCardData);
                            EnableCardSwipes();
                        }
                        else
                        {
                            // get the chip data
                            chipData = emvCardData;
                        }
                    }                        
                    break;                    
                case MESSAGE_ID.ID_RSP_POP:
                    // The status is read on every POP, including removals while chipInsert is
                    // true, where it is not used.
                    string status = GetStatus();
                    if (!chipInsert)
                    {
                        // When no chip transaction is active, status "18" starts tracking a chip
                        // insert; any other status resets the reader.
                        if (status == "18")
                        {
                            ingenicoLogger.Info("Ingenico iUC285 Chip Insert EMV detected");
                            // set flag for Chip Inserted
                            chipInsert = true;
                            // clear chip data if exists
                            chipData = null;
                        }
                        else 
                        {
                            ingenicoLogger.Error("Ingenico iUC285 Chip removal outside of EMV - reset reader");
                            EnableCardSwipes();
                        }
                    }
                    // This is reached on the removal POP after an INFORESP stored chipData.
                    // EnableCardSwipes then clears both chipData and chipInsert.
                    if (chipData != null)
                    {
                        ingenicoLogger.Info("Ingenico iUC285 Chip Removal with pending transaction detected - sending cardread event");
                        CardRead?.Invoke(this, chipData);
                        // clear chip data and reset the device
                        EnableCardSwipes();
                    }                     
                    break;
                default:
                    ingenicoLogger.Debug("Ingenico iUC285 DataHandler sent message ID: " + msgID.ToString());
                    break;
            }
        }

        /// <summary>
        /// Runs on each SDK connect, including reconnects from the monitor, so serial numbers are
        /// refreshed and swipe mode is re-armed every time.
        /// </summary>
        private void connectHandler()
        {
            ingenicoLogger.Debug("Ingenico iUC285 Connected Event");
            GetSerial();
            EnableCardSwipes();
        }

        private void disconnectHandler()
        {
            ingenicoLogger.Debug("Ingenico iUC285 Disconnected Event");
        }

        /// <summary>
        /// Uppercase hex, two characters per byte. For example, {0x9F, 0x02} gives "9F02", and an
        /// empty array gives "".
        /// </summary>
        private string ByteArrayToString(byte[] data)
        {
            StringBuilder hex = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                hex.AppendFormat("{0:X2}", b);
            }
            return hex.ToString();

        }
        public bool IsNFCEnabled()
        {
            // Reads info index "8" and reports true only when the returned value is "9".
            RBA_API.SetParam(PARAMETER_ID.ID_GETPARAMLIST_INDEX1, "8");
            RBA_API.SetParam(PARAMETER_ID.ID_GETPARAMLIST_COUNT, "1");
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_INFO);
            return RBA_API.GetParam(PARAMETER_ID.ID_RECEIVED_DEVICE_ID) == "9";
        }

        public void StartEmv()
        {
            // The amount is set before the transaction starts. Transaction types "MSC" widen the
            // accepted inputs beyond the swipe-only "M" used by EnableCardSwipes.
            SetAmount();
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSACTION_SCREENTEXT, CheckoutText);
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSACTION_TYPES, "MSC");
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_STARTTRANS);

        }

        public void SetAmount()
        {
            //Currency Code
            RBA_API.SetParam(PARAMETER_ID.ID_EMV_TAG_VAL_CURRENCY_CODE, "01");
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_SET_EMV_TAG_CURRENCYCODE);
            //Set Amount
            RBA_API.SetParam(PARAMETER_ID.ID_EMV_TAG_VAL_AMOUNT, "100");  // $1
            RBA_API.ProcessMessage(MESSAGE_ID.ID_CMD_SET_EMV_TAG_AMOUNT);
        }
        public void StopEmv()
        {
            // Stopping EMV only rearms swipe-only mode. Any chip data held but not yet sent is
            // cleared.
            ingenicoLogger.Info("Ingenico iUC285 StopEmv");

            EnableCardSwipes();
        }

        public bool SetMSD(bool msd)
        {
            // This flag is read at the next completion response. Returning it lets the caller
            // confirm the value stored.
            this.msd = msd;
            return this.msd;
        }
    }
}
