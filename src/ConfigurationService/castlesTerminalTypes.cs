/*
 * Card terminal kinds; None is member zero, the enum's default value.
 */
namespace ConfigurationService
{
    public enum castlesTerminalTypes
    {
        None,
        UPT1000
    }
}
