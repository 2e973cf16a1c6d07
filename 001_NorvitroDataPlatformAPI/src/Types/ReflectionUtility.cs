using ServiceStack;
using ServiceStack.Text;

namespace Norvitro.DataPlatform.API.Types
{
    public static class ReflectionUtility
    {
        /// <summary>
        /// One property's value in the form the whole-object cache path writes it: text as it is,
        /// other values as their JSON (dates and numbers without quotes); null when missing.
        /// </summary>
        public static string GetPropertyValueString(object source, string propertyName)
        {
            var property = source.GetType().GetProperty(propertyName);
            var value = property == null ? null : property.GetValue(source);
            if (value == null)
                return null;
            if (value is string)
                return (string)value;
            var json = JsonSerializer.SerializeToString(value, value.GetType());
            return json.StartsWith("\"") ? JsonSerializer.DeserializeFromString<string>(json) : json;
        }
    }
}
