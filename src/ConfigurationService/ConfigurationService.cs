/*
 * Answers setting lookups from the dictionary given at construction. GetValue<T> builds on
 * GetValue: a missing or empty value gives defaultValue, enums parse by member name ignoring case,
 * and other types go through Convert.ChangeType with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ConfigurationService
{
    public class ConfigurationService : iConfigurationService
    {
        private readonly IDictionary<string, string> settings;

        public ConfigurationService(IDictionary<string, string> settings)
        {
            this.settings = settings;
        }

        public string GetValue(string name)
        {
            // A name that is not present leaves value null instead of throwing.
            settings.TryGetValue(name, out string value);
            return value;
        }

        public T GetValue<T>(string name, T defaultValue)
        {
            string value = GetValue(name);

            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            if (typeof(T).IsEnum)
            {
                // For example, "motorola" gives barcodeScannerTypes.Motorola, while an unknown
                // name throws ArgumentException.
                return (T)Enum.Parse(typeof(T), value, true);
            }

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
