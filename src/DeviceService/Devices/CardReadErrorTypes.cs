/*
 * Kinds of failed card read that a reader reports through its CardReadError event.
 */
namespace DeviceService.Devices
{
    public enum CardReadErrorTypes
    {
        MSR_READ_FAILURE,
        MSR_USE_CHIP,
        EMV_READ_FAILURE,
        EMVCL_READ_FAILURE,
        EMVCL_NORMAL_DECLINE,
        CHIP_FALLBACK_MSR
    }
}
