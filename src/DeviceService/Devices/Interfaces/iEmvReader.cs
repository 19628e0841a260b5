/*
 * Terminal controls: swipe and checkout texts, going offline, enabling swipes, rebooting, the NFC
 * check, starting and stopping EMV, setting the amount, and the MSD switch.
 */
namespace DeviceService.Devices
{
    public interface iEmvReader : iDevice
    {
        string CardSwipeText { get; set; }
        string CheckoutText { get; set; }

        void SetOffline();

        void EnableCardSwipes();

        void RebootTerminal();

        bool IsNFCEnabled();

        void StartEmv();

        void SetAmount();

        void StopEmv();

        bool SetMSD(bool msd);
    }
}
