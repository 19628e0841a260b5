/*
 * Reads named settings as raw strings, or as typed values that fall back to a given default.
 */
namespace ConfigurationService
{
    public interface iConfigurationService
    {
        string GetValue(string name);

        T GetValue<T>(string name, T defaultValue);
    }
}
