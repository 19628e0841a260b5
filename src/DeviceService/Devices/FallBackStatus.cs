/*
 * Fallback state stored on CardData: none, or chip failed with a previous success or failure.
 */
namespace DeviceService.Devices
{
    public enum FallBackStatus
    {
        NONE,
        CHIP_FAILED_PREV_SUCCESS,
        CHIP_FAILED_PREV_FAILED
    }
}
