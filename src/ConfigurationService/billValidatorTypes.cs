/*
 * Bill validator kinds; None is member zero, the enum's default value.
 */
namespace ConfigurationService
{
    public enum billValidatorTypes
    {
        None,
        MEIUnison
    }
}
