/*
 * Drives a bill validator through the MPOST Acceptor and reports accepted bills as BillInserted
 * events. The constructor settles the serial port, taking it from configuration or else finding it
 * by hardware ID, and throws when neither gives one, so every constructed instance holds a wired
 * Acceptor. Start subscribes to stacked-bill notifications and opens the port, and Stop undoes
 * both. EnableAcceptance and SetBillValueEnables only act on a connected device. Jam, cheat and
 * cash box events are forwarded as DeviceAlert; the other device events are only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Management;
using System.Threading;
using ConfigurationService;
using MPOST;
using NLog;

namespace DeviceService.Devices
{
    public class AE281U5M : DeviceAbstract, iBillValidator
    {
		private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<BillValidatorEventArgs> BillInserted;
        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        /// <summary>
        /// Created in the constructor once a port is known; every handler and public method below
        /// reads or drives this single Acceptor.
        /// </summary>
        private Acceptor validator;
        private const string deviceName = "MEI Bill Validator";
        private string serialPort;
        private CancellationTokenSource cts = new CancellationTokenSource();

        public AE281U5M(iConfigurationService configurationService)
        {
            // A configured port takes precedence; hardware detection runs only when this setting
            // is null or empty.
            var port = configurationService.GetValue(SettingNames.DEVICES_BILLVALIDATORPORT);
            if(!string.IsNullOrEmpty(port))
            {
                serialPort = port;
                logger.Info($"MEI Bill Validator configured to use port: {serialPort}, awaiting Start");
            }
            else
            {
                // Searches Plug and Play devices whose DeviceID matches this hardware ID pattern;
                // each result exposes its properties by key.
                var validatorDevices = DeviceService.FindPnPDevice("DeviceID", @"USB\VID_0BED&PID_1101");

                if (validatorDevices.Any())
                {
                    // With several matches the choice is only logged; the first entry carrying a
                    // non-empty Port is used.
                    if (validatorDevices.Count > 1)
                    {
                        logger.Warn($"Multiple MEI Bill Validators detected, Selecting the first available device from the list");
                    }

                    // Entries lacking a Port key, or with an empty value, are skipped, so a device
                    // that is present but has no COM port mapping falls through to the exception
                    // below. This local shadows the field of the same name; the field is assigned
                    // further down.
                    var validator = validatorDevices.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).FirstOrDefault();
                    if (validator != null && validator.TryGetValue("Port", out var comPort))
                    {
                        serialPort = comPort.ToString();
                        logger.Info($"MEI Bill Validator detected on port: {serialPort}, awaiting Start");
                    }
                    else
                    {
                        // BillValidator.Factory catches this and substitutes MockBillValidator.
                        throw new Exception($"MEI Bill Validator detected, unable to determine COM port, please reconnect the device");
                    }
                }
                else
                {
                    throw new Exception($"No available MEI Bill Validator detected, please connect scanner");
                }
            }

            // Always true on reaching here, because each path that leaves serialPort empty throws.
            // These handlers are attached once for the object's life, while the stacked-bill
            // handler is attached and removed by Start and Stop.
            if (!string.IsNullOrEmpty(serialPort))
            {
                validator = new Acceptor();
                validator.OnConnected += Validator_OnConnected;
                validator.OnDisconnected += Validator_OnDisconnected;
                validator.OnCashBoxRemoved += Validator_OnCashBoxRemoved;
                validator.OnCashBoxAttached += Validator_OnCashBoxAttached;
                validator.OnCashBoxCleanlinessDetected += Validator_OnCashBoxCleanlinessDetected;
                validator.OnFailureDetected += Validator_OnFailureDetected;
                validator.OnFailureCleared += Validator_OnFailureCleared;
                validator.OnCheated += Validator_OnCheated;
                validator.OnJamDetected += Validator_OnJamDetected;
                validator.OnJamCleared += Validator_OnJamCleared;
                validator.OnStackerFull += Validator_OnStackerFull;
                validator.OnStackerFullCleared += Validator_OnStackerFullCleared;
                validator.OnRejected += Validator_OnRejected;
                validator.OnReturned += Validator_OnReturned;
            }
        }

        private void Validator_OnStackerFullCleared(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has cleared the Bill Stacker full event");
        }

        private void Validator_OnStackerFull(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has detected the Bill Stacker is full");
        }

        private void Validator_OnJamCleared(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has detected a Jammed Bill Cleared");
        }

        private void Validator_OnJamDetected(object sender, EventArgs e)
        {
            // Only jams, cheats and cash box changes reach DeviceAlert listeners; each alert
            // carries the alert name and an empty message.
            DeviceAlert?.Invoke(this, new DeviceAlertArgs(nameof(DevicesDeviceAlerts.JammedBillDetected),""));
            logger.Error("MEI Bill Validator has detected a Jammed Bill");
        }

        private void Validator_OnFailureCleared(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has cleared a detected failure");
        }

        private void Validator_OnFailureDetected(object sender, EventArgs e)
        {
            logger.Error("MEI Bill Validator has detected a failure");
        }

        private void Validator_OnCheated(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs(nameof(DevicesDeviceAlerts.Cheated),""));
            logger.Error("MEI Bill Validator has detected a Cheated event");
        }

        private void Validator_OnCashBoxCleanlinessDetected(object sender, CashBoxCleanlinessEventArgs e)
        {
            logger.Info("MEI Bill Validator has detected a Cash Box Cleanliness issue");
        }

        private void Validator_OnCashBoxAttached(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs(nameof(DevicesDeviceAlerts.CashBoxAttached),""));
            logger.Info("MEI Bill Validator has had its Cash Box Attached");
        }

        private void Validator_OnCashBoxRemoved(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs(nameof(DevicesDeviceAlerts.CashBoxRemoved),""));
            logger.Info("MEI Bill Validator has had its Cash Box Removed");
        }

        private void Validator_OnDisconnected(object sender, EventArgs e)
        {
            logger.Warn("MEI Bill Validator has been disconnected");
        }

        /// <summary>
        /// AutoStack is set on every connect event, so it is reapplied after a disconnect and
        /// reconnect.
        /// </summary>
        private void Validator_OnConnected(object sender, EventArgs e)
        {
            ((Acceptor)sender).AutoStack = true;

            logger.Info($"MEI Bill Validator (SN#: {((Acceptor)sender).DeviceSerialNumber}) connected, enabling AutoStack");
        }

        private void Validator_OnRejected(object sender, EventArgs e)
        {
            logger.Warn("MEI Bill Validator rejected a bill");
        }

        private void Validator_OnReturned(object sender, EventArgs e)
        {
            logger.Warn("MEI Bill Validator returned a bill");
        }

        /// <summary>
        /// Subscribes the stacked-bill handler before opening, so stack events from the new
        /// connection are caught. An already connected device is left as is. Open failures are
        /// logged and not rethrown, so callers learn of them only through Status.
        /// </summary>
        public override void Start()
        {
            validator.OnStackedWithDocInfo += Validator_OnStackedWithDocInfo;
            if (!validator.Connected)
            {
                try
                {
                    validator.Open(serialPort);
                    logger.Info($"MEI Bill Validator Started Successfully on port: {serialPort}");
                }
                catch (UnauthorizedAccessException uex)
                {
                    logger.Error(uex, $"An error has occurred attempting to open the MEI Bill Validator on port: {serialPort}");
                }
                catch(Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to start MEI Bill Validator");
                }
            }
        }

        /// <summary>
        /// Reads DocType and Bill from the Acceptor at event time rather than from the event args.
        /// Denomination truncates the bill's double value to int, so 20.0 becomes 20.
        /// </summary>
        public void Validator_OnStackedWithDocInfo(object sender, EventArgs e)
        {
                BillInserted?.Invoke(this, new BillValidatorEventArgs() { DocumentType = validator.DocType.ToString(), Denomination = (int)validator.Bill.Value });
                logger.Info($"{deviceName} {validator.DocType.ToString()} Inserted, Denomination: {(int)validator.Bill.Value}");
           
        }

        /// <summary>
        /// Unsubscribes first so no bill is reported while closing; close errors are logged and
        /// swallowed.
        /// </summary>
        public override void Stop()
        {
            validator.OnStackedWithDocInfo -= Validator_OnStackedWithDocInfo;
            if (validator.Connected)
            {
                try
                {
                    validator.Close();
                    logger.Info("MEI Bill Validator was successfully stopped");
                }
                catch(Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to stop the MEI Bill Validator");
                }
            }
        }

        /// <summary>
        /// False when no Acceptor exists; otherwise mirrors its Connected flag.
        /// </summary>
        public override bool Status()
        {
            var status = false;
            if (validator != null)
            {
                status = validator.Connected;
            }

            return status;
        }

        /// <summary>
        /// Turns acceptance on, then restricts which denominations are allowed. Without a connected
        /// device it only logs an error and changes nothing.
        /// </summary>
        public void EnableAcceptance()
        {
            if (validator != null && validator.Connected)
            {
                validator.EnableAcceptance = true;
                SetBillValueEnables();
                logger.Info("Enabled Bill Acceptance on MEI Bill Validator");
            }
            else
            {
                logger.Error("No instance of MEI Bill Validator has been initialized");
            }
        }

        public void DisableAcceptance()
        {
            if (validator != null && validator.Connected)
            {
                validator.EnableAcceptance = false;
                logger.Info("Disabled Bill Acceptance on MEI Bill Validator");
            }
            else
            {
                logger.Error("No instance of MEI Bill Validator has been initialized");
            }
        }

        /// <summary>
        /// Builds one flag per entry in the Acceptor's BillValues table; an entry is enabled only
        /// when its value exactly equals one of the listed denominations. For a table of 1, 2, 5,
        /// 100 the flags become true, false, true, true, are logged as "$1:True $2:False $5:True
        /// $100:True" and are then written to the device. Any exception is logged, and the
        /// acceptance flag already set by EnableAcceptance is not reverted.
        /// </summary>
        public void SetBillValueEnables()
        {
            try
            {
                // Compared as doubles with exact equality, the same type as each bill's Value.
                var acceptedBillDenominations = new List<double>() { 1, 5, 10, 20, 50, 100 };
                var acceptedBillValues = $"Bill Values: ";

                var bills = validator.BillValues;
                var newBillValues = new bool[validator.BillValues.Length];

                for(int i=0; i < bills.Length; i++)
                {
                    newBillValues[i] = (acceptedBillDenominations.Contains(bills[i].Value)) ? true : false;
                }

                for (int i = 0; i < newBillValues.Count(); i++)
                {
                    acceptedBillValues += $"${bills[i]?.Value}:{newBillValues[i].ToString()} ";
                }

                logger.Info($"MEI Bill Validator Setting allowed bill values to: {acceptedBillValues}");

                validator.SetBillValueEnables(ref newBillValues);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred");
            }
        }
    }
}
