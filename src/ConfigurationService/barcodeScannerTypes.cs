/*
 * Barcode scanner kinds; None is member zero, the enum's default value.
 */
namespace ConfigurationService
{
    public enum barcodeScannerTypes
    {
        None,
        Newland_FM430,
        Motorola,
        Jadak_JE223
    }
}
