/*
 * Fingerprint scanner kinds; mock is member zero, the enum's default value.
 */
namespace ConfigurationService
{
    public enum fingerprintScannerTypes
    {
        mock,
        dp4500
    }
}
