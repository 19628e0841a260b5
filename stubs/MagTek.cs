// Stand-in for the MagTek SDK (MTSCRANET/MTLIB) and a Dynascan reader on USB, which no registry
// serves here. Device side: Attached holds the readers plugged in; Swipe sends a card to every
// reader that is open; Detach unplugs one.
using System;
using System.Collections.Generic;
using System.Linq;
using MTLIB;

namespace MTLIB
{
    public enum MTConnectionType
    {
        USB
    }

    public enum MTConnectionState
    {
        Disconnected,
        Connected
    }

    public class MTDeviceInformation
    {
        public string Serial { get; set; }
    }

    public interface IMTCardData
    {
        string getData();
        string getTrack1();
        string getTrack1Masked();
        string getTrack2();
        string getTrack2Masked();
        string getTrack3();
        string getTrack3Masked();
        string getKSN();
    }

    /// <summary>A card as the reader sends it (device side).</summary>
    public class MTCardData : IMTCardData
    {
        public string Track1 { get; set; } = string.Empty;
        public string Track1Masked { get; set; } = string.Empty;
        public string Track2 { get; set; } = string.Empty;
        public string Track2Masked { get; set; } = string.Empty;
        public string Track3 { get; set; } = string.Empty;
        public string Track3Masked { get; set; } = string.Empty;
        public string KSN { get; set; } = string.Empty;

        public string getData() => Track1 + Track2 + Track3;
        public string getTrack1() => Track1;
        public string getTrack1Masked() => Track1Masked;
        public string getTrack2() => Track2;
        public string getTrack2Masked() => Track2Masked;
        public string getTrack3() => Track3;
        public string getTrack3Masked() => Track3Masked;
        public string getKSN() => KSN;
    }
}

namespace MTSCRANET
{
    public delegate void DeviceConnectionStateHandler(object sender, MTConnectionState state);
    public delegate void DeviceListHandler(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList);
    public delegate void DataReceivedHandler(object sender, IMTCardData cardData);

    public class MTSCRA
    {
        public static readonly List<MTDeviceInformation> Attached = new List<MTDeviceInformation>();
        private static readonly List<MTSCRA> opened = new List<MTSCRA>();

        private MTDeviceInformation device;

        public event DeviceConnectionStateHandler OnDeviceConnectionStateChanged;
        public event DeviceListHandler OnDeviceList;
        public event DataReceivedHandler OnDataReceived;

        /// <summary>
        /// The body is empty, so the connection type is not stored. MTSCRA uses it to choose how
        /// openDevice connects.
        /// </summary>
        public void setConnectionType(MTConnectionType connectionType)
        {
        }

        public void requestDeviceList(MTConnectionType connectionType)
        {
            OnDeviceList?.Invoke(this, connectionType, Attached.ToList());
        }

        public void openDevice()
        {
            // No address is chosen beforehand: the first attached reader is opened, and the call
            // throws when none is attached.
            device = Attached.FirstOrDefault() ?? throw new InvalidOperationException("No reader attached");
            opened.Add(this);
            OnDeviceConnectionStateChanged?.Invoke(this, MTConnectionState.Connected);
        }

        public bool isDeviceConnected()
        {
            return device != null;
        }

        public string getDeviceSerial()
        {
            return device?.Serial ?? string.Empty;
        }

        public void closeDevice()
        {
            device = null;
            opened.Remove(this);
            OnDeviceConnectionStateChanged?.Invoke(this, MTConnectionState.Disconnected);
        }

        public static void Swipe(IMTCardData cardData)
        {
            opened.ToList().ForEach(r => r.OnDataReceived?.Invoke(r, cardData));
        }

        public static void Detach(MTDeviceInformation device)
        {
            Attached.Remove(device);
            opened.Where(r => r.device == device).ToList().ForEach(r => r.closeDevice());
        }
    }
}
