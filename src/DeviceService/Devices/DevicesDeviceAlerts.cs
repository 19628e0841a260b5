/*
 * Alert subjects raised by bill validators: jammed bill, cheated, cash box removed, cash box
 * attached.
 */
namespace DeviceService.Devices
{
    public enum DevicesDeviceAlerts
    {
        JammedBillDetected,
        Cheated,
        CashBoxRemoved,
        CashBoxAttached
    }
}
