// Stand-in for ServiceStack.Configuration.AppSettings (not served on NuGet here): the appSettings of
// the program's config file.
using System;
using System.Configuration;
using ServiceStack.Text;

namespace ServiceStack.Configuration
{
    public class AppSettings
    {
        /// <summary>The key's value converted to T, or defaultValue when the key is missing.</summary>
        public T Get<T>(string name, T defaultValue)
        {
            string value = ConfigurationManager.AppSettings[name];
            if (value == null)
                return defaultValue;
            if (typeof(T) == typeof(string))
                return (T)(object)value;
            return typeof(IConvertible).IsAssignableFrom(typeof(T))
                ? (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
                : TypeSerializer.DeserializeFromString<T>(value);
        }
    }
}
