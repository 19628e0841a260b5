/*
 * Runs a USB Magtek magstripe reader through MTSCRANET. The constructor sets USB mode, subscribes
 * to the connection-state and device-list callbacks, asks for the device list and throws if none
 * was recorded. Start subscribes to card data and opens the device, and each swipe is turned into
 * a CardRead event carrying the tracks and key serial number. Connection callbacks keep
 * serialNumber current, which drives Status, and a disconnect triggers Stop.
 */
using System;
using MTLIB;
using MTSCRANET;
using System.Collections.Generic;
using System.Linq;


namespace DeviceService.Devices
{
    public class Dynascan : DeviceAbstract, iCardReader
    {

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One library instance per object, reused across Start and Stop calls.
        /// </summary>
        MTSCRA reader;

        private const string deviceName = "Dynascan Magstripe Reader";
        private List<MTDeviceInformation> deviceList;

        private const string manufacturer = "Magtek";

        public event EventHandler<CardData> CardRead;
        public event EventHandler<CardReadErrorTypes> CardReadError;

        private string serialNumber = string.Empty;

        public Dynascan()
        {
            reader = new MTSCRA();
            reader.setConnectionType(MTConnectionType.USB);
            reader.OnDeviceConnectionStateChanged += Reader_OnDeviceConnectionStateChanged;
            reader.OnDeviceList += Reader_OnDeviceList;
            reader.requestDeviceList(MTConnectionType.USB);

            // The check relies on Reader_OnDeviceList having stored the list by this point; a null
            // list and an empty list both throw.
            if (deviceList == null || !deviceList.Any())
            {
                throw new Exception("No available Dynascan Magstripe Reader detected, please connect scanner");
            }
        }

        private void OnDataReceived(object sender, IMTCardData cardData)
        {
            // Only the byte count is logged, never the card contents.
            logger.Info($"The {deviceName} read: {cardData.getData().Length} bytes");

            CardRead?.Invoke(this, new CardData
            {
                Track1 = cardData.getTrack1(),
                Track1Masked = cardData.getTrack1Masked(),

                Track2 = cardData.getTrack2(),
                Track2Masked = cardData.getTrack2Masked().Replace("*********", "******"), // mask out cc #, keep exp month/year

                Track3 = cardData.getTrack3(),
                Track3Masked = cardData.getTrack3Masked(),

                KeySerialNumber = cardData.getKSN(),
            });
        }

        private void Reader_OnDeviceList(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList)
        {
            // Keeps the latest list reported for the connection type; the constructor reads it.
            this.deviceList = deviceList;
        }

        private void Reader_OnDeviceConnectionStateChanged(object sender, MTConnectionState state)
        {
            logger.Info($"{deviceName} Connection State: {state}");

            switch (state)
            {
                case MTConnectionState.Disconnected:
                    {
                        logger.Warn($"{deviceName} Disconnected Stopping Device, clearing SerialNumber");

                        // An empty serial makes Status report false until a Connected callback
                        // sets the serial again.
                        serialNumber = string.Empty;

                        // Stop unsubscribes from card data and closes the device only if the
                        // library still reports it connected.
                        Stop();
                    }
                    break;
                case MTConnectionState.Connected:
                    {
                        serialNumber = reader.getDeviceSerial();
                    }
                    break;
            }
        }

        public override void Start()
        {
            // Subscribed before opening so that no swipe is missed; the subscription stays in
            // place even if opening fails.
            reader.OnDataReceived += OnDataReceived;

            try
            {
                reader.openDevice();
                logger.Info($"{deviceName} Started Successfully");
            }
            catch (UnauthorizedAccessException ex)
            {
                logger.Error(ex, $"An error has occurred attempting to open the {deviceName}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred while attempting to start {deviceName}");
            }
        }

        public override void Stop()
        {
            // Card data is unsubscribed even when the device is already disconnected.
            reader.OnDataReceived -= OnDataReceived;

            if (reader.isDeviceConnected())
            {
                try
                {
                    reader.closeDevice();
                    logger.Info($"{deviceName} was successfully stopped");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to stop the {deviceName}");
                }
            }
        }

        public override bool Status()
        {
            // True only between a Connected callback and the next Disconnected callback, going by
            // the serial number they set and clear.
            return !String.IsNullOrEmpty(GetSerialNumber());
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
            // This reader reports no manufacturer serial number; callers get an empty string.
            return String.Empty;
        }
    }
}
