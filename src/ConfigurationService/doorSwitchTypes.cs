/*
 * Door switch kinds; mock is member zero, the enum's default value.
 */
namespace ConfigurationService
{
    public enum doorSwitchTypes
    {
        mock,
        ve1015234
    }
}
